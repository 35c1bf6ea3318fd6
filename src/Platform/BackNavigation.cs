/*
 * Holds the process-wide lifecycle handler, swapping a null assignment for a new
 * ProcessExitHandler, and dispatches back requests to subscribed handlers.
 */
using CloudSyncDialogs;

namespace Platform;

public static class BackNavigation
{
    private static ILifecycleHandler _current = new ProcessExitHandler();

    public static ILifecycleHandler Current
    {
        get => _current;
        set => _current = value ?? new ProcessExitHandler();
    }

    public static event Func<Task<bool>>? BackRequested;

    public static async Task<bool> HandleBackRequestedAsync()
    {
        var handlers = BackRequested?.GetInvocationList() ?? Array.Empty<Delegate>();
        // The newest subscriber is asked first. The first handler that returns true consumes the
        // request; otherwise the result is false.
        for (var index = handlers.Length - 1; index >= 0; index--)
        {
            if (handlers[index] is Func<Task<bool>> handler && await handler())
            {
                return true;
            }
        }

        return false;
    }
}
