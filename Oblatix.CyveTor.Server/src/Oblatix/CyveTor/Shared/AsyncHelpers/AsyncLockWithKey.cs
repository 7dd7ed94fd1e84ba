/*
 * Hands out one SemaphoreSlim per key and counts, for each key, how many callers are waiting on it
 * or holding it, so an entry lives only while someone uses that key. LockAsync registers the
 * caller under the dictionary lock and then waits outside it; Leave undoes the registration when
 * the handle is released or the wait fails.
 */
namespace Oblatix.CyveTor.Shared.AsyncHelpers;

/// <summary>
/// One awaitable lock per key; callers with different keys do not wait on each other.
/// </summary>
public class AsyncLockWithKey
{
    /// <summary>
    /// Users counts waiters plus the holder; for example A holds "x" (1), B waits (2), A releases
    /// (1, B enters), then B releases and the entry is removed.
    /// </summary>
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks;

    public AsyncLockWithKey(bool ignoreCase)
    {
        _locks = new Dictionary<string, (SemaphoreSlim, int)>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    public Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default) =>
        LockAsync(key, Timeout.InfiniteTimeSpan, cancellationToken);

    /// <summary>
    /// Throws TimeoutException when the lock is not taken within the timeout.
    /// </summary>
    public async Task<IDisposable> LockAsync(string key, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            if (!_locks.TryGetValue(key, out var entry))
                entry = (new SemaphoreSlim(1, 1), 0);
            semaphore = entry.Semaphore;
            _locks[key] = (semaphore, entry.Users + 1);
        }

        try
        {
            // A timeout or a cancellation still leaves the key through the catch, which keeps the
            // count right.
            if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
                throw new TimeoutException($"Lock '{key}' was not acquired within {timeout}.");
        }
        catch
        {
            Leave(key);
            throw;
        }

        return new AsyncLock.Releaser(() =>
        {
            semaphore.Release();
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (entry.Users == 1)
                _locks.Remove(key);
            else
                _locks[key] = (entry.Semaphore, entry.Users - 1);
        }
    }
}
