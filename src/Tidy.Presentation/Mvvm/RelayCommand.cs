/*
 * Two synchronous ICommand implementations: one runs a plain action, and the other hands a typed
 * parameter to its action. Neither raises CanExecuteChanged on its own. The owning view model
 * calls NotifyCanExecuteChanged whenever the state behind canExecute changes.
 */
using System.Windows.Input;

namespace Tidy.Presentation.Mvvm;

/// <summary>
/// A command for buttons that run one small synchronous action. It does not notice by
/// itself when its answer changes: call <see cref="NotifyCanExecuteChanged"/> yourself.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    /// <param name="execute">The action. It may throw; there is no recovery setup.</param>
    /// <param name="canExecute">Whether the command is currently allowed; always allowed if null.</param>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <inheritdoc />
    public void Execute(object? parameter)
    {
        // Execute can be called without a prior CanExecute, so the check is repeated here. A
        // disallowed call does nothing.
        if (CanExecute(parameter))
        {
            _execute();
        }
    }

    /// <summary>Call whenever the canExecute delegate's answer may have changed.</summary>
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// A command whose parameter the caller fills in per button ("which folder to quarantine", say).
/// A parameter that is not a <typeparamref name="T"/> disables it.
/// </summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool>? _canExecute;

    /// <param name="execute">The action, given the parameter the command was made with.</param>
    /// <param name="canExecute">Whether the command may run with that parameter; always allowed if null.</param>
    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => TryConvert(parameter, out var value) && (_canExecute?.Invoke(value) ?? true);

    /// <inheritdoc />
    public void Execute(object? parameter)
    {
        // This is the same test as CanExecute: an unconvertible parameter, or a refusal from
        // canExecute, makes the call a silent no-op.
        if (TryConvert(parameter, out var value) && (_canExecute?.Invoke(value) ?? true))
        {
            _execute(value);
        }
    }

    /// <summary>Call whenever the canExecute delegate's answer may have changed.</summary>
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Accepts a parameter that already is a T, and also null when T admits null.
    /// </summary>
    private static bool TryConvert(object? parameter, out T value)
    {
        if (parameter is T typed)
        {
            value = typed;
            return true;
        }
        // default(T) is null only for reference types and nullable value types. For T = string, a
        // null parameter passes through as null. For T = int, a null parameter fails and the
        // command stays disabled.
        if (parameter is null && default(T) is null)
        {
            value = default!;
            return true;
        }
        value = default!;
        return false;
    }
}
