/*
 * Wraps asynchronous work as an ICommand that refuses new presses while a run is unfinished.
 * ExecuteAsync sets the running flag and raises CanExecuteChanged before awaiting the work, then
 * clears the flag and raises the event again in a finally block.
 */
using System.Windows.Input;

namespace Tidy.Presentation.Mvvm;

/// <summary>
/// A command for buttons that start work which takes time. It ignores a new press while
/// the previous one is still running, and raises <see cref="CanExecuteChanged"/> for
/// itself, so a button can never start the same operation twice.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// Only ExecuteAsync changes this flag. While it is true, CanExecute answers false whatever the
    /// canExecute delegate says.
    /// </summary>
    private bool _isRunning;

    /// <param name="execute">The work to do. A task that throws is the caller's bug to avoid.</param>
    /// <param name="canExecute">Whether the command is currently allowed; always allowed if null.</param>
    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <summary>Whether an execution is still running.</summary>
    public bool IsRunning => _isRunning;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke() ?? true);

    /// <inheritdoc />
    public async void Execute(object? parameter) => await ExecuteAsync().ConfigureAwait(true);

    /// <summary>
    /// Runs the work if it is allowed, and reopens the command when it finishes even if
    /// the work throws, so one failure cannot leave the button dead for the whole session.
    /// </summary>
    public async Task ExecuteAsync()
    {
        if (!CanExecute(null))
        {
            return;
        }

        // The flag is set before the first await, so a second press arriving while the work is
        // pending already sees CanExecute as false.
        _isRunning = true;
        NotifyCanExecuteChanged();
        try
        {
            // Resuming on the captured context means the finally block, and the handlers it
            // notifies, run back on the thread that started the command.
            await _execute().ConfigureAwait(true);
        }
        finally
        {
            _isRunning = false;
            NotifyCanExecuteChanged();
        }
    }

    /// <summary>Call whenever the canExecute delegate's answer may have changed.</summary>
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
