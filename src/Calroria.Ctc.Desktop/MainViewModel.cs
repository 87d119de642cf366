/*
 * Drives the main desktop window. It owns one controller connection and exposes bindable state and
 * commands for connecting, scanning the I2C bus, raw transfers, LEDs, voltage reads, settings, log
 * export and help. Every hardware command goes through RunAsync, which marks the model busy and
 * serialises work through a one-slot semaphore. The periodic HUB poll and the shutdown path share
 * that semaphore. A scan fills the device list, points the HUB, SPD, PMIC and RCD pages at the
 * found addresses and reads each detected page, while scripts borrow the USB handle and offline
 * mode swaps a saved capture in place of the live workspace.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Calroria.Ctc.Core;

namespace Calroria.Ctc.Desktop;

/// <summary>
/// Refresh re-queries every command's can-execute rule, so any change that can affect those rules
/// must end in a call to it.
/// </summary>
public sealed class MainViewModel : ObservableModel
{
    /// <summary>
    /// Shared with every child page built in the constructor, so a connect or disconnect here
    /// affects them all.
    /// </summary>
    private readonly II2cController controller;
    /// <summary>
    /// Cancelled only by ShutdownAsync. The reconnect after a script links to it, so closing the
    /// app aborts a pending reconnect.
    /// </summary>
    private readonly CancellationTokenSource shutdownCancellation = new();
    /// <summary>
    /// RunAsync holds this gate for the whole action, PollAsync only tries it without waiting, and
    /// ShutdownAsync takes it last before disposing the controller. As a result a poll never
    /// overlaps a user operation.
    /// </summary>
    private readonly SemaphoreSlim workflowGate = new(1, 1);
    /// <summary>
    /// Token source for the one running RunAsync action, null when idle. CancelCommand and
    /// ShutdownAsync cancel through it.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Non-null only while a HUB poll is in flight, so ShutdownAsync can cancel that read.
    /// </summary>
    private CancellationTokenSource? pollCancellation;
    /// <summary>
    /// Always the same value as IsBusy. The IsBusy setter raises change notification for it.
    /// </summary>
    public bool IsForegroundBusy => IsBusy;
    private bool busy;
    private bool connected;
    private string state = "Disconnected";
    private string product = "No controller connected";
    private string serial = "—";
    private string board = "CTC2";
    private string deviceIndex = "0";
    private string notice = "Ready. Connect your CTC controller to begin.";
    private bool noticeIsError;
    private string running = "Ready";
    private string rawAddress = "50";
    private string writeBytes = "00";
    private string readCount = "1";
    private string result = "Your transfer results will appear here.";
    private string voltage = "Not sampled";
    private bool repeatedStart = true;
    private bool saveAddresses;
    private bool led0;
    private bool led1;
    /// <summary>
    /// Set after a failed state restore or a link error. It blocks CanUseHardware until
    /// ApplyConnection or UpdateDisconnected clears it.
    /// </summary>
    private bool connectionFaulted;
    private int pageIndex;
    private int progress;
    /// <summary>
    /// ShutdownAsync sets this and nothing clears it. RunAsync, PollAsync and the post-script
    /// restore all stop early once it is set.
    /// </summary>
    private bool shuttingDown;
    /// <summary>
    /// Last controller applied. Connecting later to one with a different index, serial or product
    /// resets the HUB and PMIC trends.
    /// </summary>
    private ControllerInfo? historyController;
    private bool offline;
    /// <summary>
    /// Live workspace captured on the first entry into offline mode. ExitOffline restores and
    /// clears it.
    /// </summary>
    private WorkspaceSnapshot? previousWorkspace;

    /// <summary>
    /// PageIndex indexes this list, so order matters: OpenI2cCommand's value 1 selects the I2C
    /// workspace, and saved page indexes are clamped to its length.
    /// </summary>
    public IReadOnlyList<NavigationEntry> Navigation { get; } = new[]
    {
        new NavigationEntry("overview", "\uE80F", "Overview", "Your workspace for CTC measurement and device access."),
        new NavigationEntry("i2c", "\uE8AB", "I2C workspace", "Discover devices and run precise bus transactions."),
        new NavigationEntry("hub", "\uE8B7", "HUB", "Inspect identity, temperatures and device registers."),
        new NavigationEntry("pmic", "\uE945", "PMIC", "Inspect power management status and measurements."),
        new NavigationEntry("spd", "\uE8A5", "SPD", "Decode module identity, memory density and geometry."),
        new NavigationEntry("rcd", "\uE950", "RCD", "Read and write registers by channel, page and register."),
        new NavigationEntry("board", "\uE9D9", "Board controls", "Control the LEDs and inspect supported board measurements."),
        new NavigationEntry("scripts", "\uE756", "Scripts", "Build, save and run your batch test procedures."),
        new NavigationEntry("activity", "\uE9D5", "Activity", "A clear record of operations, results and diagnostics."),
        new NavigationEntry("settings", "\uE713", "Settings & help", "Set up your workspace and review this development build."),
        new NavigationEntry("captures", "\uE8A5", "Captures", "Save measurements and review captured data offline."),
    };

    /// <summary>
    /// DeviceCount is computed from this list, so code that changes the list must raise DeviceCount
    /// itself.
    /// </summary>
    public ObservableCollection<DiscoveredDevice> Devices { get; } = [];
    /// <summary>
    /// Newest entry first. Log inserts at index 0.
    /// </summary>
    public ObservableCollection<ActivityEntry> Activity { get; } = [];

    /// <summary>
    /// Outcome of the last script handoff. Its setter raises no change notification, so callers
    /// read it after the script call returns.
    /// </summary>
    public string ScriptConnectionStatus { get; private set; } = "";

    /// <summary>
    /// Builds the child pages around one shared DeviceReader and wires each command to RunAsync
    /// with a can-execute rule. Supplied or stored settings are applied last.
    /// </summary>
    public MainViewModel(II2cController controller, UserSettings? initialSettings = null)
    {
        this.controller = controller;
        HubMonitor = new HubMonitorViewModel(this, controller);
        var reader = new DeviceReader(controller);
        Hub = new SnapshotViewModel("HUB", "50", this, reader, controller);
        Pmic = new SnapshotViewModel("PMIC", "48", this, reader, controller);
        Spd = new SnapshotViewModel("SPD", "50", this, reader, controller);
        Rcd = new RcdViewModel(this, controller);
        // The toggle reads IsConnected when the command runs. The index is parsed as unsigned
        // decimal, so "-1" or "abc" throws a FormatException, which RunAsync shows as an error
        // notice.
        ConnectCommand = new AsyncUiCommand(() => RunAsync(IsConnected ? "Disconnect" : "Connect", async token =>
        {
            if (IsConnected)
            {
                await controller.DisconnectAsync();
                UpdateDisconnected(stopMonitoring: true);
                Log("OK", "Disconnect", "USB handle released.");
            }
            else
            {
                if (!uint.TryParse(DeviceIndex, out var index)) throw new FormatException("Controller index must be a nonnegative decimal number.");
                State = "Connecting…";
                var info = await controller.ConnectAsync(index, token);
                ApplyConnection(info);
                Log("OK", "Connect", $"Controller {index} · {Board} profile · I2C 100 kHz");
            }
        }), () => IsLiveIdle);
        DetectCommand = new AsyncUiCommand(() => RunAsync("Detect controllers", async token =>
        {
            var count = await controller.CountAsync(token);
            // Math.Max keeps the hint sensible when nothing is found. For example, a count of 0
            // gives (int)0 - 1 = -1, which is raised to 0.
            Log("INFO", "USB discovery", $"{count} MCP2221 controller(s) found. Select index 0 through {Math.Max(0, (int)count - 1)}.");
            Notice = $"{count} USB controller(s) found.";
        }), () => IsLiveIdle);
        ScanCommand = new AsyncUiCommand(() => RunAsync("Scan I2C", async token =>
        {
            // The list is cleared first, so a cancelled or failed scan leaves it empty rather than
            // stale.
            Devices.Clear();
            Changed(nameof(DeviceCount));
            // Progress<T> captures the current synchronization context here and posts each report
            // through it to the bound Progress value.
            var progress = new Progress<int>(p => Progress = p);
            var discovered = await controller.ScanAsync(progress, token);
            foreach (var device in discovered) Devices.Add(device);
            Changed(nameof(DeviceCount));
            // Only the first device in each category is used. One "HUB / SPD" hit sets both the
            // HUB and SPD addresses as two hex digits; for example, address 0x50 becomes "50".
            var hub = discovered.FirstOrDefault(d => d.Category == "HUB / SPD");
            if (hub is not null) Hub.Address = Spd.Address = hub.Address.ToString("X2");
            var pmic = discovered.FirstOrDefault(d => d.Category == "PMIC");
            if (pmic is not null) Pmic.Address = pmic.Address.ToString("X2");
            var rcd = discovered.FirstOrDefault(d => d.Category == "RCD");
            if (rcd is not null) Rcd.Address = rcd.Address.ToString("X2");
            Log("OK", "Scan I2C", $"{discovered.Count} address(es) acknowledged. Categories are inferred, not identity verification.");
            // The page reads run inside the same busy operation and token, so cancelling the scan
            // also stops them.
            await PopulateScannedPagesAsync(reader, discovered, token);
        }), () => CanUseHardware);
        TransferCommand = new AsyncUiCommand(() => RunAsync("I2C transfer", async token =>
        {
            var address = HexInput.Address(RawAddress);
            var payload = HexInput.Bytes(WriteBytes);
            if (!int.TryParse(ReadCount, out var readCount)) throw new FormatException("Read count must be a decimal number from 0 to 4096.");
            // A repeated start is used only when the box is ticked and there is both data to write
            // and data to read. For example, payload [00] with a read count of 0 ends with a STOP
            // even if RepeatedStart is true.
            var transaction = new I2cTransaction(address, payload, readCount, RepeatedStart && payload.Length != 0 && readCount > 0);
            Result = "Transfer in progress…";
            var response = await controller.TransferAsync(transaction, token);
            // An empty response means a write-only transfer. It is reported as a success message
            // instead of an empty dump.
            Result = response.Length == 0 ? "Write completed successfully." : HexInput.Dump(response);
            Log("OK", "I2C transfer", $"0x{address:X2} · TX [{HexInput.Format(payload)}] · RX [{HexInput.Format(response)}] · {(transaction.RepeatedStart ? "repeated start" : "STOP")}");
        }), () => CanUseHardware);
        LedsCommand = new AsyncUiCommand(() => RunAsync("Apply LEDs", async token =>
        {
            await controller.SetLedsAsync(Led0, Led1, token);
            Log("OK", "LED outputs", $"LED 0 {(Led0 ? "on" : "off")} · LED 1 {(Led1 ? "on" : "off")}");
        }), () => CanUseHardware);
        AdcCommand = new AsyncUiCommand(() => RunAsync("Read VIN_BULK", async token =>
        {
            // The conversion always uses the CTC3 profile. The command is enabled only while Board
            // is "CTC3".
            var volts = await controller.ReadBulkVoltageAsync(BoardProfile.Ctc3, token);
            Voltage = $"{volts:F2} V";
            Log("OK", "VIN_BULK", $"{Voltage} · CTC3 reference conversion");
        }), () => CanUseHardware && Board == "CTC3");
        // Without SaveAddresses the fixed defaults 50, 50, 48, 50 and 58 are written, so the next
        // start does not restore the current addresses. The body runs synchronously.
        SaveCommand = new AsyncUiCommand(() => RunAsync("Save settings", _ =>
        {
            var settings = new UserSettings(
                1,
                Board,
                SaveAddresses ? RawAddress : "50",
                SaveAddresses ? Hub.Address : "50",
                SaveAddresses ? Pmic.Address : "48",
                SaveAddresses ? Spd.Address : "50",
                SaveAddresses,
                SaveAddresses ? Rcd.Address : "58",
                HubMonitor.PollIntervalSeconds);
            SettingsStore.Save(settings);
            Log("OK", "Settings", "Workspace preferences saved.");
            return Task.CompletedTask;
        }), () => IsLiveIdle);
        ExportCommand = new AsyncUiCommand(() => RunAsync("Export activity", async _ =>
        {
            // The file name carries a local timestamp. If the dialog is dismissed the action
            // returns quietly, and RunAsync still reports it as completed.
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Text log (*.txt)|*.txt", FileName = $"Calroria-CTC-{DateTime.Now:yyyyMMdd-HHmmss}.txt" };
            if (dialog.ShowDialog() != true) return;
            // Activity is stored newest first, so it is reversed here to write the file oldest
            // first, one tab-separated line per entry.
            var text = string.Join(Environment.NewLine, Activity.Reverse().Select(a => $"{a.Time}\t{a.Level}\t{a.Operation}\t{a.Detail}"));
            await File.WriteAllTextAsync(dialog.FileName, text);
            Log("OK", "Export activity", "Session log saved.");
        }), () => IsLiveIdle);
        CancelCommand = new UiCommand(() =>
        {
            // This only requests cancellation. The action stops at its next token check, and
            // RunAsync's finally block then resets Running.
            operation?.Cancel();
            Running = "Cancelling after the current native call…";
        }, () => IsBusy);
        // Clearing needs a live, idle workspace, so a loaded capture's activity cannot be wiped.
        ClearCommand = new UiCommand(() => Activity.Clear(), () => IsLiveIdle);
        OpenI2cCommand = new UiCommand(() => PageIndex = 1);
        Scripts = new ScriptsViewModel(this);
        Captures = new CapturesViewModel(this, reader);
        // Created after the child pages. Until then it holds the null! default, which is why
        // Refresh calls it with ?.
        ExitOfflineCommand = new UiCommand(ExitOffline, () => IsOffline && IsIdle);
        HelpCommand = new UiCommand(() =>
        {
            try
            {
                // Looks for the guide beside the executable and opens it with the shell's default
                // handler. A missing file or a failed start only produces an error notice and a
                // log entry.
                var path = Path.Combine(AppContext.BaseDirectory, "Help", "index.html");
                if (!File.Exists(path)) throw new FileNotFoundException("The bundled HTML guide is missing. Keep the Help folder with the application.");
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) { Notice = $"Could not open help: {ex.Message}"; NoticeIsError = true; Log("ERROR", "Help", ex.Message); }
        });

        try
        {
            // Supplied settings take precedence over the stored file. Any board other than "CTC3"
            // becomes "CTC2", and the field is set directly so the Board setter's voltage reset is
            // skipped.
            var settings = initialSettings ?? SettingsStore.Load();
            board = settings.Board == "CTC3" ? "CTC3" : "CTC2";
            saveAddresses = settings.SaveAddresses;
            HubMonitor.RestoreInterval(settings.HubPollIntervalSeconds);
            // Page addresses are restored only when the user chose to save them.
            if (settings.SaveAddresses) { RawAddress = settings.RawAddress; Hub.Address = settings.HubAddress; Pmic.Address = settings.PmicAddress; Spd.Address = settings.SpdAddress; Rcd.Address = settings.RcdAddress; }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            Log("ERROR", "Load settings", ex.Message);
            Notice = "Settings could not be loaded. Using defaults; the original file was preserved.";
            NoticeIsError = true;
        }
        Log("INFO", "Application", "Engineering preview 0.6 · no hardware opened at startup.");
    }

    /// <summary>
    /// PageTitle and PageDescription are computed from PageIndex, so both are raised when it
    /// changes.
    /// </summary>
    public int PageIndex { get => pageIndex; set { if (Set(ref pageIndex, value)) { Changed(nameof(PageTitle)); Changed(nameof(PageDescription)); } } }
    /// <summary>
    /// The clamp turns an out-of-range index into the nearest entry instead of throwing. For
    /// example, -1 shows the first entry and 99 shows the last.
    /// </summary>
    public string PageTitle => Navigation[Math.Clamp(PageIndex, 0, Navigation.Count - 1)].Title;
    public string PageDescription => Navigation[Math.Clamp(PageIndex, 0, Navigation.Count - 1)].Description;
    /// <summary>
    /// A new board discards the last voltage reading and re-evaluates commands, because the ADC
    /// command depends on the board.
    /// </summary>
    public string Board { get => board; set { if (Set(ref board, value)) { Voltage = "Not sampled"; Refresh(); } } }
    public string DeviceIndex { get => deviceIndex; set => Set(ref deviceIndex, value); }
    public string State { get => state; private set => Set(ref state, value); }
    public string Product { get => product; private set => Set(ref product, value); }
    public string Serial { get => serial; private set => Set(ref serial, value); }
    public string Notice { get => notice; private set => Set(ref notice, value); }
    public bool NoticeIsError { get => noticeIsError; private set => Set(ref noticeIsError, value); }
    /// <summary>
    /// Raises every property derived from busy state and refreshes all commands, so all enable
    /// states flip together when an operation starts or ends.
    /// </summary>
    public bool IsBusy { get => busy; private set { Set(ref busy, value); Changed(nameof(IsIdle)); Changed(nameof(IsForegroundBusy)); Changed(nameof(IsLiveIdle)); Refresh(); } }
    public bool IsIdle => !IsBusy;
    public bool IsConnected { get => connected; private set { Set(ref connected, value); Changed(nameof(ConnectionAction)); Refresh(); } }
    /// <summary>
    /// A faulted link blocks only hardware commands. Connect, settings and export use IsLiveIdle
    /// and stay available.
    /// </summary>
    public bool CanUseHardware => IsConnected && !IsBusy && !connectionFaulted && !IsOffline;
    public string ConnectionAction => IsConnected ? "Disconnect" : "Connect controller";
    public string Running { get => running; private set => Set(ref running, value); }
    public int Progress { get => progress; private set => Set(ref progress, value); }
    public string RawAddress { get => rawAddress; set => Set(ref rawAddress, value); }
    public string WriteBytes { get => writeBytes; set => Set(ref writeBytes, value); }
    public string ReadCount { get => readCount; set => Set(ref readCount, value); }
    public bool RepeatedStart { get => repeatedStart; set => Set(ref repeatedStart, value); }
    public bool SaveAddresses { get => saveAddresses; set => Set(ref saveAddresses, value); }
    public bool Led0 { get => led0; set => Set(ref led0, value); }
    public bool Led1 { get => led1; set => Set(ref led1, value); }
    public string Voltage { get => voltage; private set => Set(ref voltage, value); }
    public string Result { get => result; private set => Set(ref result, value); }
    public string DeviceCount => Devices.Count.ToString(CultureInfo.InvariantCulture);
    public string SettingsPath => SettingsStore.FilePath;
    public SnapshotViewModel Hub { get; }
    public SnapshotViewModel Pmic { get; }
    public SnapshotViewModel Spd { get; }
    public RcdViewModel Rcd { get; }
    public HubMonitorViewModel HubMonitor { get; }
    public ScriptsViewModel Scripts { get; }
    public CapturesViewModel Captures { get; }
    public UiCommand HelpCommand { get; }
    public AsyncUiCommand ConnectCommand { get; }
    public AsyncUiCommand DetectCommand { get; }
    public AsyncUiCommand ScanCommand { get; }
    public AsyncUiCommand TransferCommand { get; }
    public AsyncUiCommand LedsCommand { get; }
    public AsyncUiCommand AdcCommand { get; }
    public AsyncUiCommand SaveCommand { get; }
    public AsyncUiCommand ExportCommand { get; }
    public UiCommand CancelCommand { get; }
    public UiCommand ClearCommand { get; }
    public UiCommand OpenI2cCommand { get; }

    /// <summary>
    /// Raises CanUseHardware and asks every command, here and on the child pages, to re-query its
    /// rule. The ?. guards allow calls during construction, before commands and pages exist.
    /// </summary>
    private void Refresh()
    {
        Changed(nameof(CanUseHardware));
        ExitOfflineCommand?.Refresh();
        ConnectCommand?.Refresh(); DetectCommand?.Refresh(); ScanCommand?.Refresh();
        TransferCommand?.Refresh(); LedsCommand?.Refresh(); AdcCommand?.Refresh();
        SaveCommand?.Refresh(); ExportCommand?.Refresh(); ClearCommand?.Refresh(); CancelCommand?.Refresh();
        Hub?.ReadCommand.Refresh(); Pmic?.ReadCommand.Refresh(); Spd?.ReadCommand.Refresh();
        Pmic?.RefreshControlsCommand.Refresh(); Pmic?.ApplyAdcCommand.Refresh(); Pmic?.PmicOnCommand.Refresh();
        Rcd?.ReadCommand.Refresh(); Rcd?.WriteCommand.Refresh();
        HubMonitor?.RefreshCommands();
    }

    /// <summary>
    /// Runs one named action at a time and reports its cancellation or error itself instead of
    /// rethrowing it. Calls made while another action runs, or after shutdown has started, return
    /// at once without queueing.
    /// </summary>
    public async Task RunAsync(string name, Func<CancellationToken, Task> action)
    {
        if (IsBusy || shuttingDown) return;
        operation = new CancellationTokenSource();
        IsBusy = true;
        Running = name;
        Progress = 0;
        NoticeIsError = false;
        Notice = $"{name}…";
        var acquired = false;
        try
        {
            // The wait uses the operation token, so Cancel during the wait stops before the action
            // starts. In that case acquired stays false and the page data is left as it was.
            await workflowGate.WaitAsync(operation.Token);
            acquired = true;
            operation.Token.ThrowIfCancellationRequested();
            await action(operation.Token);
            // The generic completion text replaces only the "name…" notice. An action that set its
            // own notice keeps it, for example Detect's controller count.
            if (Notice == $"{name}…") Notice = $"{name} completed.";
        }
        catch (OperationCanceledException)
        {
            Notice = $"{name} cancelled. Commands already sent are not undone.";
            if (name == "I2C transfer") Result = "Transfer cancelled; inspect Activity before retrying.";
            // Pages are invalidated only if the action actually started, because commands it
            // already sent may have changed device state.
            if (acquired) { Hub.Invalidate(); Pmic.Invalidate(); Spd.Invalidate(); Rcd.Invalidate(); }
            Log("INFO", name, "Cancelled.");
        }
        catch (Exception e)
        {
            NoticeIsError = true;
            // A missing native library gets a setup hint instead of the raw loader message.
            Notice = e is DllNotFoundException ? "The MCP2221 native library or its runtime dependency is missing. Check the build output and setup documentation." : e.Message;
            Log("ERROR", name, Notice);
            if (name == "I2C transfer") Result = $"Transfer failed. {Notice}";
            Hub.Invalidate(); Pmic.Invalidate(); Spd.Invalidate(); Rcd.Invalidate();
            // A failed PMIC or HUB-limit restore marks the connection faulted and stops
            // monitoring. Hardware commands stay disabled until a connect or disconnect clears the
            // fault.
            if (e is PmicRestoreException or HubLimitRestoreException) { connectionFaulted = true; HubMonitor.Stop("Monitoring stopped: device state needs verification."); }
            // These controller codes cause the handle to be released. If the release itself
            // throws, the connection is marked faulted instead.
            if (e is ControllerException operationEx && operationEx.Code is (-408 or -105 or -103 or -3))
            {
                try
                {
                    await controller.DisconnectAsync();
                    UpdateDisconnected(stopMonitoring: true);
                }
                catch (Exception releaseEx)
                {
                    connectionFaulted = true;
                    Log("ERROR", "Release controller", $"{releaseEx.Message} Retry Disconnect or close the application.");
                }
            }
        }
        finally
        {
            // The gate is released only if it was taken, so cancelling during the wait does not
            // release a slot this call never held.
            if (acquired) workflowGate.Release();
            operation.Dispose();
            operation = null;
            IsBusy = false;
            Running = "Ready";
            // State is chosen in priority order: offline, then fault, then connected, then
            // disconnected.
            State = IsOffline ? "Offline capture" : connectionFaulted ? "Connection fault" : IsConnected ? "Connected" : "Disconnected";
        }
    }

    /// <summary>
    /// Trend history is reset only when a previous controller differs in index, serial or product.
    /// Reconnecting the same controller keeps its trends. Any fault is cleared and the model is
    /// marked connected.
    /// </summary>
    private void ApplyConnection(ControllerInfo info)
    {
        if (historyController is not null && (historyController.Index != info.Index || historyController.Serial != info.Serial || historyController.Product != info.Product))
        {
            HubMonitor.Trend.Reset($"HUB 0x{Hub.Address}");
            Pmic.Trend.Reset($"PMIC 0x{Pmic.Address}");
        }
        historyController = info;
        // A blank product or serial gets a placeholder label.
        Product = string.IsNullOrWhiteSpace(info.Product) ? "MCP2221 USB bridge" : info.Product;
        Serial = string.IsNullOrWhiteSpace(info.Serial) ? "Not provisioned" : info.Serial;
        DeviceIndex = info.Index.ToString(CultureInfo.InvariantCulture);
        connectionFaulted = false;
        IsConnected = true;
        State = "Connected";
    }

    /// <summary>
    /// Returns the view to the disconnected state and invalidates every page. Script handoff passes
    /// false so the HUB monitoring configuration survives and can resume later.
    /// </summary>
    private void UpdateDisconnected(bool stopMonitoring = true)
    {
        if (stopMonitoring) HubMonitor.ResetConfiguration("Disconnected. Monitoring off; connect and configure limits to start.");
        connectionFaulted = false;
        IsConnected = false;
        Product = "No controller connected";
        Serial = "—";
        Voltage = "Not sampled";
        Devices.Clear(); Changed(nameof(DeviceCount));
        Hub.Invalidate(); Pmic.Invalidate(); Spd.Invalidate(); Rcd.Invalidate();
    }

    /// <summary>Release controller handle, run a script tree, then try the same controller/serial.</summary>
    public async Task WithScriptConnectionAsync(Func<CancellationToken, Task> runScript, CancellationToken token)
    {
        // Throws before touching the controller if the token is already cancelled or a capture is
        // being viewed.
        token.ThrowIfCancellationRequested();
        if (IsOffline) throw new InvalidOperationException("Scripts cannot run while viewing an offline capture.");
        // The controller is recorded before disconnecting so the restore knows what to reconnect.
        // A null value means nothing is reconnected afterwards.
        var previous = controller.Connected;
        // Returns a callback that resumes monitoring, or null. The callback runs only after a
        // successful reconnect.
        var resumeMonitoring = HubMonitor.PauseForScript();
        var released = false;
        // Default text, left in place if the disconnect throws.
        ScriptConnectionStatus = "Controller handoff did not complete.";

        try
        {
            // A failed release marks the connection faulted and rethrows. Because released stays
            // false, no reconnect is attempted.
            try { await controller.DisconnectAsync(); }
            catch { connectionFaulted = true; Refresh(); throw; }
            released = true;
            UpdateDisconnected(stopMonitoring: false);
            State = "Script owns USB access";
            Log("INFO", "Batch script", previous is null ? "GUI is disconnected during script execution." : "USB released for script; automatic reconnect follows process-tree completion.");
            token.ThrowIfCancellationRequested();
            await runScript(token);
        }
        finally
        {
            // The restore runs whenever the handle was released, even when the script threw or was
            // cancelled.
            if (released)
                await RestoreAfterScriptAsync(previous, resumeMonitoring);
        }
    }

    /// <summary>
    /// Reconnects to the previous index under a five-second limit that also ends on shutdown, then
    /// checks the serial. On any failure it releases the handle again, or, if that release also
    /// fails, adopts whatever connection the controller reports and marks it faulted.
    /// </summary>
    private async Task RestoreAfterScriptAsync(ControllerInfo? previous, Func<CancellationToken, Task<bool>>? resumeMonitoring)
    {
        if (shuttingDown)
        {
            ScriptConnectionStatus = "Application closing; reconnect skipped.";
            return;
        }
        if (previous is null)
        {
            ScriptConnectionStatus = "Controller remains disconnected (it was disconnected before this run).";
            return;
        }

        Running = "Reconnecting controller…";
        State = "Reconnecting…";
        using var recovery = CancellationTokenSource.CreateLinkedTokenSource(shutdownCancellation.Token);
        recovery.CancelAfter(TimeSpan.FromSeconds(5));
        ControllerInfo restored;
        try
        {
            restored = await controller.ConnectAsync(previous.Index, recovery.Token);
            recovery.Token.ThrowIfCancellationRequested();
            // Serials are compared only if the previous controller had one. For example, serial A
            // before and serial B now at index 0 is refused.
            if (!string.IsNullOrWhiteSpace(previous.Serial)
                && !string.Equals(previous.Serial, restored.Serial, StringComparison.Ordinal))
                throw new IOException("The USB controller serial changed at the original index. Select the intended controller before connecting.");
            ApplyConnection(restored);
            Log("OK", "Script reconnect", $"Controller {restored.Index} reconnected after script completion.");
            ScriptConnectionStatus = "Controller reconnected automatically.";
        }
        catch (Exception ex)
        {
            try
            {
                await controller.DisconnectAsync();
                UpdateDisconnected(stopMonitoring: true);
            }
            catch (Exception cleanupEx)
            {
                // After the failed cleanup the controller may still report a connection, so the
                // view is synced to it before being marked faulted.
                var activeController = controller.Connected;
                if (activeController is not null)
                    ApplyConnection(activeController);
                connectionFaulted = true;
                Refresh();
                Log("ERROR", "Script reconnect cleanup", cleanupEx.Message);
            }
            if (shuttingDown)
            {
                ScriptConnectionStatus = "Application closing; reconnect cancelled.";
                return;
            }
            ScriptConnectionStatus = $"Automatic reconnect failed: {ex.Message} Use Connect to retry.";
            NoticeIsError = true;
            Notice = ScriptConnectionStatus;
            Log("ERROR", "Script reconnect", ScriptConnectionStatus);
            return;
        }

        if (resumeMonitoring is null || shuttingDown) return;
        try
        {
            // Resuming uses the same recovery token, so it shares whatever remains of the
            // five-second limit.
            var resumed = await resumeMonitoring(recovery.Token);
            ScriptConnectionStatus += resumed ? " HUB monitoring resumed." : " HUB monitoring remains stopped.";
        }
        catch (Exception ex)
        {
            if (shuttingDown) return;
            // These are the same link codes as in RunAsync, but here the connection is only marked
            // faulted, not released.
            if (ex is ControllerException e && e.Code is (-408 or -105 or -103 or -3))
            {
                connectionFaulted = true;
                Refresh();
            }
            ScriptConnectionStatus += $" HUB monitoring could not resume: {ex.Message}";
            NoticeIsError = true;
            Notice = ScriptConnectionStatus;
            Log("ERROR", "Resume HUB monitoring", ex.Message);
        }
    }

    /// <summary>
    /// Timestamps use the local clock with milliseconds. Once the list passes 1000 entries, the
    /// oldest are dropped from the end.
    /// </summary>
    public void Log(string level, string action, string detail)
    {
        Activity.Insert(0, new ActivityEntry(DateTime.Now.ToString("HH:mm:ss.fff"), level, action, detail));
        while (Activity.Count > 1000) Activity.RemoveAt(Activity.Count - 1);
    }

    /// <summary>
    /// Sets the flag first so nothing new starts, then cancels everything in flight. It waits in 30
    /// ms steps until RunAsync's finally clears busy, then takes the gate so no poll is using the
    /// controller while it is disposed.
    /// </summary>
    public async Task ShutdownAsync()
    {
        shuttingDown = true;
        HubMonitor.Stop("Application closing");
        shutdownCancellation.Cancel();
        operation?.Cancel();
        pollCancellation?.Cancel();
        while (IsBusy) await Task.Delay(30);
        await workflowGate.WaitAsync();
        try { await controller.DisposeAsync(); }
        finally { workflowGate.Release(); }
    }

    /// <summary>
    /// Runs once per timer tick. Trend ticks and freshness checks run even when hardware is
    /// unusable. The read itself needs a healthy connection and active monitoring.
    /// </summary>
    public async Task PollAsync()
    {
        if (IsOffline) return;
        var now = DateTimeOffset.Now;
        HubMonitor.Trend.Tick(now); Pmic.Trend.Tick(now);
        HubMonitor.CheckFreshness();
        if (shuttingDown || !CanUseHardware || !HubMonitor.IsMonitoring) return;
        // A zero timeout makes this a try: the tick is skipped whenever an operation holds the
        // gate.
        if (!await workflowGate.WaitAsync(0))
        {
            // Never queue catch-up reads behind a script/user transfer. The next elapsed
            // tick is sufficient and avoids stale alerts after the workflow completes.
            return;
        }
        using var cancellation = new CancellationTokenSource();
        try
        {
            // Published so ShutdownAsync can cancel this read. It is cleared in finally.
            pollCancellation = cancellation;
            await HubMonitor.PollAsync(cancellation.Token);
        }
        catch (OperationCanceledException) when (shuttingDown) { return; }
        catch (Exception ex)
        {
            NoticeIsError = true; Notice = ex.Message; Log("ERROR", "Poll HUB temperature", ex.Message);
            // The link codes mark the connection faulted without releasing it. Later polls then
            // return early because CanUseHardware is false.
            if (ex is ControllerException e && e.Code is (-408 or -105 or -103 or -3))
            {
                connectionFaulted = true;
                State = "Connection fault";
                Refresh();
            }
        }
        finally
        {
            pollCancellation = null;
            workflowGate.Release();
        }
    }

    // --- Captures / offline mode ---

    public bool IsOffline => offline;
    /// <summary>
    /// Gates the connect, detect, settings, export and clear commands. Idle alone is not enough
    /// while a capture is shown.
    /// </summary>
    public bool IsLiveIdle => IsIdle && !IsOffline;
    private string offlineSource = "";
    public string OfflineBanner => $"OFFLINE CAPTURE · {offlineSource} · saved values on every page; hardware and scripts are disabled";
    public UiCommand ExitOfflineCommand { get; private set; } = null!;

    /// <summary>Save the complete current workspace; every governed page gets its own typed entry.</summary>
    public WorkspaceSnapshot SaveWorkspace(DateTimeOffset at) =>
        new(1, at,
            new Dictionary<string, string>
            {
                ["Board"] = Board,
                ["DeviceIndex"] = DeviceIndex,
                ["Product"] = Product,
                ["Serial"] = Serial,
                ["RawAddress"] = RawAddress,
                ["WriteBytes"] = WriteBytes,
                ["ReadCount"] = ReadCount,
                ["Result"] = Result,
                ["RepeatedStart"] = RepeatedStart.ToString(),
                ["Voltage"] = Voltage,
                ["Led0"] = Led0.ToString(),
                ["Led1"] = Led1.ToString(),
                ["SaveAddresses"] = SaveAddresses.ToString(),
                ["PageIndex"] = PageIndex.ToString(CultureInfo.InvariantCulture),
            },
            new[] { Hub.SavePage(at), Pmic.SavePage(at), Spd.SavePage(at) },
            Rcd.SavePage(), HubMonitor.SavePage(at), Scripts.SavePage(),
            Devices.ToArray(), Activity.ToArray());

    /// <summary>Put a saved run into the same operator pages used for live reading.</summary>
    public void EnterOffline(WorkspaceSnapshot saved, string source)
    {
        // A capture can be loaded only without a live connection. Validation runs before any state
        // changes, so an invalid capture leaves the workspace untouched.
        if (IsConnected) throw new InvalidOperationException("Disconnect the controller before importing a capture into the pages.");
        WorkspaceArchive.Validate(saved);
        // Only the first entry saves the live workspace. Loading a second capture while offline
        // keeps the original live snapshot for ExitOffline.
        if (!IsOffline) previousWorkspace = SaveWorkspace(DateTimeOffset.Now);
        offline = true;
        offlineSource = $"{Path.GetFileName(source)} · {saved.At.LocalDateTime:yyyy-MM-dd HH:mm:ss}";
        Changed(nameof(IsOffline)); Changed(nameof(IsLiveIdle)); Changed(nameof(OfflineBanner));
        ApplyWorkspace(saved, true);
        // Overrides the page index that ApplyWorkspace restored from the capture.
        PageIndex = 0;
        State = "Offline capture";
        Notice = "Saved run loaded into the pages. Return to live workspace before connecting.";
        Refresh(); Scripts.RefreshForWorkspace(); ExitOfflineCommand.Refresh();
    }

    public void ReportWorkspaceError(string message)
    {
        // Shows the message as an error notice and logs it.
        Notice = message;
        NoticeIsError = true;
        Log("ERROR", "Workspace import", message);
    }

    /// <summary>
    /// Does nothing when already live. Re-applies the saved live workspace as non-offline data and
    /// stays disconnected until the user connects.
    /// </summary>
    public void ExitOffline()
    {
        if (!IsOffline) return;
        offline = false;
        Changed(nameof(IsOffline)); Changed(nameof(IsLiveIdle));
        if (previousWorkspace is not null) ApplyWorkspace(previousWorkspace, false);
        previousWorkspace = null;
        State = "Disconnected";
        Notice = "Live workspace restored. Connect explicitly when ready.";
        Refresh(); Scripts.RefreshForWorkspace(); ExitOfflineCommand.Refresh();
    }

    /// <summary>
    /// Copies a snapshot into every page through the public setters, so change notification and
    /// Board's side effects run. Missing keys fall back to defaults, and booleans are true only for
    /// the exact text "True" that bool.ToString() writes.
    /// </summary>
    private void ApplyWorkspace(WorkspaceSnapshot saved, bool viewingOffline)
    {
        Board = Value("Board", "CTC2");
        DeviceIndex = Value("DeviceIndex", "0");
        Product = Value("Product");
        Serial = Value("Serial");
        RawAddress = Value("RawAddress", "50");
        WriteBytes = Value("WriteBytes");
        ReadCount = Value("ReadCount", "1");
        Result = Value("Result");
        RepeatedStart = Value("RepeatedStart", "True") == "True";
        Voltage = Value("Voltage");
        Led0 = Value("Led0") == "True";
        Led1 = Value("Led1") == "True";
        SaveAddresses = Value("SaveAddresses") == "True";
        foreach (var device in saved.Devices)
            (device.Kind == "HUB" ? Hub : device.Kind == "PMIC" ? Pmic : Spd).LoadPage(device, saved.At, viewingOffline);
        Rcd.LoadPage(saved.Rcd);
        HubMonitor.LoadPage(saved.Monitor, saved.At, viewingOffline);
        Scripts.LoadPage(saved.Scripts, viewingOffline);
        Devices.Clear();
        foreach (var device in saved.Discovered) Devices.Add(device);
        Changed(nameof(DeviceCount));
        Activity.Clear();
        foreach (var entry in saved.Activity) Activity.Add(entry);
        // An unparsable index keeps the current page. A parsed one is clamped; for example, 20
        // becomes the last index.
        if (int.TryParse(Value("PageIndex"), out var page)) PageIndex = Math.Clamp(page, 0, Navigation.Count - 1);
        string Value(string key, string fallback = "") => saved.Main.GetValueOrDefault(key, fallback);
    }

    /// <summary>
    /// After a scan, resets monitoring and trends and clears all readings, then reads each page
    /// whose category was found. Read errors are counted and shown on that page while the loop
    /// continues. Cancellation is rethrown so RunAsync handles it, and so are PMIC restore errors
    /// from the device pages.
    /// </summary>
    private async Task PopulateScannedPagesAsync(DeviceReader reader, IReadOnlyList<DiscoveredDevice> devices, CancellationToken token)
    {
        var failed = 0;
        HubMonitor.ResetConfiguration("New scan. Monitoring off; enter and apply limits to enable alerts.");
        HubMonitor.Trend.Reset($"HUB 0x{Hub.Address}");
        Pmic.Trend.Reset($"PMIC 0x{Pmic.Address}");
        foreach (var page in new[] { Hub, Pmic, Spd })
            page.ClearReadings("Not detected in the latest scan.");
        Rcd.ClearReadings("No RCD detected in the latest scan.");
        // On any board other than CTC3, the voltage is reported as unavailable instead of being
        // read.
        Voltage = Board == "CTC3" ? "Not sampled" : "Unavailable on CTC2; board ADC wiring is not validated.";

        // HUB and SPD share the "HUB / SPD" category, so one detection reads both pages.
        var targets = new[] { ("HUB / SPD", Hub), ("PMIC", Pmic), ("HUB / SPD", Spd) };
        foreach (var (category, page) in targets)
        {
            // An undetected page gets a fresh trend for its current address and is skipped.
            if (!devices.Any(d => d.Category == category)) { page.Trend.Reset($"{page.Kind} 0x{page.Address}"); continue; }
            try { token.ThrowIfCancellationRequested(); await page.ReadForCaptureAsync(reader, token); Log("OK", $"Scan/read {page.Kind}", page.Captured); }
            catch (OperationCanceledException) { throw; }
            catch (PmicRestoreException) { throw; }
            catch (Exception e) { failed++; page.ClearReadings($"Read failed: {e.Message}"); Log("ERROR", $"Scan/read {page.Kind}", e.Message); }
        }
        // With no HUB found, the monitoring configuration is reset a second time with a message
        // giving that reason.
        if (!devices.Any(d => d.Category == "HUB / SPD"))
        {
            HubMonitor.ResetConfiguration("No HUB detected in the latest scan.");
            HubMonitor.Trend.Reset($"HUB 0x{Hub.Address}");
        }
        if (devices.Any(d => d.Category == "RCD"))
        {
            try { token.ThrowIfCancellationRequested(); await Rcd.ReadForCaptureAsync(token); Log("OK", "Scan/read RCD", Rcd.Captured); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { failed++; Rcd.ClearReadings($"Read failed: {e.Message}"); Log("ERROR", "Scan/read RCD", e.Message); }
        }
        if (Board == "CTC3")
        {
            try { token.ThrowIfCancellationRequested(); Voltage = $"{await controller.ReadBulkVoltageAsync(BoardProfile.Ctc3, token):F2} V"; }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { failed++; Voltage = $"Read failed: {e.Message}"; Log("ERROR", "Scan/read board ADC", e.Message); }
        }
        Result = $"Scan completed: {devices.Count} responding address(es). Detected device pages were read.";
        Notice = $"Scan and page reads complete · {devices.Count} responding address(es) · {failed} read failure(s).";
        // The notice is marked as an error if any page, RCD or ADC read failed, for example 1
        // failure out of 3 reads.
        NoticeIsError = failed > 0;
    }
}
