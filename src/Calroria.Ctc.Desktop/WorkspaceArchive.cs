/*
 * Saves and restores the desktop workspace's page state as one JSON record inside a capture
 * document. Record serializes a WorkspaceSnapshot into a "Workspace" section entry. Read finds
 * that entry, deserializes it, runs Validate and checks its timestamp against the capture.
 * Validate and CheckTrend throw InvalidDataException at the first broken limit.
 */
using System.IO;
using System.Text.Json;
using Calroria.Ctc.Core;

namespace Calroria.Ctc.Desktop;

public sealed record ScriptPage(string Name,string Text,string WorkingFolder,string HelperFolder,string Output,string Status,string Input,ScriptEntry? Current,int CodePage,bool Dirty,QueuePage[] Queue,ScriptEntry[] Library);
public sealed record WorkspaceSnapshot(int Version,DateTimeOffset At,Dictionary<string,string> Main,SnapshotPage[] Devices,RcdPage Rcd,MonitorPage Monitor,ScriptPage Scripts,DiscoveredDevice[] Discovered,ActivityEntry[] Activity);
public static class WorkspaceArchive {
 /// <summary>
 /// With these options, deserialization rejects nulls in non-nullable properties and missing
 /// required constructor parameters, and stops at 32 nesting levels.
 /// </summary>
 static readonly JsonSerializerOptions Options=new(){RespectNullableAnnotations=true,RespectRequiredConstructorParameters=true,MaxDepth=32};
 /// <summary>
 /// Read accepts only the name "Page state v1", and it compares this timestamp's source,
 /// snapshot.At, with the capture time.
 /// </summary>
 public static CaptureRecord Record(WorkspaceSnapshot snapshot)=>new("Workspace",string.Empty,snapshot.At.ToString("O"),"Page state v1",JsonSerializer.Serialize(snapshot,Options),string.Empty,string.Empty,"Offline page replay","Typed page data; never executes saved scripts or restores a live connection.");
 public static WorkspaceSnapshot? Read(CaptureDocument capture) {
  var records=capture.Records.Where(r=>r.Section=="Workspace").ToArray();
  if(records.Length==0) return null;
  // When there are two or more Workspace records, Read throws rather than picking one.
  if(records.Length!=1||records[0].Name!="Page state v1") throw new InvalidDataException("Unsupported workspace page-state schema.");
  var state=JsonSerializer.Deserialize<WorkspaceSnapshot>(records[0].Value,Options)??throw new InvalidDataException("Missing workspace page state.");
  Validate(state);
  if(state.At!=capture.CapturedAt) throw new InvalidDataException("Page-state timestamp does not match the capture.");
  return state;
 }
 public static void Validate(WorkspaceSnapshot state) {
  // Kinds are sorted before comparing, so the three pages may come in any order, but each of HUB,
  // PMIC and SPD must appear exactly once; two SPD pages fail.
  if(state.Version!=1||state.Devices.Length!=3||state.Devices.Any(p=>p is null)||!state.Devices.Select(p=>p.Kind).Order().SequenceEqual(["HUB","PMIC","SPD"])||state.Main.Count>50||state.Main.Any(p=>p.Value is null)||state.Activity.Length>1000||state.Activity.Any(p=>p is null)||state.Discovered.Length>128||state.Discovered.Any(p=>p is null)||state.Scripts.Library.Length>5000||state.Scripts.Library.Any(p=>p is null)||state.Scripts.Queue.Length>500||state.Scripts.Queue.Any(p=>p is null||p.Script is null)||state.Monitor.Interval is < 1 or > 3600) throw new InvalidDataException("Invalid workspace page data.");
  foreach(var p in state.Devices) {
   if(p.Fields.Length>1000||p.Fields.Any(f=>f is null)||p.Measurements.Length>100||p.Measurements.Any(m=>m is null)||p.Records.Count>2000||p.Records.Values.Any(r=>r is null)) throw new InvalidDataException("Invalid device page data.");
   CheckTrend(p.Trend);
  }
  CheckTrend(state.Monitor.Trend);
 }
 static void CheckTrend(TrendPage trend) {
  if(trend.Minutes is not (5 or 10 or 30 or 60)||trend.Channels.Count>16) throw new InvalidDataException("Invalid graph settings.");
  foreach(var points in trend.Channels.Values) {
   if(points is null||points.Length>4096) throw new InvalidDataException("Invalid graph history.");
   var last=DateTimeOffset.MinValue;
   foreach(var point in points) {
    // Times may repeat but not go backwards: 10:00, 10:00, 10:01 passes, while 10:01 followed by
    // 10:00 throws. Value, High and Critical may be null but not NaN or infinite.
    if(point is null||point.Quality is null||point.Time<last||point.Segment is < 0 or int.MaxValue||point.Value is {} value&&!double.IsFinite(value)||point.High is {} high&&!double.IsFinite(high)||point.Critical is {} critical&&!double.IsFinite(critical)) throw new InvalidDataException("Invalid graph sample.");
    last=point.Time;
   }
  }
 }
}
