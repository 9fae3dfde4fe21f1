/*
 * Base for view models that report property changes through INotifyPropertyChanged. Set raises a
 * change only when the value actually differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SOLLERIA.App.UI;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    protected void RaiseAll()
    {
        // An empty property name tells WPF bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Uses the default equality for T, so equal values return false and raise nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        Raise(name);
        return true;
    }
}
