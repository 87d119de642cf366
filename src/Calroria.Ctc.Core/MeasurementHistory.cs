namespace Calroria.Ctc.Core;
/// <summary>Bounded samples with optional instrument limits.</summary>
public sealed class MeasurementHistory
{
 private readonly int capacity;
 private readonly Dictionary<string,List<HistoryPoint>> channels=new();
 private int segment;
 /// <summary>Keeps one-hour bounded history per retained channel.</summary>
 public MeasurementHistory(int capacity=4096)=>this.capacity=capacity;
 /// <summary>Marks a measurement discontinuity without removing history.</summary>
 public void Break()=>segment++;
 /// <summary>Clears samples and restarts segmentation.</summary>
 public void Clear(){channels.Clear();segment++;}
 /// <summary>Copies all retained samples whose timestamps do not exceed one instant.</summary>
 public IReadOnlyDictionary<string,HistoryPoint[]> Snapshot(DateTimeOffset at)=>channels.ToDictionary(p=>p.Key,p=>p.Value.Where(v=>v.Time<=at&&v.Time>=at-TimeSpan.FromHours(1)).ToArray());
 /// <summary>Restores retained samples from a snapshot and restarts nonnegative segment numbering.</summary>
 public void Restore(IReadOnlyDictionary<string,HistoryPoint[]> saved)
 {
  channels.Clear();
  foreach(var entry in saved)channels[entry.Key]=entry.Value.TakeLast(capacity).ToList();
  // New samples continue after the highest restored segment, so they never share one with restored
  // points; an empty snapshot starts at 1.
  segment=saved.Values.SelectMany(v=>v).Select(p=>p.Segment).DefaultIfEmpty(0).Max()+1;
 }
 /// <summary>Adds one sample and evicts old or excess points.</summary>
 public void Add(string channel,DateTimeOffset time,double? value,string quality="Measured",double? high=null,double? critical=null)
 {
  if(capacity<1)throw new ArgumentOutOfRangeException(nameof(capacity));
  // Null marks a gap; NaN and infinities are rejected.
  if(value is{} number&&!double.IsFinite(number))throw new ArgumentOutOfRangeException(nameof(value));
  if(!channels.TryGetValue(channel,out var points))channels[channel]=points=[];
  // Equal timestamps are allowed; this ordering lets eviction trim oldest points from the front.
  if(points.Count>0&&time<points[^1].Time)throw new ArgumentException("History timestamps must be chronological.");
  points.Add(new(time,value,quality,segment,high,critical));
  var cutoff=time-TimeSpan.FromHours(1);
  // Evicts from every channel, not just this one, so no channel keeps samples more than an hour
  // older than the latest add.
  foreach(var list in channels.Values)list.RemoveAll(p=>p.Time<cutoff);
  // Keeps the newest samples, e.g. capacity 4096 with 4097 points removes one.
  if(points.Count>capacity)points.RemoveRange(0,points.Count-capacity);
 }
 /// <summary>Reads samples newer than, or equal to, now minus the window.</summary>
 public IReadOnlyList<HistoryPoint> Read(string channel,DateTimeOffset now,TimeSpan window)=>channels.TryGetValue(channel,out var points)?points.Where(p=>p.Time>=now-window&&p.Time<=now).ToArray():[];
 /// <summary>Formats RFC 4180-compatible CSV with culture-invariant decimal values.</summary>
 public static string Csv(string target,string channel,string unit,IEnumerable<HistoryPoint> points)
 {
  static string Q(string value)=>"\""+value.Replace("\"","\"\"")+"\"";
  // Null becomes an empty field; "R" keeps round-trippable digits.
  static string N(double? value)=>value?.ToString("R",System.Globalization.CultureInfo.InvariantCulture)??"";
  var b=new System.Text.StringBuilder("timestamp,target,channel,unit,value,quality,segment,high_limit,critical_high_limit\r\n");
  foreach(var p in points)b.Append(string.Join(',',Q(p.Time.ToString("O")),Q(target),Q(channel),Q(unit),N(p.Value),Q(p.Quality),p.Segment,N(p.High),N(p.Critical))).Append("\r\n");
  return b.ToString();
 }
}
