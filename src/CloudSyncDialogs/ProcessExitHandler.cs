/*
 * Ignores start and stop; resuming ends the process with exit code 0.
 */
using Platform;

namespace CloudSyncDialogs;

public sealed class ProcessExitHandler : ILifecycleHandler
{
    public void OnStart()
    {
    }

    public void OnResume()
    {
        Environment.Exit(0);
    }

    public void OnStop()
    {
    }
}
