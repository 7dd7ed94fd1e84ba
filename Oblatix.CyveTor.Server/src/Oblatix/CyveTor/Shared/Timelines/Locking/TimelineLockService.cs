using Oblatix.CyveTor.Shared.AsyncHelpers;

namespace Oblatix.CyveTor.Shared.Timelines.Locking;

/// <summary>
/// One writer per timeline at a time.
/// </summary>
public class TimelineLockService
{
    private readonly AsyncLockWithKey _lock = new(false);

    /// <summary>
    /// Throws <see cref="TimeoutException"/> when the timeline stays locked longer than the timeout.
    /// </summary>
    public Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken = default) =>
        _lock.LockAsync(timelineKey, timeout, cancellationToken);
}
