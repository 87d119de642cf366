/*
 * Holds an ordered queue of library scripts and runs it through ScriptsViewModel.RunEntriesAsync,
 * whose per-step progress updates each QueuedScript's Status by index. Every command is enabled
 * only while the scripts page allows editing, and Refresh re-evaluates all four after the queue
 * changes. Positions are 1-based and renumbered after each removal.
 */
using System.Collections.ObjectModel;

namespace Calroria.Ctc.Desktop;

/// <summary>One step of the script queue.</summary>
public sealed class QueuedScript(ScriptEntry script) : ObservableModel
{
    private int position;
    private string status = "Queued";

    public ScriptEntry Script { get; } = script;
    public string Name => Script.Name;
    public int Position { get => position; set => Set(ref position, value); }
    public string Status { get => status; set => Set(ref status, value); }
}

/// <summary>Library scripts run in order as one procedure.</summary>
public sealed class ScriptQueueViewModel : ObservableModel
{
    private QueuedScript? selected;
    private string message = "Select a library script and Add to queue, or add the editor's script.";

    public ScriptQueueViewModel(ScriptsViewModel scripts, IEnumerable<ScriptEntry>? initial)
    {
        // Initial entries are added before any command exists, which is why Refresh uses
        // null-conditional calls.
        foreach (var entry in initial ?? []) Add(entry);
        AddSelectedCommand = new UiCommand(() => { if (scripts.SelectedLibraryScript is { } entry) Add(entry); },
            () => scripts.CanEdit && scripts.SelectedLibraryScript is not null);
        AddEditorCommand = new UiCommand(() =>
        {
            // A failure to save the editor's script becomes the message instead of propagating.
            try { Add(scripts.SaveForQueue()); }
            catch (Exception ex) { Message = "The editor's script could not be added: " + ex.Message; }
        }, () => scripts.CanEdit);
        RemoveCommand = new UiCommand(() =>
        {
            if (Selected is not { } step) return;
            var index = Items.IndexOf(step);
            Items.Remove(step);
            for (var i = 0; i < Items.Count; i++) Items[i].Position = i + 1;
            // The selection moves to the item now at the removed index, or to the last one;
            // removing the third of three selects the new second.
            Selected = Items.Count == 0 ? null : Items[Math.Min(index, Items.Count - 1)];
            Refresh();
        }, () => scripts.CanEdit && Selected is not null);
        RunCommand = new AsyncUiCommand(async () =>
        {
            // Statuses are reset first so a rerun does not show the previous run's results.
            foreach (var step in Items) step.Status = "Queued";
            Message = $"Running {Items.Count} step(s).";
            // The scripts are copied in queue order, so each progress index matches a position in
            // Items.
            await scripts.RunEntriesAsync([.. Items.Select(step => step.Script)], "Run script queue", (index, state) => Items[index].Status = state);
            Message = "Queue run ended; each step shows its result.";
        }, () => scripts.CanEdit && Items.Count > 0);
    }

    public ObservableCollection<QueuedScript> Items { get; } = [];
    public QueuedScript? Selected { get => selected; set { if (Set(ref selected, value)) RemoveCommand.Refresh(); } }
    public string Message { get => message; private set => Set(ref message, value); }
    public UiCommand AddSelectedCommand { get; }
    public UiCommand AddEditorCommand { get; }
    public UiCommand RemoveCommand { get; }
    public AsyncUiCommand RunCommand { get; }

    private void Add(ScriptEntry entry)
    {
        Items.Add(new QueuedScript(entry) { Position = Items.Count + 1 });
        Message = $"Added {entry.Name} as step {Items.Count}.";
        Refresh();
    }

    public void Refresh()
    {
        AddSelectedCommand?.Refresh(); AddEditorCommand?.Refresh(); RemoveCommand?.Refresh(); RunCommand?.Refresh();
    }

    public void NotifyLoaded()
    {
        Message = $"{Items.Count} queued step(s) restored from the saved run.";
        Refresh();
    }
}
