/*
 * Wraps an async delegate as an ICommand that reports itself unavailable while a run is in flight.
 * Execute sets a pending flag and raises CanExecuteChanged before awaiting, then clears the flag
 * and raises the event again in finally, so bound controls re-enable even if the task throws. A
 * second predicate can allow runs while pending; these nested runs await the delegate without
 * touching the flag, so only the outer run clears it.
 */
using System;
using System.Windows.Input;

namespace GalriNor.App.Helpers;

/// <summary>
/// Async command helper prevents UI double-submits while command executions are in flight.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, System.Threading.Tasks.Task> _execute;
    private readonly Predicate<object?>? _canExecute;
    private readonly Predicate<object?>? _canExecuteWhilePending;
    private bool _pending;
    private EventHandler? _canExecuteChanged;

    public AsyncRelayCommand(Func<object?, System.Threading.Tasks.Task> execute, Predicate<object?>? canExecute = null, Predicate<object?>? canExecuteWhilePending = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        _canExecuteWhilePending = canExecuteWhilePending;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => _canExecuteChanged += value;
        remove => _canExecuteChanged -= value;
    }

    public bool CanExecute(object? parameter)
    {
        // While pending, execution needs the while-pending predicate to return true, and a missing
        // predicate counts as false; the normal predicate still applies afterwards.
        if (_pending && !(_canExecuteWhilePending?.Invoke(parameter) ?? false))
        {
            return false;
        }

        return _canExecute?.Invoke(parameter) ?? true;
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        if (_pending)
        {
            await _execute(parameter);
            return;
        }

        _pending = true;
        _canExecuteChanged?.Invoke(this, EventArgs.Empty);

        try
        {
            await _execute(parameter);
        }
        finally
        {
            _pending = false;
            _canExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void RaiseCanExecuteChanged() => _canExecuteChanged?.Invoke(this, EventArgs.Empty);
}
