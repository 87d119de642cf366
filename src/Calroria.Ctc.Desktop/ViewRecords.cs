/*
 * Immutable records bundle the data each desktop page shows: snapshot captures with readout
 * fields, measurements and a trend; hub temperature monitoring; single register accesses; and
 * queued scripts. Records compare by member values, but the arrays and the dictionary inside
 * compare by reference.
 */
using System.Collections.Generic;
using Calroria.Ctc.Core;

namespace Calroria.Ctc.Desktop;

public sealed record SnapshotPage(
    string Kind,
    string Address,
    string Captured,
    string Raw,
    string PartialRaw,
    bool AdcEnabled,
    byte AdcSelection,
    string ControlsStatus,
    string AdcResult,
    ReadoutField[] Fields,
    PmicMeasurement[] Measurements,
    Dictionary<string, CaptureRecord> Records,
    TrendPage Trend);

/// <summary>
/// Sample is nullable, so code reading this page must handle a page that has no temperature sample.
/// </summary>
public sealed record MonitorPage(
    string High,
    string Critical,
    int Interval,
    string Status,
    HubTemperatureSample? Sample,
    bool WasMonitoring,
    TrendPage Trend);

public sealed record RcdPage(
    string Address,
    string Channel,
    string Page,
    string Register,
    string Value,
    string Width,
    string Result,
    string Captured,
    CaptureRecord? Record);

public sealed record QueuePage(
    ScriptEntry Script,
    string Status);
