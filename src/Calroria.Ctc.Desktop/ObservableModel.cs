/*
 * Supplies change notification for view models: Set stores a value and raises PropertyChanged
 * under the caller's property name only when EqualityComparer reports a difference, and returns
 * whether it did. Two immutable records of four strings each follow.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calroria.Ctc.Desktop;

/// <summary>Base of every view model: raises PropertyChanged for the views.</summary>
public abstract class ObservableModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name);
        return true;
    }

    protected void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed record NavigationEntry(string Key, string Glyph, string Title, string Description);

public sealed record ActivityEntry(string Time, string Level, string Operation, string Detail);
