/*
 * Wraps a delegate and an optional predicate as a WPF command. It re-evaluates through
 * CommandManager's global requery.
 */
using System.Windows.Input;

namespace SOLLERIA.App.UI;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _run;
    private readonly Func<object?, bool>? _can;

    public RelayCommand(Action<object?> run, Func<object?, bool>? can = null)
    {
        _run = run;
        _can = can;
    }

    public event EventHandler? CanExecuteChanged
    {
        // Listeners are forwarded to RequerySuggested, so CanExecute is re-checked whenever WPF
        // requeries or InvalidateRequerySuggested is called.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate, the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => _can?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _run(parameter);
}
