namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Runs at most one action at a time. A call made while one runs either joins it (gets the same
/// task) or returns false at once.
/// </summary>
public class SingleInstanceTask
{
    private readonly object _syncRoot = new();
    private Task? _running;

    /// <summary>
    /// True when this call ran the action (or joined the running one), false when it was skipped.
    /// </summary>
    public async Task<bool> ExecuteIfNotRunningAsync(Func<Task> action, bool joinRunning)
    {
        Task task;
        lock (_syncRoot)
        {
            if (_running != null)
            {
                if (!joinRunning)
                    return false;
                task = _running;
            }
            else
            {
                task = _running = RunAsync(action);
            }
        }

        await task.ConfigureAwait(false);
        return true;
    }

    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await Task.Yield();
            await action().ConfigureAwait(false);
        }
        finally
        {
            lock (_syncRoot)
                _running = null;
        }
    }
}
