/*
 * Keeps a folder-based library of batch scripts and an editor over one script, and runs one script
 * or a queue of them through the owner's script connection. Commands call Load, Save and Reload
 * against the ScriptLibrary. The loading flag stops Dirty from being set while fields are filled
 * in by code. During a run, process output goes into a locked buffer through AppendOutput, and a
 * 100 ms dispatcher timer moves it into Output. Command gates depend on CanEdit and IsRunning and
 * are re-checked by RefreshCommands; SavePage and LoadPage snapshot and restore the editor,
 * library list and queue.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Calroria.Ctc.Core;
using Microsoft.Win32;

namespace Calroria.Ctc.Desktop;

/// <summary>Library and editor for your existing Windows batch-file automation.</summary>
public sealed class ScriptsViewModel : ObservableModel
{
    /// <summary>
    /// Assigned last in the constructor, so it is still null while the constructor's Reload sets
    /// SelectedLibraryScript; this is why the calls on Queue use ?. operators.
    /// </summary>
    public ScriptQueueViewModel Queue { get; }
    private readonly MainViewModel owner;
    private readonly ScriptLibrary library;
    private readonly ScriptProcess runner = new();
    /// <summary>
    /// Holds output chunks between timer ticks. Every read and write goes through outputLock,
    /// because AppendOutput is handed to the runner as its output callback.
    /// </summary>
    private readonly StringBuilder pendingOutput = new();
    private readonly object outputLock = new();
    private readonly DispatcherTimer outputTimer;
    /// <summary>
    /// The library entry being edited. Null means an unsaved new script, which Save handles by
    /// creating a library entry.
    /// </summary>
    private ScriptEntry? current;
    private string name = "New script.bat";
    /// <summary>
    /// Taken from a loaded entry and passed on to Create and Export. New and LoadPage reset it.
    /// </summary>
    private int codePage = 65001;

    public ObservableCollection<ScriptEntry> Items { get; } = new();

    private ScriptEntry? selectedLibraryScript;

    public ScriptEntry? SelectedLibraryScript
    {
        get => selectedLibraryScript;
        set
        {
            // Refreshes only on a real change of selection. Queue is null during the constructor's
            // Reload, hence the ?. operator.
            if (Set(ref selectedLibraryScript, value))
            {
                OpenSelectedCommand?.Refresh();
                Queue?.Refresh();
            }
        }
    }

    private bool editorExpanded;

    public bool EditorExpanded
    {
        get => editorExpanded;
        set => Set(ref editorExpanded, value);
    }

    public UiCommand OpenSelectedCommand { get; }

    public string LibraryPath => library.DirectoryPath;

    public string Name
    {
        get => name;
        set
        {
            // Load, New and LoadPage set loading while they assign fields, so filling the editor
            // from code does not mark the document as changed.
            if (Set(ref name, value) && !loading)
                Dirty = true;
        }
    }

    private string text = "@echo off\r\necho Ready for your test commands.\r\n";

    public string Text
    {
        get => text;
        set
        {
            if (Set(ref text, value) && !loading)
                Dirty = true;
            // RunCommand is enabled only for non-blank text, so it is refreshed on every
            // assignment, even when the text is unchanged.
            RunCommand?.Refresh();
        }
    }

    private string workingFolder;

    public string WorkingFolder
    {
        get => workingFolder;
        set
        {
            if (Set(ref workingFolder, value) && !loading)
                Dirty = true;
        }
    }

    private string helperFolder = "";

    public string HelperFolder
    {
        get => helperFolder;
        set
        {
            if (Set(ref helperFolder, value) && !loading)
                Dirty = true;
        }
    }

    private string output = "";

    public string Output
    {
        get => output;
        private set => Set(ref output, value);
    }

    private string status = "Create a script or import an existing .bat / .cmd file.";

    public string Status
    {
        get => status;
        private set => Set(ref status, value);
    }

    private string input = "";

    public string Input
    {
        get => input;
        set => Set(ref input, value);
    }

    private bool dirty;

    public bool Dirty
    {
        get => dirty;
        private set
        {
            // DocumentState is computed from Dirty, so binding clients are told it changed too.
            if (Set(ref dirty, value))
                Changed(nameof(DocumentState));
        }
    }

    /// <summary>
    /// For example, Dirty false with current null gives "New script", and Dirty true always wins
    /// regardless of current.
    /// </summary>
    public string DocumentState => Dirty ? "Unsaved changes" :
        current is null ? "New script" : "Saved in your library";

    public string FilePath => current?.FilePath ?? "Not saved yet";
    private bool running;
    public bool IsRunning
    {
        get => running;
        private set
        {
            // The result of Set is ignored, so the commands are refreshed on every assignment, not
            // only on changes.
            Set(ref running, value);
            RefreshCommands();
        }
    }
    private bool loading;

    public bool CanEdit => owner.IsLiveIdle && !IsRunning;

    /// <summary>
    /// Handlers attached in the constructor raise a change for this text whenever any property of
    /// Pmic, Hub or Rcd changes.
    /// </summary>
    public string AddressSummary =>
        $"Child environment: gpio_devid=23   pmic_devid={owner.Pmic.Address}   hub_devid={owner.Hub.Address}   rcd_devid={owner.Rcd.Address} (hex)";

    public UiCommand NewCommand { get; }

    public UiCommand ImportCommand { get; }

    public UiCommand SaveCommand { get; }

    public UiCommand ExportCommand { get; }

    public UiCommand WorkingFolderCommand { get; }

    public UiCommand HelperFolderCommand { get; }

    public UiCommand ExportOutputCommand { get; }

    public AsyncUiCommand RunCommand { get; }

    public AsyncUiCommand SendCommand { get; }

    public UiCommand StopCommand => owner.CancelCommand;

    public ScriptsViewModel(MainViewModel owner)
    {
        this.owner = owner;
        library = new ScriptLibrary(Path.Combine(SettingsStore.DirectoryPath, "Scripts"));
        workingFolder = library.DirectoryPath;
        helperFolder = FindHelperFolder();
        // Started only while a run is active and stopped in the run's finally block.
        outputTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        outputTimer.Tick += (_, _) => FlushOutput();
        // Asks about unsaved changes first. After resetting the fields under loading it clears
        // Dirty itself and raises FilePath and DocumentState, because current is changed directly
        // and not through a property.
        NewCommand = new UiCommand(() => Try(() =>
        {
            if (!ConfirmDiscard()) return;
            loading = true;
            current = null;
            Name = "New script.bat";
            Text = "@echo off\r\necho Ready for your test commands.\r\n";
            WorkingFolder = LibraryPath;
            HelperFolder = FindHelperFolder();
            codePage = 65001;
            loading = false; Dirty = false;
            Changed(nameof(FilePath)); Changed(nameof(DocumentState));
            EditorExpanded = true;
            Status = "New script. Save to add it to your library.";
        }), () => CanEdit);
        ImportCommand = new UiCommand(() => Try(() =>
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Batch scripts (*.bat;*.cmd)|*.bat;*.cmd",
                Title = "Import copies into your script library", Multiselect = true
            };
            if (dialog.ShowDialog() != true) return;
            ImportFiles(dialog.FileNames);
        }), () => CanEdit);
        // The pattern match guards against the selection becoming null between the CanExecute
        // check and the execution.
        OpenSelectedCommand = new UiCommand(
            () => { if (SelectedLibraryScript is { } selection) Open(selection); },
            () => CanEdit && SelectedLibraryScript != null);
        SaveCommand = new UiCommand(() => Try(Save), () => CanEdit);
        ExportCommand = new UiCommand(() => Try(() =>
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Batch scripts (*.bat;*.cmd)|*.bat;*.cmd", FileName = Name,
                DefaultExt = ".bat", Title = "Export current editor contents"
            };
            if (dialog.ShowDialog() != true) return;
            // Writes the editor's current text and code page to the chosen path; current and Dirty
            // are left untouched.
            ScriptLibrary.Export(dialog.FileName, Text, codePage);
            Status = "Exported script contents. Your library copy and working folder are unchanged.";
        }), () => CanEdit);
        WorkingFolderCommand = new UiCommand(() => Try(() => BrowseFolder(false)), () => CanEdit);
        HelperFolderCommand = new UiCommand(() => Try(() => BrowseFolder(true)), () => CanEdit);
        ExportOutputCommand = new UiCommand(() => Try(() =>
        {
            var dialog = new SaveFileDialog { Filter = "Text log (*.txt)|*.txt", FileName = "CTC-script-output.txt" };
            if (dialog.ShowDialog() == true)
                File.WriteAllText(dialog.FileName, Output);
        }), () => !IsRunning && Output.Length > 0);
        RunCommand = new AsyncUiCommand(RunAsync, () => CanEdit && !string.IsNullOrWhiteSpace(Text));
        SendCommand = new AsyncUiCommand(async () =>
        {
            // Input is cleared only when the send succeeds, so text that failed to send stays in
            // the box.
            try { await runner.SendAsync(Input); Input = ""; }
            catch (Exception ex) { Status = "Input could not be sent: " + ex.Message; }
        }, () => IsRunning);
        owner.PropertyChanged += (_, args) =>
        {
            // CanEdit reads owner state, so the command gates are re-checked when the owner
            // reports a change to IsIdle or IsOffline.
            if (args.PropertyName is "IsIdle" or "IsOffline") RefreshCommands();
        };
        owner.Pmic.PropertyChanged += (_, _) => Changed(nameof(AddressSummary));
        owner.Hub.PropertyChanged += (_, _) => Changed(nameof(AddressSummary));
        owner.Rcd.PropertyChanged += (_, _) => Changed(nameof(AddressSummary));
        // A failure while listing the library becomes a status message instead of an exception
        // from the constructor.
        Try(Reload);
        Queue = new ScriptQueueViewModel(this, null);
    }

    public void Open(ScriptEntry entry)
    {
        Try(() =>
        {
            // The CanEdit check comes first, so the unsaved-changes prompt is not shown while
            // editing is blocked.
            if (!CanEdit || !ConfirmDiscard()) return;
            Load(entry);
        });
    }

    /// <summary>
    /// If an import throws, the finally block still reloads the list and selects the first file
    /// that did import, and the exception then reaches the caller with the status line skipped. For
    /// example, if the second of three paths fails, one entry is added and the first import is
    /// selected.
    /// </summary>
    public void ImportFiles(IEnumerable<string> paths)
    {
        if (!CanEdit) return;
        var imported = new List<ScriptEntry>();
        try
        {
            foreach (var source in paths)
                imported.Add(library.Import(source));
        }
        finally
        {
            Reload();
            if (imported.Count > 0)
                SelectedLibraryScript = Items.FirstOrDefault(e => e.FilePath == imported[0].FilePath);
        }
        Status = $"Imported {imported.Count} script(s). Select a script and Add to queue, or Edit script to review its contents and folders.";
    }

    private void Load(ScriptEntry entry)
    {
        // The file is read before any state changes, so a read failure leaves the editor as it
        // was.
        string loaded = ScriptLibrary.ReadText(entry);
        loading = true;
        current = entry;
        codePage = entry.CodePage;
        Name = entry.Name;
        Text = loaded;
        WorkingFolder = entry.WorkingDirectory;
        // An entry with an empty helper folder falls back to the detected helper folder.
        HelperFolder = entry.HelperDirectory.Length == 0 ? FindHelperFolder() : entry.HelperDirectory;
        loading = false; Dirty = false;
        Changed(nameof(FilePath)); Changed(nameof(DocumentState));
        EditorExpanded = true;
        Status = "Loaded " + entry.Name;
    }

    private void Save()
    {
        // Validation runs before anything is written, so an invalid name throws with the library
        // and editor unchanged.
        ScriptLibrary.ValidateName(Name);
        Directory.CreateDirectory(LibraryPath);
        // The name is compared ignoring case. Changing "a.bat" to "A.BAT" updates the same entry,
        // but "b.bat" goes through library.Create and current becomes the new entry.
        if (current is null || !Name.Equals(current.Name, StringComparison.OrdinalIgnoreCase))
        {
            current = library.Create(Name, Text, WorkingFolder, HelperFolder, codePage);
        }
        else
        {
            // The record copy takes the edited folders but keeps the entry's path, name and code
            // page.
            var editedMetadata = current with { WorkingDirectory = WorkingFolder, HelperDirectory = HelperFolder };
            ScriptLibrary.Save(editedMetadata, Text);
            current = editedMetadata;
        }
        Dirty = false;
        Reload();
        Changed(nameof(FilePath)); Changed(nameof(DocumentState));
        Status = "Saved " + Name;
    }

    /// <summary>
    /// Restores the previous selection by file path if that file still exists. Otherwise it selects
    /// the first entry, or null when the library is empty.
    /// </summary>
    private void Reload()
    {
        string? selectedPath = SelectedLibraryScript?.FilePath;
        var entries = library.List();
        Items.Clear();
        foreach (var entry in entries)
            Items.Add(entry);
        SelectedLibraryScript = Items.FirstOrDefault(e => e.FilePath == selectedPath) ?? Items.FirstOrDefault();
    }

    public bool ConfirmDiscard()
    {
        if (!Dirty) return true;
        var result = MessageBox.Show(
            "Save changes to this script before continuing?", "Unsaved script",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (result == MessageBoxResult.Cancel) return false;
        if (result == MessageBoxResult.No) return true;
        // If saving fails, the message goes into Status and false is returned, so the caller does
        // not discard the edits.
        try { Save(); return true; }
        catch (Exception ex) { Status = ex.Message; return false; }
    }

    public ScriptEntry SaveForQueue()
    {
        // Save either sets current or throws, so the returned value is not null.
        Save();
        return current!;
    }

    private async Task RunAsync()
    {
        // The script is saved first so the run uses the file on disk; if saving fails, nothing
        // runs.
        try { Save(); } catch (Exception ex) { Status = ex.Message; return; }
        await RunEntriesAsync(new[] { current! }, "Run batch script", (_, _) => { });
    }

    public async Task RunEntriesAsync(IReadOnlyList<ScriptEntry> entries, string operationName,
        Action<int, string> progress)
    {
        if (owner.IsOffline) { Status = "Return to the live workspace before running scripts."; return; }
        // Every entry is validated before any of them starts, so one bad entry stops the whole
        // queue before any command is sent.
        try { foreach (var entry in entries) ScriptProcess.Validate(entry); }
        catch (Exception ex) { Status = "Queue preflight failed: " + ex.Message; return; }
        // Wraps the caller's progress callback. Index 0 of 3 entries gives a status of "Step 1/3:
        // name - state", which is also written into the output as a separator line.
        void Progress(int index, string state)
        {
            progress(index, state);
            Status = $"Step {index + 1}/{entries.Count}: {entries[index].Name} - {state}";
            AppendOutput("\r\n--- " + Status + " ---\r\n");
        }
        await owner.RunAsync(operationName, async token =>
        {
            // These values are passed to every script process in the run. Addresses are parsed by
            // HexInput.Address and formatted as uppercase hex.
            var variables = new Dictionary<string, string>
            {
                ["gpio_devid"] = "23",
                ["pmic_devid"] = HexInput.Address(owner.Pmic.Address).ToString("X"),
                ["hub_devid"] = HexInput.Address(owner.Hub.Address).ToString("X"),
                ["rcd_devid"] = HexInput.Address(owner.Rcd.Address).ToString("X")
            };
            IsRunning = true;
            // Both the visible output and the pending buffer are cleared before the timer starts,
            // so text from an earlier run does not appear.
            Output = "";
            lock (outputLock) pendingOutput.Clear();
            outputTimer.Start();
            try
            {
                await owner.WithScriptConnectionAsync(scriptToken => BatchSequence.RunAsync(entries,
                    async (entry, ct) =>
                    {
                        // Each entry's exit code is logged as OK only when it is zero, and it is
                        // returned to BatchSequence.
                        var exitCode = await runner.RunAsync(entry, variables, AppendOutput, ct);
                        owner.Log(exitCode == 0 ? "OK" : "ERROR", "Batch script",
                            $"{entry.Name} - exit code {exitCode}");
                        return exitCode;
                    }, Progress, scriptToken), token);
                Status = $"Completed {entries.Count} script(s).";
            }
            catch (OperationCanceledException)
            {
                Status = "Stopped. Remaining queue steps were not run. Commands already sent are not undone.";
                // Rethrown so that owner.RunAsync also sees the cancellation or failure.
                throw;
            }
            catch (Exception ex) { Status = ex.Message; throw; }
            finally
            {
                // Runs for every outcome. The timer is stopped before a final flush, so output
                // that arrived after the last tick is kept, and IsRunning is cleared last to
                // re-enable the commands.
                Status += " " + owner.ScriptConnectionStatus;
                outputTimer.Stop();
                FlushOutput();
                IsRunning = false;
            }
        });
    }

    /// <summary>
    /// Keeps at most 200,000 buffered characters by dropping the oldest. For example, 199,000
    /// buffered plus a 5,000-character chunk gives 204,000, so the first 4,000 are removed.
    /// </summary>
    private void AppendOutput(string chunk)
    {
        lock (outputLock)
        {
            pendingOutput.Append(chunk);
            if (pendingOutput.Length > 200_000)
                pendingOutput.Remove(0, pendingOutput.Length - 200_000);
        }
    }

    /// <summary>
    /// Empties the buffer under the lock and updates Output outside it. If the existing 150,000
    /// characters plus an 80,000-character chunk come to 230,000, only the last 200,000 are kept,
    /// after a trimmed-output marker.
    /// </summary>
    private void FlushOutput()
    {
        string chunk;
        lock (outputLock)
        {
            chunk = pendingOutput.ToString();
            pendingOutput.Clear();
        }
        if (chunk.Length == 0) return;
        var next = Output + chunk;
        Output = next.Length > 200_000 ? "[Earlier output trimmed]\r\n" + next[^200_000..] : next;
    }

    private void BrowseFolder(bool helper)
    {
        var dialog = new OpenFolderDialog
        {
            Title = helper ? "Select folder containing DDR5Cntrl.exe and its DLLs" : "Select script working folder"
        };
        if (dialog.ShowDialog() != true) return;
        if (helper) HelperFolder = dialog.FolderName;
        else WorkingFolder = dialog.FolderName;
    }

    /// <summary>
    /// Turns any exception from a command into a status message and an error log entry, so it never
    /// reaches the UI command.
    /// </summary>
    private void Try(Action action)
    {
        try { action(); }
        catch (Exception ex) { Status = ex.Message; owner.Log("ERROR", "Script workspace", ex.Message); }
    }

    /// <summary>Re-evaluates run gates after an Edit/Live transition.</summary>
    public void RefreshForWorkspace() => RefreshCommands();

    /// <summary>
    /// Refreshes every command's CanExecute and raises CanEdit, because they depend on IsRunning
    /// and on the owner's state.
    /// </summary>
    private void RefreshCommands()
    {
        Queue?.Refresh();
        Changed(nameof(CanEdit));
        OpenSelectedCommand.Refresh();
        NewCommand.Refresh(); ImportCommand.Refresh(); SaveCommand.Refresh();
        ExportCommand.Refresh(); WorkingFolderCommand.Refresh();
        HelperFolderCommand.Refresh(); RunCommand.Refresh(); SendCommand.Refresh();
        ExportOutputCommand.Refresh();
    }

    /// <summary>
    /// First checks the "native" folder under the application directory. Then it walks up from the
    /// application directory looking for a folder with C#GUI/Calroria.Ctc.sln and checks that
    /// folder's .runtime/ctc3-native. It returns an empty string when neither holds the helper
    /// executable.
    /// </summary>
    private static string FindHelperFolder()
    {
        string publish = Path.Combine(AppContext.BaseDirectory, "native");
        if (File.Exists(Path.Combine(publish, "DDR5Cntrl.exe"))) return publish;
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "C#GUI", "Calroria.Ctc.sln")))
            {
                string runtime = Path.Combine(directory.FullName, ".runtime", "ctc3-native");
                if (File.Exists(Path.Combine(runtime, "DDR5Cntrl.exe"))) return runtime;
            }
        }
        return "";
    }

    /// <summary>
    /// Captures the editor fields, current entry, code page, dirty flag, queue items with their
    /// statuses, and the library list.
    /// </summary>
    public ScriptPage SavePage() => new ScriptPage(
        Name, Text, WorkingFolder, HelperFolder, Output, Status, Input, current, codePage, Dirty,
        Queue.Items.Select(p => new QueuePage(p.Script, p.Status)).ToArray(),
        Items.ToArray());

    public void LoadPage(ScriptPage data, bool offline)
    {
        loading = true;
        current = data.Current;
        Name = data.Name;
        Text = data.Text;
        WorkingFolder = data.WorkingFolder;
        HelperFolder = data.HelperFolder;
        Output = data.Output;
        Status = data.Status;
        Input = data.Input;
        codePage = data.CodePage;
        loading = false;
        // Restoring for offline use always clears Dirty; otherwise the saved flag is kept.
        Dirty = !offline && data.Dirty;
        Items.Clear();
        foreach (var entry in data.Library) Items.Add(entry);
        SelectedLibraryScript = Items.FirstOrDefault();
        Queue.Items.Clear();
        foreach (var page in data.Queue)
            Queue.Items.Add(new QueuedScript(page.Script) { Position = Queue.Items.Count + 1, Status = page.Status });
        Queue.Selected = Queue.Items.FirstOrDefault();
        Queue.NotifyLoaded();
        Changed(nameof(FilePath));
        Changed(nameof(DocumentState));
        RefreshCommands();
    }
}
