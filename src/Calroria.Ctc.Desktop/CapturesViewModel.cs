/*
 * Backs a viewer for offline captures: it turns the owner's current page state into a flat list of
 * CaptureRecord rows, writes that list to a capture CSV, and reads such a file back. Any capture
 * that is built, saved or opened passes through Load, which stores it in `document`, rebuilds the
 * section list and puts a filtered collection view behind Rows. When an opened file holds a
 * workspace record, the owner is switched to offline mode so the other pages show the saved run.
 * Each command runs through owner.RunAsync, and its enabled state follows owner's IsIdle,
 * CanUseHardware and IsConnected.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Data;
using Calroria.Ctc.Core;
using Microsoft.Win32;

namespace Calroria.Ctc.Desktop;

public sealed class CapturesViewModel : ObservableModel
{
    private readonly MainViewModel owner;
    private readonly DeviceReader reader;
    private CaptureDocument? document;
    private CaptureRecord? selected;
    private bool includeRcd;
    /// <summary>
    /// Starts as a view over an empty array so bindings and Summary have something to read before
    /// any capture is loaded; Load replaces it.
    /// </summary>
    private ICollectionView rows = CollectionViewSource.GetDefaultView(Array.Empty<CaptureRecord>()); public ICollectionView Rows { get => rows; private set => Set(ref rows, value); }
    /// <summary>
    /// Load writes this field and `search` directly instead of using the setters, so Filter never
    /// refreshes the old view while the new one is being set up.
    /// </summary>
    private string section = "All"; public string Section { get => section; set { Set(ref section, value); Filter(); } }
    private string search = ""; public string Search { get => search; set { Set(ref search, value); Filter(); } }
    public CaptureRecord? Selected { get => selected; set { Set(ref selected, value); Changed(nameof(Details)); } }
    public string Details => Selected is null ? "Select a row to inspect the full value, timestamp and details." : $"{Selected.Section} | {Selected.Target} | {Selected.Name}\nSampled: {Selected.SampledAt}\nQuality: {Selected.Quality}\nUnit: {Selected.Unit} | Register: {Selected.Register}\n\n{Selected.Value}\n\n{Selected.Details}";
    public bool IncludeRcd { get => includeRcd; set => Set(ref includeRcd, value); }
    private string status = "Save current data, read devices into a capture, or open an existing Calroria capture CSV."; public string Status { get => status; private set => Set(ref status, value); }
    private string file = "No capture loaded"; public string FileName { get => file; private set => Set(ref file, value); }
    /// <summary>
    /// The shown count walks the filtered view, so it changes with Section and Search, while the
    /// record count is always the whole document.
    /// </summary>
    public string Summary => document is null ? "No data loaded" : $"OFFLINE SNAPSHOT · captured {document.CapturedAt.LocalDateTime:yyyy-MM-dd HH:mm:ss} · {document.Records.Count:N0} records · {Rows.Cast<object>().Count():N0} shown";
    public ObservableCollection<string> Sections { get; } = ["All"];
    public AsyncUiCommand SaveCurrentCommand { get; }
    public AsyncUiCommand ReadSaveCommand { get; }
    public AsyncUiCommand OpenCommand { get; }
    public AsyncUiCommand ExportCommand { get; }

    public CapturesViewModel(MainViewModel owner, DeviceReader reader)
    {
        this.owner = owner;
        this.reader = reader;
        SaveCurrentCommand = new AsyncUiCommand(() => SaveAsync(false), () => owner.IsIdle);
        ReadSaveCommand = new AsyncUiCommand(() => SaveAsync(true), () => owner.CanUseHardware);
        // The dialog opens before RunAsync, so cancelling it never puts the owner into its busy
        // state.
        OpenCommand = new AsyncUiCommand(async () =>
        {
            var dialog = new OpenFileDialog { Filter = "Calroria capture CSV (*.csv)|*.csv" };
            if (dialog.ShowDialog() != true) return;
            await owner.RunAsync("Open offline capture", async _ =>
            {
                // OpenFileAsync replaces `document` only in Load, after reading and parsing
                // succeed, so a file that fails to parse leaves the earlier capture on screen.
                try { await OpenFileAsync(dialog.FileName); }
                catch (Exception ex)
                {
                    Status = "Import failed; previous capture preserved. " + ex.Message;
                    owner.ReportWorkspaceError(Status);
                }
            });
        }, () => owner.IsIdle && !owner.IsConnected);
        // Writes the whole `document`, not the filtered Rows.
        ExportCommand = new AsyncUiCommand(async () =>
        {
            var path = SavePath();
            if (path is null || document is null) return;
            await owner.RunAsync("Save capture copy", async _ =>
            {
                await WriteFileAsync(path, document);
                Status = "Saved the complete capture, including rows hidden by filters.";
            });
        }, () => owner.IsIdle && document is not null);
        // The command predicates read owner state, so they are re-evaluated whenever those two
        // owner properties change.
        owner.PropertyChanged += (_, args) => { if (args.PropertyName is nameof(MainViewModel.IsIdle) or nameof(MainViewModel.CanUseHardware)) Refresh(); };
    }
    private static string? SavePath() { var dialog = new SaveFileDialog { Filter = "Calroria capture CSV (*.csv)|*.csv", FileName = $"Calroria-capture-{DateTime.Now:yyyyMMdd-HHmmss}.csv" }; return dialog.ShowDialog() == true ? dialog.FileName : null; }
    private async Task SaveAsync(bool read)
    {
        // Asks for the path first; if the dialog is cancelled, no read or build takes place.
        var path = SavePath(); if (path is null) return;
        await owner.RunAsync(read ? "Read devices and save capture" : "Save current data", async token =>
        {
            var capture = read ? await ReadCurrentAsync(token) : BuildCurrent();
            // Checked again after a read so a cancelled run never writes a file.
            token.ThrowIfCancellationRequested();
            await WriteFileAsync(path, capture);
            // The viewer then shows exactly what was saved, not the live pages.
            Load(capture, path);
            // Counts the rows that ReadCurrentAsync added for failed reads.
            int errors = capture.Records.Count(r => r.Section == "Acquisition errors");
            Status = errors == 0 ? "Capture saved. This viewer shows the saved snapshot, not live values." : $"Capture saved with {errors} read error(s). Filter Acquisition errors; earlier values remain marked stale.";
            owner.Log(errors == 0 ? "OK" : "ERROR", "CSV capture", Status);
        });
    }
    /// <summary>
    /// Rereads each device into its snapshot; a failure becomes an error row rather than ending the
    /// capture, and the rows then go into BuildCurrent.
    /// </summary>
    public async Task<CaptureDocument> ReadCurrentAsync(CancellationToken token)
    {
        var errors = new List<CaptureRecord>();
        // A PMIC read that throws, for example, adds a row with target "PMIC 0x" plus its address,
        // quality "Error" and the exception message. Cancellation is rethrown so the whole run
        // stops.
        async Task Try(string kind, string address, Func<Task> action)
        {
            try { token.ThrowIfCancellationRequested(); await action(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { errors.Add(new("Acquisition errors", kind + " 0x" + address, DateTimeOffset.Now.ToString("O"), "Read failed", ex.Message, "", "", "Error", "")); }
        }
        foreach (var snapshot in new[] { owner.Hub, owner.Pmic, owner.Spd }) await Try(snapshot.Kind, snapshot.Address, () => snapshot.ReadForCaptureAsync(reader, token));
        // The RCD is reread only when the user opts in.
        if (IncludeRcd) await Try("RCD", owner.Rcd.Address, () => owner.Rcd.ReadForCaptureAsync(token));
        token.ThrowIfCancellationRequested();
        return BuildCurrent(errors);
    }
    public CaptureDocument BuildCurrent(IEnumerable<CaptureRecord>? additional = null)
    {
        // In offline mode the loaded capture is returned as it is, so `additional` rows are
        // dropped and no new snapshot is made.
        if (owner.IsOffline && document is not null) return document;
        var captured = DateTimeOffset.Now; var stamp = captured.ToString("O"); var list = new List<CaptureRecord>();
        // Adds a context row whose target, sampled-at, unit and register fields are empty.
        void E(string area, string name, string value, string quality = "Session context", string details = "") => list.Add(new(area, "", "", name, value, "", "", quality, details));
        E("Session", "Application", "Calroria CTC Utility " + typeof(MainViewModel).Assembly.GetName().Version);
        E("Session", "Board profile", owner.Board); E("Session", "Connection at capture", owner.State); E("Session", "Controller", owner.Product); E("Session", "Serial", owner.Serial);
        E("Session", "Scope", "Available GUI data; HUB 64-register snapshot, PMIC supported registers/rails, SPD eight-byte header, last selected RCD result. Not a full DIMM memory dump.");
        foreach (var snapshot in new[] { owner.Hub, owner.Pmic, owner.Spd })
        {
            // A snapshot with no rows still gets a "Not sampled" placeholder, so every device kind
            // shows up in the file.
            list.AddRange(snapshot.CaptureRows); if (snapshot.CaptureRows.Count == 0) list.Add(new(snapshot.Kind, "0x" + snapshot.Address, "", "Acquisition", "No readings captured", "", "", "Not sampled", ""));
            E(snapshot.Kind, "Display state", snapshot.Captured, "Readout status");
            if (snapshot.IsPmic) { E("PMIC", "Displayed ADC/output state", snapshot.ControlsStatus, "Readout status"); E("PMIC", "Displayed ADC result", snapshot.AdcResult, "Readout status"); }
        }
        var rcd = owner.Rcd.CaptureRow; if (rcd is not null) list.Add(rcd); else E("RCD", "Acquisition", "No register read captured", "Not sampled");
        E("RCD", "Last displayed result", owner.Rcd.Result, "Readout status", owner.Rcd.Captured);
        E("Board", "VIN_BULK", owner.Voltage, "Last displayed result; not reread by capture");
        E("Board", "LED 0 selection", owner.Led0.ToString(), "UI selection; not hardware readback");
        E("Board", "LED 1 selection", owner.Led1.ToString(), "UI selection; not hardware readback");
        E("I2C", "Last displayed transfer", owner.Result, "Last displayed result; not re-executed");
        foreach (var device in owner.Devices) list.Add(new("Discovery", device.AddressText, "", device.Category, device.Evidence, "", "", "Last scan; category inferred", ""));
        list.AddRange(owner.HubMonitor.Trend.CaptureRows());
        list.AddRange(owner.Pmic.Trend.CaptureRows());
        // The activity entries are added in the reverse of the owner's order.
        foreach (var entry in owner.Activity.Reverse()) list.Add(new("Activity", "", entry.Time, entry.Operation, entry.Detail, "", "", entry.Level, ""));
        E("Scripts", "Last output", owner.Scripts.Output, "Retained output; may be truncated", owner.Scripts.Status);
        foreach (var item in owner.Scripts.Queue.Items) E("Queue", $"Step {item.Position}: {item.Name}", item.Status, "Last queue result");
        // The interval is formatted with the invariant culture, so the text does not change with
        // the machine's locale.
        E("Session", "Capture timestamp", stamp); E("Session", "Temperature monitoring", owner.HubMonitor.IsMonitoring.ToString()); E("Session", "Polling interval seconds", owner.HubMonitor.PollIntervalSeconds.ToString(CultureInfo.InvariantCulture));
        if (additional is not null) list.AddRange(additional);
        // The workspace record comes last; OpenFileAsync looks for it with WorkspaceArchive.Read
        // to restore the pages.
        list.Add(WorkspaceArchive.Record(owner.SaveWorkspace(captured)));
        return new(Guid.NewGuid(), captured, list);
    }
    public async Task OpenFileAsync(string path)
    {
        // This repeats the command's own condition for callers that invoke the method directly.
        if (owner.IsConnected) throw new InvalidOperationException("Disconnect before importing saved data into the pages.");
        // The size is checked before the whole file is read into memory.
        if (new FileInfo(path).Length > 64_000_000) throw new InvalidDataException("Capture file is too large.");
        string text = await File.ReadAllTextAsync(path); var capture = await Task.Run(() => CaptureCsv.Read(text)); var workspace = WorkspaceArchive.Read(capture);
        // A null workspace means an older table-only file: only this viewer is filled and the
        // owner stays as it was.
        if (workspace is not null) owner.EnterOffline(workspace, path);
        Load(capture, path);
        Status = workspace is null ? "Older table-only capture loaded. Page replay requires a new full-workspace capture." : "Saved run restored across the normal pages. Offline mode: no connection, polling, scripts or hardware writes.";
    }
    public void Load(CaptureDocument capture, string path)
    {
        document = capture; FileName = path; Selected = null;
        // The section list is rebuilt from the distinct section names in sorted order, after
        // "All".
        Sections.Clear(); Sections.Add("All");
        foreach (var value in capture.Records.Select(r => r.Section).Distinct().Order()) Sections.Add(value);
        section = "All"; search = ""; Changed(nameof(Section)); Changed(nameof(Search));
        // The records are copied into a new array, so the view does not track later changes to the
        // document's list.
        Rows = CollectionViewSource.GetDefaultView(capture.Records.ToArray()); Rows.Filter = Matches;
        Changed(nameof(Summary)); Refresh();
    }
    /// <summary>
    /// Text goes to a uniquely named temporary file that is then moved over the target, so an
    /// existing file is replaced only after a complete write. The finally block deletes the
    /// temporary file when the write or the move fails.
    /// </summary>
    public static async Task WriteFileAsync(string path, CaptureDocument capture)
    {
        string text = await Task.Run(() => CaptureCsv.Write(capture));
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { await File.WriteAllTextAsync(temporary, text, new UTF8Encoding(true)); File.Move(temporary, path, overwrite: true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Search matches a substring of the joined fields, ignoring case. Section and SampledAt are
    /// not searched, so a search for a section name finds only rows that repeat it in another
    /// field.
    /// </summary>
    private bool Matches(object value) => value is CaptureRecord row && (Section == "All" || row.Section == Section) && (Search.Length == 0 || string.Join(' ', row.Name, row.Value, row.Target, row.Register, row.Quality, row.Details).Contains(Search, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Clears the selection because the selected row may now be hidden.
    /// </summary>
    private void Filter() { Rows.Refresh(); Selected = null; Changed(nameof(Summary)); }
    private void Refresh() { SaveCurrentCommand?.Refresh(); ReadSaveCommand?.Refresh(); OpenCommand?.Refresh(); ExportCommand?.Refresh(); }
}
