/*
 * Backs one device page whose Kind is "HUB", "PMIC" or anything else, shown against a hex address
 * typed by the user. Full reads go through DeviceReader and replace the fields, measurements and
 * capture rows; PMIC control reads, ADC changes and PMIC ON go through PmicControls and update the
 * cached state in place. captureRows is the exportable record of every reading, and Invalidate
 * marks each row stale before hardware is touched again. Commands convert the address before
 * awaiting and drop results when it has changed meanwhile.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Calroria.Ctc.Core;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;

namespace Calroria.Ctc.Desktop;

public sealed class SnapshotViewModel : ObservableModel
{
    /// <summary>
    /// Keyed by field name, "raw", "partial", "ADC control", temperature names and "&lt;rail&gt;.V"
    /// or "&lt;rail&gt;.A", so a later reading of the same key replaces the earlier row.
    /// </summary>
    private readonly Dictionary<string, CaptureRecord> captureRows = [];
    private readonly MainViewModel owner;
    private string partialRaw = "No partial updates yet.";
    private string controlsStatus = "Read PMIC or refresh controls to check ADC and output state.";
    private string adcResult = "No manual ADC sample yet.";
    private string captured = "No snapshot yet";
    private string raw = "Read the device to inspect its register data.";
    /// <summary>
    /// The address the Measurements belong to; null after a target change, load or clear, so the
    /// next ADC update does not clear them.
    /// </summary>
    private byte? measurementAddress;
    private bool adcEnabled;
    private byte adcSelection;
    private string address;

    /// <summary>
    /// Returns a new list of the current rows, not a live view.
    /// </summary>
    public IReadOnlyList<CaptureRecord> CaptureRows => [.. captureRows.Values];
    private void Record(string key, string name, string value, DateTimeOffset at, string register = "", string unit = "", string quality = "Read", string details = "")
    {
        // Rows take the page's current Kind and Address text, not the readout's; ShowSnapshot only
        // records readouts whose address matches.
        captureRows[key] = new CaptureRecord(Kind, "0x" + Address, at.ToString("O"), name, value, unit, register, quality, details);
    }

    private void RecordSnapshot(DeviceReadout snapshot)
    {
        // A full snapshot is a new baseline: rows from partial ADC updates and temperature polls
        // are dropped.
        captureRows.Clear();
        foreach (ReadoutField field in snapshot.Fields)
        {
            Record(field.Name, field.Name, field.Value, snapshot.CapturedAt, field.Register);
        }

        Record("raw", "Raw full snapshot", snapshot.RawData, snapshot.CapturedAt, quality: "Full snapshot");
        foreach (PmicMeasurement row in snapshot.Measurements)
        {
            RecordRail(row, snapshot.CapturedAt, true, true);
        }
    }

    private void RecordRail(PmicMeasurement row, DateTimeOffset at, bool voltage, bool current)
    {
        if (voltage)
        {
            string key = row.Rail + ".V";
            string name = row.Rail + " voltage";
            // A raw value strictly between 0 and 255 gives raw times MillivoltsPerStep, e.g. 0x50
            // = 80 at 15 mV per step is 1200 mV, quality "Measured"; 0, 255 or no sample leave the
            // value empty and use the row's Voltage text as quality.
            Record(key, name, row.VoltageRaw is > 0 and < 255 ? (row.VoltageRaw.Value * row.MillivoltsPerStep).ToString(CultureInfo.InvariantCulture) : "", at, "31", "mV", row.VoltageRaw is > 0 and < 255 ? "Measured" : row.Voltage, $"raw={row.VoltageRaw?.ToString("X2") ?? "not sampled"}; selector={row.Selection}; scale_mV={row.MillivoltsPerStep}");
        }

        if (current && row.CurrentRaw is byte ampsRaw)
        {
            string key = row.Rail + ".A";
            string name = row.Rail + " current";
            // Only rails with a current sample get a row: raw times 125 mA, so 0x10 = 16 gives
            // 2000 mA, while 255 leaves the value empty as overrange. The register is 12 plus the
            // selection in hex, "0C" for selection 0 and "0F" for 3.
            Record(key, name, ampsRaw < 255 ? (ampsRaw * 125).ToString(CultureInfo.InvariantCulture) : "", at, (12 + row.Selection).ToString("X2"), "mA", ampsRaw < 255 ? "Measured" : "Overrange (lower bound)", $"raw={ampsRaw:X2}");
        }
    }

    private void RecordTemperature(HubTemperatureSample sample)
    {
        // The current temperature's quality is the alert value's text.
        Record("Current temperature", "Current temperature", sample.Temperature.ToString(CultureInfo.InvariantCulture), sample.CapturedAt, "31-32", "C", sample.Alert.ToString());
        Record("High limit", "High limit", sample.High.ToString(CultureInfo.InvariantCulture), sample.CapturedAt, "1C-1D", "C", "Read");
        Record("Critical high", "Critical high", sample.Critical.ToString(CultureInfo.InvariantCulture), sample.CapturedAt, "20-21", "C", "Read");
        Record("Temperature status (raw)", "Temperature status (raw)", sample.Status.ToString("X2"), sample.CapturedAt, "33", quality: "Read");
    }

    private void RecordAdc(PmicAdcUpdate update)
    {
        Record("ADC control", "ADC control", update.AdcControl.ToString("X2"), update.CapturedAt, "30");
        Record("partial", "Raw partial ADC update", PartialRaw, update.CapturedAt, quality: "Partial update");
        // With the ADC off, each rail row keeps its value and gains the "Held; ADC disabled; "
        // prefix once; rows already held are skipped.
        if (!update.AdcEnabled)
        {
            foreach (string key in captureRows.Keys.Where(k => (k.EndsWith(".V") || k.EndsWith(".A")) && !captureRows[k].Quality.StartsWith("Held; ADC disabled; ")).ToArray())
            {
                captureRows[key] = captureRows[key] with { Quality = "Held; ADC disabled; " + captureRows[key].Quality };
            }
        }
        else
        {
            foreach (PmicMeasurement row in Measurements)
            {
                // With the ADC on, only the rail whose selection was sampled gets a new voltage
                // row, and selections 0 to 3 get new current rows; Measurements here are already
                // merged by ApplyAdcUpdate.
                RecordRail(row, update.CapturedAt, row.Selection == update.Selection, row.Selection < 4);
            }
        }
    }

    public async Task ReadForCaptureAsync(DeviceReader reader, CancellationToken token)
    {
        // Rows are marked stale before the address is converted, so they stay stale even if the
        // text is rejected.
        this.Invalidate();
        byte target = HexInput.Address(Address);
        ShowSnapshot(await reader.ReadAsync(Kind, target, token));
    }

    public string PartialRaw { get => partialRaw; private set => Set(ref partialRaw, value); }
    public HubMonitorViewModel HubMonitor => owner.HubMonitor;
    public TrendViewModel Trend { get; }
    public bool IsHub => Kind == "HUB";
    public bool AdcEnabled
    {
        get => adcEnabled;
        set => Set(ref adcEnabled, value);
    }

    public byte AdcSelection
    {
        get => adcSelection;
        set => Set(ref adcSelection, value);
    }

    public string ControlsStatus { get => controlsStatus; private set => Set(ref controlsStatus, value); }
    public string AdcResult { get => adcResult; private set => Set(ref adcResult, value); }
    /// <summary>
    /// Selection 4 has no entry; ApplyAdcUpdate looks up the sampled input's name in this list.
    /// </summary>
    public IReadOnlyList<PmicInput> AdcInputs { get; } =
    [
        new("SWA", 0),
        new("SWB", 1),
        new("SWC", 2),
        new("SWD", 3),
        new("VIN_BULK", 5),
        new("VIN_MGMT", 6),
        new("VBIAS", 7),
        new("VOUT_1.8", 8),
        new("VOUT_1.0", 9),
    ];

    public AsyncUiCommand RefreshControlsCommand { get; }
    public AsyncUiCommand ApplyAdcCommand { get; }
    public AsyncUiCommand PmicOnCommand { get; }

    public string Kind { get; }
    public bool IsPmic => Kind == "PMIC";
    public bool IsNotPmic => !IsPmic;
    public string ReadLabel => IsPmic ? "Read all PMIC rails" : "Read snapshot";

    public string Address
    {
        get => address;
        set
        {
            // Only a real change resets the page; setting the same text does nothing.
            if (!Set(ref address, value)) return;
            if (IsHub)
            {
                HubMonitor.ResetConfiguration("Target changed. Monitoring off; configure limits for this HUB.");
                HubMonitor.Trend.Reset("HUB 0x" + value);
            }
            if (IsPmic)
            {
                Trend.Reset("PMIC 0x" + value);
            }
            // Fields are cleared before Invalidate, so its Captured branch is skipped and "Target
            // changed; read this device." stays.
            captureRows.Clear();
            measurementAddress = null;
            Fields.Clear();
            Measurements.Clear();
            Captured = "Target changed; read this device.";
            Raw = "No full snapshot for this target.";
            this.Invalidate();
        }
    }

    public ObservableCollection<ReadoutField> Fields { get; } = [];
    public ObservableCollection<PmicMeasurement> Measurements { get; } = [];
    public string Captured { get => captured; private set => Set(ref captured, value); }
    public string Raw { get => raw; private set => Set(ref raw, value); }
    public string Scope => Kind switch
    {
        "HUB" => "64-byte register snapshot • identity, status and temperatures",
        "PMIC" => "Nine voltage selections + SWA–SWD current • original ADC setting restored",
        _ => "First eight SPD bytes • module, density and geometry • no SPD programming",
    };
    public AsyncUiCommand ReadCommand { get; }

    /// <summary>
    /// The trend is labelled "PMIC 0x" plus the address whatever the kind, and all three PMIC
    /// commands share one PmicControls.
    /// </summary>
    public SnapshotViewModel(string kind, string defaultAddress, MainViewModel owner, DeviceReader reader, II2cController controller)
    {
        this.owner = owner;
        Kind = kind;
        address = defaultAddress;
        Trend = new TrendViewModel(false, "PMIC 0x" + defaultAddress);
        var controls = new PmicControls(controller);
        RefreshControlsCommand = new AsyncUiCommand(() => owner.RunAsync("Read PMIC controls", async token =>
        {
            byte target = HexInput.Address(Address);
            PmicState state = await controls.ReadStateAsync(target, token);
            // If the user changed the address during the read, the result belongs to another
            // device and is dropped.
            if (target != HexInput.Address(Address)) return;
            UpdateState(state);
            owner.Log("OK", "Read PMIC controls", $"0x{target:X2} · {ControlsStatus}");
        }), () => IsPmic && owner.CanUseHardware);
        ApplyAdcCommand = new AsyncUiCommand(() => owner.RunAsync("Apply PMIC ADC", async token =>
        {
            byte target = HexInput.Address(Address);
            PmicAdcUpdate update = await controls.ApplyAdcAsync(target, AdcEnabled, AdcSelection, token);
            // The ADC setting has already been written to the old target; only the page update is
            // skipped.
            if (target != HexInput.Address(Address)) return;
            ApplyAdcUpdate(target, update);
            owner.Log("OK", "Apply PMIC ADC", $"0x{target:X2} · {ControlsStatus} · {AdcResult}");
        }), () => IsPmic && owner.CanUseHardware);
        PmicOnCommand = new AsyncUiCommand(() => owner.RunAsync("PMIC ON", async token =>
        {
            byte target = HexInput.Address(Address);
            // PMIC ON marks old readings stale, applies the returned state only if the address is
            // unchanged, then takes a full PMIC read, which ShowSnapshot also drops on a mismatch.
            this.Invalidate();
            PmicState state = await controls.EnableOutputsAsync(target, token);
            if (target == HexInput.Address(Address)) UpdateState(state);
            owner.Log("OK", "PMIC ON", $"0x{target:X2} · {ControlsStatus}");
            DeviceReadout snapshot = await reader.ReadAsync("PMIC", target, token);
            ShowSnapshot(snapshot);
            owner.Log("OK", "Read PMIC", $"0x{target:X2} · rail sweep after PMIC ON");
        }), () => IsPmic && owner.CanUseHardware);
        ReadCommand = new AsyncUiCommand(() => owner.RunAsync("Read " + Kind, async token =>
        {
            byte target = HexInput.Address(Address);
            // Only the caption changes here; capture rows keep their quality until ShowSnapshot
            // replaces them, and a failed read leaves this caption.
            Captured = "Reading… previous values are stale";
            DeviceReadout snapshot = await reader.ReadAsync(Kind, target, token);
            ShowSnapshot(snapshot);
            owner.Log("OK", "Read " + Kind, $"0x{target:X2} · {snapshot.Fields.Count} decoded fields");
        }), () => owner.CanUseHardware);
    }

    private void UpdateState(PmicState state)
    {
        AdcEnabled = state.AdcEnabled;
        AdcSelection = state.Selection;
        ControlsStatus = state.Summary;
    }

    private void ShowSnapshot(DeviceReadout snapshot)
    {
        // Readouts for an address other than the current one are ignored.
        if (snapshot.Address != HexInput.Address(Address)) return;
        RecordSnapshot(snapshot);
        measurementAddress = snapshot.Address;
        Fields.Clear();
        foreach (ReadoutField field in snapshot.Fields) Fields.Add(field);
        Measurements.Clear();
        foreach (PmicMeasurement measurement in snapshot.Measurements) Measurements.Add(measurement);
        Raw = snapshot.RawData;
        Captured = $"0x{snapshot.Address:X2} · full snapshot {snapshot.CapturedAt:HH:mm:ss}";
        PartialRaw = "No partial updates since this full snapshot.";
        if (snapshot.PmicState is PmicState state) UpdateState(state);
        if (IsPmic) Trend.AddRails(snapshot.Measurements, snapshot.CapturedAt);
        if (IsHub && snapshot.TemperatureSample is { } temperature) HubMonitor.RecordSnapshot(temperature);
    }

    private void SetField(ReadoutField field)
    {
        // Matched by Name; an existing field is replaced only when != reports a difference, so an
        // identical field raises no collection change.
        ReadoutField? existing = Fields.FirstOrDefault(f => f.Name == field.Name);
        if (existing is null) Fields.Add(field);
        else if (existing != field) Fields[Fields.IndexOf(existing)] = field;
    }

    public void UpdateHubTemperature(HubTemperatureSample sample)
    {
        RecordTemperature(sample);
        // Updates the HUB temperature fields in place without a full snapshot.
        SetField(new ReadoutField("Current temperature", $"{sample.Temperature:F2} °C · {sample.CapturedAt:HH:mm:ss}", "31–32"));
        SetField(new("High limit", $"{sample.High:F2} °C", "1C–1D"));
        SetField(new("Critical high", $"{sample.Critical:F2} °C", "20–21"));
        SetField(new("Temperature status (raw)", $"0x{sample.Status:X2}", "33"));
    }

    private void ApplyAdcUpdate(byte target, PmicAdcUpdate update)
    {
        Trend.AddAdc(update);
        // Measurements cached for another address are cleared before the merge so rails from two
        // devices never mix.
        if (measurementAddress is byte current && current != target) Measurements.Clear();
        measurementAddress = target;
        // Merge gets a copy; each returned row replaces the cached row with the same Selection
        // unless it is the same object, and new selections are appended.
        foreach (PmicMeasurement row in PmicPartialRefresh.Merge([.. Measurements], update))
        {
            PmicMeasurement? existing = Measurements.FirstOrDefault(m => m.Selection == row.Selection);
            if (existing is null) Measurements.Add(row);
            else if (!ReferenceEquals(existing, row)) Measurements[Measurements.IndexOf(existing)] = row;
        }
        AdcEnabled = update.AdcEnabled;
        AdcSelection = update.Selection;
        ControlsStatus = $"ADC {(update.AdcEnabled ? "enabled" : "disabled; cached readings held")} · R30={update.AdcControl:X2} · applied {update.CapturedAt:HH:mm:ss}";
        SetField(new("ADC control", $"Applied 0x{update.AdcControl:X2} · {(update.AdcEnabled ? "enabled" : "disabled")} · select {update.Selection}", "30"));
        // The scale passed for the sampled input is 70 mV per step for selection 5, 25 for 7 and
        // 15 for every other one.
        AdcResult = update.AdcSample is byte sample
            ? $"{AdcInputs.First(i => i.Selection == update.Selection).Name}: {new PmicMeasurement("ADC", update.Selection, sample, update.Selection == 5 ? 70 : update.Selection == 7 ? 25 : 15).Voltage} · all four SW currents refreshed at {update.CapturedAt:HH:mm:ss}. Other voltages unchanged."
            : "ADC disabled. Existing readings are held; no new voltage/current conversions were read.";
        // Lists register 30, then 31 with the selection when sampled, then one line per current at
        // 12 plus its index in hex, so four currents print as 0C to 0F.
        PartialRaw = $"ADC update {update.CapturedAt:HH:mm:ss}\n30   {update.AdcControl:X2}" + (update.AdcSample is byte applied ? $"\n31   {applied:X2}   selection {update.Selection}" : "\nADC disabled; no measurement reads.") + string.Concat(update.Currents.Select((value, i) => $"\n{12 + i:X2}   {value:X2}"));
        // Runs last so the "partial" row stores the new PartialRaw and the rail rows use the
        // merged Measurements.
        RecordAdc(update);
    }

    public void Invalidate()
    {
        // Each row gets the "Stale; " prefix at most once; keys are copied first because the loop
        // writes back into the dictionary.
        foreach (string key in captureRows.Keys.ToArray())
            if (!captureRows[key].Quality.StartsWith("Stale;")) captureRows[key] = captureRows[key] with { Quality = "Stale; " + captureRows[key].Quality };
        if (IsPmic)
            Trend.Break("Readings stale · waiting for a fresh measurement.");
        if (Fields.Count > 0) Captured = "Previous snapshot · stale; read again to refresh";
        ControlsStatus = "State needs refresh; read PMIC controls.";
        AdcResult = "Previous manual ADC sample is stale.";
    }

    /// <summary>
    /// Fields, measurements and rows are copied, so later reads do not change the saved page.
    /// </summary>
    public SnapshotPage SavePage(DateTimeOffset at) => new(Kind, Address, Captured, Raw, PartialRaw, AdcEnabled, AdcSelection, ControlsStatus, AdcResult, [.. Fields], [.. Measurements], captureRows.ToDictionary(p => p.Key, p => p.Value), Trend.SavePage(at));

    public void LoadPage(SnapshotPage page, DateTimeOffset at, bool offline)
    {
        // The backing field is set directly so the Address setter's reset of trends, rows and
        // readings is skipped while restoring.
        address = page.Address;
        Changed(nameof(Address));
        measurementAddress = null;
        Captured = page.Captured;
        Raw = page.Raw;
        PartialRaw = page.PartialRaw;
        AdcEnabled = page.AdcEnabled;
        AdcSelection = page.AdcSelection;
        ControlsStatus = page.ControlsStatus;
        AdcResult = page.AdcResult;
        Fields.Clear();
        foreach (ReadoutField field in page.Fields) Fields.Add(field);
        Measurements.Clear();
        foreach (PmicMeasurement measurement in page.Measurements) Measurements.Add(measurement);
        captureRows.Clear();
        foreach (KeyValuePair<string, CaptureRecord> record in page.Records) captureRows[record.Key] = record.Value;
        // The trend is restored with the offline flag passed by the caller.
        Trend.LoadPage(page.Trend, at, offline);
    }

    /// <summary>
    /// Every status text shows the reason; AdcEnabled, AdcSelection and the trend are left as they
    /// are.
    /// </summary>
    public void ClearReadings(string reason)
    {
        Fields.Clear();
        Measurements.Clear();
        captureRows.Clear();
        measurementAddress = null;
        Raw = reason;
        PartialRaw = "No partial ADC readings.";
        Captured = reason;
        AdcResult = reason;
        ControlsStatus = reason;
    }
}

/// <summary>
/// Pairs an input's display name with the ADC selection number that samples it.
/// </summary>
public record PmicInput(string Name, byte Selection);
