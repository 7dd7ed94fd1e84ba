/*
 * Implements ITagCombinationStore for one plugin. It fixes the plugin id from the PluginContext
 * and forwards each call to the list database or the lock service, both of which add the current
 * user. Reads and writes go through the JSON-converting extensions, while eTag lookups read only
 * metadata.
 */
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

public class TagCombinationStore : ITagCombinationStore
{
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly TagCombinationListLocks _tagCombinationListLocks;
    private readonly string _pluginId;
    
    public TagCombinationStore(
        TagCombinationListDatabase tagCombinationListDatabase,
        TagCombinationListLocks tagCombinationListLocks,
        PluginContext pluginContext)
    {
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _tagCombinationListLocks = tagCombinationListLocks;
        // The plugin id is captured once at construction, so a store instance always addresses the
        // same plugin's list.
        _pluginId = pluginContext.Spec.Id;
    }

    public async Task SaveAsync(StoredTagCombinations storedTagCombinations, CancellationToken cancellationToken = default)
    {
        // The saved list returned by the database is discarded.
        await _tagCombinationListDatabase
            .SaveAsync(storedTagCombinations, _pluginId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<StoredTagCombinations?> GetAsync(CancellationToken cancellationToken = default)
    {
        // Returns only the combinations; the stored list's owner, timestamp and update time are
        // dropped.
        var result = await _tagCombinationListDatabase.GetAsync(_pluginId, cancellationToken).ConfigureAwait(false);

        return result?.TagCombinations;
    }

    public async Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        await _tagCombinationListDatabase.DeleteAsync(_pluginId, cancellationToken).ConfigureAwait(false);
    }

    public Task<string?> GetETagAsync(CancellationToken cancellationToken = default) =>
        _tagCombinationListDatabase.GetETagAsync(_pluginId, cancellationToken);

    /// <summary>
    /// Returns a disposable that holds the per-plugin, per-user lock until it is disposed. This
    /// lock is separate from the one the database takes inside saves.
    /// </summary>
    public Task<IDisposable> LockAsync(CancellationToken cancellationToken = default) =>
        _tagCombinationListLocks.LockAsync(_pluginId, cancellationToken);

    public Task RefreshAsync(
        Func<CancellationToken, Task> refresh,
        CancellationToken cancellationToken = default) =>
        _tagCombinationListLocks.RefreshAsync(_pluginId, refresh, cancellationToken);
}
