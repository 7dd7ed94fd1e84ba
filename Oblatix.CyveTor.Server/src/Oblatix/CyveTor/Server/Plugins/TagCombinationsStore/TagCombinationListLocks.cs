/*
 * Provides per-plugin, per-user locking for tag combination lists. Refreshes are coordinated
 * through one SingleInstanceTask per key and each one runs under the same lock.
 */
using System.Collections.Concurrent;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

public class TagCombinationListLocks
{
    private readonly AsyncLockWithKey _lock = new(true);
    private readonly ConcurrentDictionary<string, SingleInstanceTask> _refreshes = new ();

    private readonly ITenantAccessor _tenantAccessor;

    public TagCombinationListLocks(ITenantAccessor tenantAccessor)
    {
        _tenantAccessor = tenantAccessor;
    }

    public Task<IDisposable> LockAsync(string pluginId, CancellationToken cancellationToken = default) =>
        _lock.LockAsync(GetKey(pluginId), cancellationToken);

    public Task RefreshAsync(
        string pluginId,
        Func<CancellationToken, Task> refresh,
        CancellationToken cancellationToken = default)
    {
        var key = GetKey(pluginId);
        // The refresh runs under the lock with CancellationToken.None. The caller's token only
        // cancels its own wait through WaitAsync, not the refresh itself.
        return _refreshes.GetOrAdd(key, _ => new SingleInstanceTask())
            .ExecuteIfNotRunningAsync(() => LockAndRefreshAsync(key, refresh), true)
            .WaitAsync(cancellationToken);
    }

    /// <summary>
    /// A tenant without a user id yields a key ending in a slash, such as "notes/".
    /// </summary>
    private string GetKey(string pluginId) => $"{pluginId}/{_tenantAccessor.Tenant.UserId}";

    private async Task LockAndRefreshAsync(string key, Func<CancellationToken, Task> refresh)
    {
        using var _ = await _lock.LockAsync(key).ConfigureAwait(false);

        await refresh(CancellationToken.None).ConfigureAwait(false);
    }
}
