/*
 * Wraps delegates as WPF ICommand objects, one synchronous and one returning a Task. With no
 * predicate, CanExecute is true. Refresh raises CanExecuteChanged so bound controls query the
 * predicate again.
 */
using System.Windows.Input;

namespace Calroria.Ctc.Desktop;

public sealed class UiCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => execute();
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class AsyncUiCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    /// <summary>
    /// ICommand.Execute must return void, so the task is awaited here instead of being handed back
    /// to the caller.
    /// </summary>
    public async void Execute(object? parameter) => await execute();
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
