/*
 * Keeps an in-memory history of either HUB temperature readings or PMIC rail readings, and turns
 * one selected channel and time window into chart points and summary text. Samples arrive through
 * AddTemperature, AddRails or AddAdc and are stored under channel names such as "Temperature",
 * "SWA.V" or "SWA.A"; rail entry points first turn raw codes into values and quality labels. Every
 * entry point ends in Refresh, which re-reads the window, rebuilds Summary, Statistics and
 * Reference, and raises change notifications. SavePage and LoadPage round-trip the selections with
 * a history snapshot. An offline load freezes the clock at the saved time, which pins the window
 * and capture timestamps and disables Clear.
 */
using System.Globalization;
using System.IO;
using Calroria.Ctc.Core;
using Microsoft.Win32;
namespace Calroria.Ctc.Desktop;
/// <summary>
/// Saved state of one trend view; Channels holds the history snapshot keyed by channel name.
/// </summary>
public sealed record TrendPage(string Target, string Rail, string Metric, int Minutes, bool Expanded, bool IncludeLimits, string State, Dictionary<string, HistoryPoint[]> Channels);
public sealed class TrendViewModel : ObservableModel
{
    /// <summary>
    /// One store shared by all channels; the channel name string is the key for every Add and Read.
    /// </summary>
    private readonly MeasurementHistory history = new(4096);
    private string target, rail = "SWA", metric = "Voltage", state, message = "";
    private string? hover = "Hover over a point for its timestamp and value.";
    private int minutes = 10;
    private DateTimeOffset now = DateTimeOffset.Now;
    /// <summary>
    /// expansionChosen becomes true once IsExpanded is assigned, a page is loaded, or Refresh
    /// auto-expands; after that Refresh never changes expansion again.
    /// </summary>
    private bool expanded, expansionChosen;
    private bool includeLimits;
    private IReadOnlyList<HistoryPoint> points = [];
    /// <summary>
    /// Non-null only after an offline LoadPage; while set, Tick is ignored and Refresh, CaptureRows
    /// and SavePage use it instead of the clock.
    /// </summary>
    private DateTimeOffset? frozenAt;
    public bool IsTemperature { get; }
    public bool IsPmic => !IsTemperature;
    public string Title => IsTemperature ? "Temperature trend" : "Rail trend";
    public string Target => target;
    /// <summary>
    /// Only rails whose names start with "SW" have a current channel.
    /// </summary>
    public IReadOnlyList<string> Metrics => rail.StartsWith("SW", StringComparison.Ordinal) ? new[] { "Voltage", "Current" } : new[] { "Voltage" };
    public IReadOnlyList<string> Rails { get; } = ["SWA", "SWB", "SWC", "SWD", "VIN_BULK", "VIN_MGMT", "VBIAS", "VOUT_1.8", "VOUT_1.0"];
    public IReadOnlyList<int> Windows { get; } = [5, 10, 30, 60];
    public string Rail
    {
        get => rail;
        set
        {
            // Unknown rail names are ignored, and Set returning false for an unchanged value skips
            // the refresh.
            if (!Rails.Contains(value) || !Set(ref rail, value)) return;
            // Switching from SWA/Current to VBIAS drops Current from Metrics, so the metric falls
            // back to Voltage; otherwise Channel would become "VBIAS.A", which is never written.
            if (!Metrics.Contains(metric)) { metric = "Voltage"; Changed(nameof(Metric)); }
            Changed(nameof(Metrics));
            Refresh(true);
        }
    }
    public string Metric
    {
        get => metric;
        set
        {
            if (Metrics.Contains(value) && Set(ref metric, value)) Refresh(true);
        }
    }
    public int Minutes
    {
        get => minutes;
        // Only the four offered window sizes are accepted; any other value is dropped silently.
        set { if (value is 5 or 10 or 30 or 60 && Set(ref minutes, value)) Refresh(true); }
    }
    public bool IncludeLimits
    {
        get => includeLimits;
        // Only re-notifies Points and does not re-read the history.
        set { if (Set(ref includeLimits, value)) Changed(nameof(Points)); }
    }
    public bool IsExpanded
    {
        get => expanded;
        // Any assignment, even of the current value, counts as a user choice and stops
        // auto-expansion.
        set { expansionChosen = true; Set(ref expanded, value); }
    }
    public string Unit => IsTemperature ? "°C" : Metric == "Voltage" ? "V" : "A";
    /// <summary>
    /// Rail SWB with Metric Current gives "SWB.A", matching the names used by AddCurrent.
    /// </summary>
    public string Channel => IsTemperature ? "Temperature" : Rail + (Metric == "Voltage" ? ".V" : ".A");
    public IReadOnlyList<HistoryPoint> Points => points;
    public DateTimeOffset WindowEnd => now;
    public DateTimeOffset WindowStart => now - TimeSpan.FromMinutes(Minutes);
    public string Summary { get; private set; } = "No samples yet";
    public string Statistics { get; private set; } = "MIN —     MAX —     CHANGE —";
    public string Reference { get; private set; } = "";
    public string State => state;
    public string Message { get => message; private set => Set(ref message, value); }
    public string? Hover { get => hover; set => Set(ref hover, value); }
    public string Description => IsTemperature ? "Existing HUB reads only · gaps mark paused or unavailable data" : "Fresh reads only · rail sweep or ADC Apply · no extra polling";
    public UiCommand ClearCommand { get; }
    public UiCommand ExportCommand { get; }
    public TrendViewModel(bool temperature, string target)
    {
        IsTemperature = temperature; this.target = target;
        state = temperature ? "Start HUB monitoring to collect a temperature trend." : "Read PMIC rails to capture the first point; read again to compare.";
        ClearCommand = new(() => Reset(Target), () => frozenAt is null);
        ExportCommand = new(() =>
        {
            // Refresh runs first so the exported rows match the window at the moment of export;
            // only the visible channel's Points are written.
            try { Refresh(); var dialog = new SaveFileDialog { Filter = "CSV data (*.csv)|*.csv", FileName = $"CTC-{Channel}-{DateTime.Now:yyyyMMdd-HHmmss}.csv" }; if (dialog.ShowDialog() == true) { File.WriteAllText(dialog.FileName, MeasurementHistory.Csv(Target, Channel, Unit, Points)); Message = "Visible time range exported."; } }
            catch (Exception exception) { Message = "Export failed: " + exception.Message; }
        }, () => Points.Count > 0);
    }
    /// <summary>
    /// Clears every channel, not just the visible one.
    /// </summary>
    public void Reset(string newTarget)
    {
        target = newTarget;
        history.Clear();
        Changed(nameof(Target));
        state = "History cleared · waiting for fresh readings.";
        Message = "";
        Refresh();
    }
    /// <summary>
    /// No point is added; the reason replaces the state text.
    /// </summary>
    public void Break(string reason)
    {
        history.Break();
        state = reason;
        Refresh();
    }
    /// <summary>
    /// Uses the caller's time and passes false so Refresh keeps it instead of reading the clock.
    /// </summary>
    public void Tick(DateTimeOffset time)
    {
        if (frozenAt is not null) return;
        now = time;
        Refresh(false);
    }
    public void AddTemperature(HubTemperatureSample sample)
    {
        // The alert is stored as the quality text, and the high and critical limits travel with
        // the point so Refresh can show them in Reference.
        history.Add("Temperature", sample.CapturedAt, sample.Temperature, sample.Alert.ToString(), sample.High, sample.Critical);
        state = "Last sample " + sample.CapturedAt.ToLocalTime().ToString("HH:mm:ss");
        Refresh();
    }
    /// <summary>
    /// Every rail in one sweep shares the same timestamp.
    /// </summary>
    public void AddRails(IEnumerable<PmicMeasurement> samples, DateTimeOffset time)
    {
        foreach (var row in samples)
        {
            AddVoltage(row, time);
            if (row.CurrentRaw is { } raw) AddCurrent(row.Rail, raw, time);
        }
        state = "Rail sweep completed " + time.ToLocalTime().ToString("HH:mm:ss");
        Refresh();
    }
    public void AddAdc(PmicAdcUpdate update)
    {
        // A disabled ADC marks a break and adds nothing.
        if (!update.AdcEnabled) { Break("ADC disabled · previous measurements held; no new points."); return; }
        // The update is ignored unless it has a sample and exactly four currents.
        if (update.AdcSample is not { } raw || update.Currents.Count != 4) return;
        // Selection 4 and anything above 9 map to null, so those updates are ignored.
        string? name = update.Selection switch { 0 => "SWA", 1 => "SWB", 2 => "SWC", 3 => "SWD", 5 => "VIN_BULK", 6 => "VIN_MGMT", 7 => "VBIAS", 8 => "VOUT_1.8", 9 => "VOUT_1.0", _ => null };
        if (name is null) return;
        // The last argument is 70 when Selection is 5, 25 when it is 7, and 15 otherwise.
        AddVoltage(new PmicMeasurement(name, update.Selection, raw, update.Selection == 5 ? 70 : update.Selection == 7 ? 25 : 15), update.CapturedAt);
        // Current index 0 to 3 maps to SWA to SWD.
        for (int index = 0; index < 4; index++) AddCurrent("SW" + (char)('A' + index), update.Currents[index], update.CapturedAt);
        state = "ADC update " + update.CapturedAt.ToLocalTime().ToString("HH:mm:ss") + " · untouched channels retain their timestamps.";
        Refresh();
    }
    private void AddVoltage(PmicMeasurement row, DateTimeOffset time)
    {
        // Order matters: a zero reads "Outputs disabled" only when outputs are known off and
        // Selection is below 4; any other zero reads "Invalid zero code".
        string quality = row.VoltageRaw switch { null => "Not sampled", 0 when row.OutputsEnabled == false && row.Selection < 4 => "Outputs disabled", 0 => "Invalid zero code", 255 => "Overrange (lower bound)", _ => "Measured" };
        // Only codes 1 to 254 give a value, e.g. 120 × 15 mV / 1000 = 1.8 V; other codes are
        // stored as null, so they show as gaps and are left out of the statistics.
        history.Add(row.Rail + ".V", time, row.VoltageRaw is > 0 and < 255 ? row.VoltageRaw * row.MillivoltsPerStep / 1000.0 : null, quality);
    }
    /// <summary>
    /// Each code is 0.125 A, e.g. 40 gives 5.0 A; 255 is stored as null and labelled overrange.
    /// </summary>
    private void AddCurrent(string name, byte raw, DateTimeOffset time) => history.Add(name + ".A", time, raw >= 255 ? null : raw * 0.125, raw < 255 ? "Measured" : "Overrange (lower bound)");
    public IEnumerable<CaptureRecord> CaptureRows()
    {
        // Capture covers the last hour of every channel, not just the visible window.
        var time = frozenAt ?? DateTimeOffset.Now;
        // For PMIC this gives 13 channels: all nine rails have voltage, and the four SW rails also
        // have current.
        var channels = IsTemperature ? new[] { "Temperature" } : Rails.SelectMany(r => r.StartsWith("SW", StringComparison.Ordinal) ? new[] { r + ".V", r + ".A" } : new[] { r + ".V" });
        foreach (var channel in channels)
            foreach (var point in history.Read(channel, time, TimeSpan.FromHours(1)))
                yield return new CaptureRecord("Trends", Target, point.Time.ToString("O"), channel, point.Value?.ToString("R", CultureInfo.InvariantCulture) ?? "", IsTemperature ? "C" : channel.EndsWith(".V") ? "V" : "A", "", point.Quality, FormattableString.Invariant($"segment={point.Segment}; high={point.High}; critical={point.Critical}"));
    }
    /// <summary>
    /// Callers pass false when now has already been set and must not be replaced by the clock.
    /// </summary>
    private void Refresh(bool updateClock = true)
    {
        if (updateClock) now = frozenAt ?? DateTimeOffset.Now;
        points = history.Read(Channel, now, TimeSpan.FromMinutes(Minutes));
        // Null-valued points stay in Points for gaps but are excluded from MIN, MAX and change.
        var valid = points.Where(p => p.Value is not null).ToArray();
        string N(double value) => value.ToString(IsTemperature ? "F2" : "F3", CultureInfo.CurrentCulture);
        var last = points.LastOrDefault();
        // The summary follows the last point even when it has no value, showing its quality label
        // instead.
        Summary = last is null ? "No samples in this range" : last.Value is { } v ? $"{N(v)} {Unit} · {last.Time.ToLocalTime():HH:mm:ss} · {valid.Length} points" : last.Quality + $" · {last.Time.ToLocalTime():HH:mm:ss}";
        // The change is last valid minus first valid, e.g. 1.100 then 1.095 gives Δ -0.005.
        Statistics = valid.Length == 0 ? "MIN —     MAX —     CHANGE —" : $"MIN {N(valid.Min(p => p.Value!.Value))}   MAX {N(valid.Max(p => p.Value!.Value))}   Δ {N(valid[^1].Value!.Value - valid[0].Value!.Value)} {Unit}";
        // Limits come only from the newest point, and only when it carries both values.
        Reference = IsTemperature && last?.High is { } high && last.Critical is { } crit ? $"Current limits: high {high:F2} °C · critical {crit:F2} °C" : IsTemperature ? "Limits appear after the first temperature read." : "Sequential samples · current scale 0.125 A/code · not an oscilloscope";
        // The panel auto-expands once, when two valid points first exist, unless a choice was
        // already recorded.
        if (!expansionChosen && valid.Length >= 2) { expanded = true; expansionChosen = true; Changed(nameof(IsExpanded)); }
        foreach (var name in new[] { nameof(Points), nameof(Summary), nameof(Statistics), nameof(Reference), nameof(State), nameof(Unit), nameof(WindowStart), nameof(WindowEnd) }) Changed(name);
        // Re-evaluates the Export enabled state, which depends on Points being non-empty.
        ExportCommand.Refresh();
    }
    public TrendPage SavePage(DateTimeOffset at) => new(Target, Rail, Metric, Minutes, IsExpanded, IncludeLimits, State,
        history.Snapshot(frozenAt ?? at).ToDictionary(static p => p.Key, static p => p.Value));
    /// <summary>
    /// Writes the fields directly, skipping the setters' validation and their per-property
    /// refreshes, then refreshes once at the end.
    /// </summary>
    public void LoadPage(TrendPage page, DateTimeOffset at, bool offline)
    {
        target = page.Target;
        rail = page.Rail;
        metric = page.Metric;
        minutes = page.Minutes;
        expanded = page.Expanded;
        includeLimits = page.IncludeLimits;
        expansionChosen = true;
        state = page.State;
        frozenAt = offline ? at : null;
        now = frozenAt ?? DateTimeOffset.Now;
        history.Restore(page.Channels);
        Message = "";
        foreach (var name in new[] { nameof(Target), nameof(Rail), nameof(Metric), nameof(Metrics), nameof(Minutes), nameof(IsExpanded), nameof(IncludeLimits) }) Changed(name);
        ClearCommand.Refresh();
        // Passes false so the frozen or current time set above is kept.
        Refresh(false);
    }
}
