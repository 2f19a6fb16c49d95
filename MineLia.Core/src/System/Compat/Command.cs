/*
 * Adapts delegates to ICommand, untyped or typed on the parameter. Neither type tracks state, so
 * CanExecuteChanged fires only when the owner calls ChangeCanExecute after its condition changes.
 */
using System.Windows.Input;

namespace MineLia.System.Compat;

public class Command : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public Command(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// No predicate means always executable, and the parameter is ignored.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public class Command<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool>? _canExecute;

    public Command(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Cast(parameter)) ?? true;

    public void Execute(object? parameter) => _execute(Cast(parameter));

    public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A parameter that is not a T, null included, becomes default, so a Command&lt;int&gt; given
    /// null or "5" gets 0.
    /// </summary>
    static T Cast(object? parameter) => parameter is T t ? t : default!;
}
