/*
 * Stores one content string per plugin and user as a document in the shared document database.
 * Configure must run first, so the database knows how to compute each document's id, index, owner
 * and timestamp and how to map stored metadata back. Saves and deletes for the same plugin and
 * user go through one keyed lock. Both read the current list through GetContentAsync, which takes
 * no lock and so can be called while the lock is held.
 */
using System.Data;
using System.Linq.Expressions;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

public class TagCombinationListDatabase : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly ITenantAccessor _tenantAccessor;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Keyed lock shared by saves and deletes on this object, with keys of the form
    /// pluginId/userId, the same shape as the computed document id.
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new(true);

    public TagCombinationListDatabase(DocumentDatabase documentDatabase, ITenantAccessor tenantAccessor, TimeProvider timeProvider)
    {
        _documentDatabase = documentDatabase;
        _tenantAccessor = tenantAccessor;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Read on every access, so each call uses whichever tenant the accessor reports at that
    /// moment.
    /// </summary>
    private Tenant Tenant => _tenantAccessor.Tenant;

    public async Task<TagCombinationListWithContent?> GetContentAsync(
        string pluginId,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("TagCombinationListDatabase.GetAsync");

        // Loads every document of this type and filters them in memory. SingleOrDefault throws if
        // more than one document matches the plugin and user, and the method returns null when
        // none does.
        var tagCombinationLists = await _documentDatabase.GetAsync<TagCombinationListDocument>(DocumentQuery.All, cancellationToken)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        return tagCombinationLists
            .SingleOrDefault(x => x.PluginId == pluginId && x.OwnerId == Tenant.UserId)
            ?.CreateFromDocument();
    }

    public async Task<TagCombinationListWithContent> SaveContentAsync(
        string content,
        string? eTag,
        string pluginId,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("TagCombinationListDatabase.SaveAsync");

        // The lock is held across both the read and the write, so two saves for the same plugin
        // and user cannot both decide to create a new document.
        using var listLock = await _updateLock.LockAsync($"{pluginId}/{Tenant.UserId}", cancellationToken).ConfigureAwait(false);

        var tenant = Tenant.UserId;

        var existingTagCombinationList = await GetContentAsync(pluginId, cancellationToken).ConfigureAwait(false);

        // A missing list, or one without a timestamp, is created from scratch with the given
        // content and eTag; otherwise the existing entry is updated.
        if (existingTagCombinationList?.Timestamp is null)
        {
            var createdDocument = await _documentDatabase.CreateAsync(
                TagCombinationListWithContent.CreateNew(pluginId, content, eTag).CreateDocument(tenant),
                cancellationToken).ConfigureAwait(false);
            return createdDocument.CreateFromDocument();
        }

        if (existingTagCombinationList.OwnerId != tenant)
            throw new DBConcurrencyException($"Plugin tag combination {pluginId}/{tenant} not found");

        // The copy keeps the existing Timestamp and owner and replaces only the content, eTag and
        // update time.
        var updatedList = existingTagCombinationList with
        {
            Content = content,
            ETag = eTag,
            UpdatedUtcTime = _timeProvider.GetUtcDateTimeNow()
        };
        var updatedDocument = await _documentDatabase.UpdateAsync(updatedList.CreateDocument(tenant), cancellationToken).ConfigureAwait(false);

        return updatedDocument.CreateFromDocument();
    }

    public async Task DeleteAsync(string pluginId, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("TagCombinationListDatabase.DeleteAsync");

        using var listLock = await _updateLock.LockAsync($"{pluginId}/{Tenant.UserId}", cancellationToken).ConfigureAwait(false);

        var existingTagCombinationList = await GetContentAsync(pluginId, cancellationToken).ConfigureAwait(false);

        // Deleting a list that does not exist for this user is a no-op, not an error.
        if (existingTagCombinationList == null || existingTagCombinationList.OwnerId != Tenant.UserId)
            return;

        // The id is rebuilt the same way as the computed id in Configure. For example, plugin
        // "notes" and user 7 give "notes/7", and a tenant without a user id gives just "notes".
        await _documentDatabase.DeleteAsync<TagCombinationListDocument>(
            DocumentQuery.All.WithIds((Tenant.UserId.HasValue ? $"{pluginId}/{Tenant.UserId}" : pluginId) ?? ""),
            cancellationToken);
    }

    public async Task<string?> GetETagAsync(
        string pluginId,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("TagCombinationListDatabase.GetAllAsync");

        var tenant = Tenant.UserId;

        // Reads only metadata, not full documents. The owner is compared as a string, so user 7
        // matches owner "7" and a tenant without a user id matches documents whose owner is null.
        var document = await _documentDatabase
            .GetMetadataAsync<TagCombinationListDocument>(DocumentQuery.All, cancellationToken)
            .SingleOrDefaultAsync(
                d => d.Owner == tenant?.ToString() &&
                     TagCombinationListDocument.GetPluginIdFromComputedIndex(d.Index) == pluginId,
                cancellationToken).ConfigureAwait(false);

        // The eTag is stored inside the computed index, so no document content has to be loaded.
        return document == null ? null : TagCombinationListDocument.GetETagFromComputedIndex(document.Index);
    }

    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default)
    {
        var tenant = Tenant.UserId;

        // A null user id would select the lists whose owner is null, so the method refuses to run
        // without one.
        if (!tenant.HasValue)
            throw new InvalidOperationException(
                "Tenant should never be null when deleting all plugin tag combination lists");

        var tagCombinationLists = await _documentDatabase.GetAsync<TagCombinationListDocument>(DocumentQuery.All, cancellationToken)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // The plugin ids are collected into a list before any delete. Each one then goes through
        // DeleteAsync, so it takes the same per-key lock as a save.
        var pluginIds = tagCombinationLists
            .Where(lt => lt.OwnerId == tenant)
            .Select(lt => lt.PluginId)
            .ToList();

        foreach (var pluginId in pluginIds)
        {
            await DeleteAsync(pluginId, cancellationToken).ConfigureAwait(false);
        }
    }
    
    /// <summary>
    /// Deletes every document owned by the given user id directly, without taking the lock or
    /// consulting the current tenant.
    /// </summary>
    public Task DeleteByUserAsync(int userId, CancellationToken cancellationToken = default) =>
        _documentDatabase.DeleteAsync<TagCombinationListDocument>(DocumentQuery.All.WithOwners(userId.ToString()), cancellationToken);

    public void Configure()
    {
        // The metadata callback copies stored values back onto the document: it parses the owner
        // string to an int and splits the plugin id and eTag out of the computed index.
        _documentDatabase.Configure<TagCombinationListDocument>(
            DocumentConfiguration.Create<TagCombinationListDocument>()
                .SetDocumentType("StoredTagCombinationList")
                .SetComputedId(e => e.OwnerId.HasValue ? $"{e.PluginId}/{e.OwnerId}" : (e.PluginId ?? ""))
                .SetComputedIndex(x => TagCombinationListDocument.GetComputedIndex(x.PluginId, x.ETag))
                .SetComputedOwner(lt => lt.OwnerId?.ToString())
                .SetComputedTimestamp(e => e.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .SetUpdatedUtcTime(e => e.UpdatedUtcTime, false)
                .SetContent(e => e.Content)
                .SetUpdateDocumentMetadata((d, dm) =>
                {
                    d.OwnerId = dm.Owner != null ? Convert.ToInt32(dm.Owner) : null;
                    d.ETag = TagCombinationListDocument.GetETagFromComputedIndex(dm.Index);
                    d.PluginId = TagCombinationListDocument.GetPluginIdFromComputedIndex(dm.Index);
                    d.Timestamp  = dm.Timestamp;
                    d.UpdatedUtcTime = dm.UpdatedUtcTime;
                    return d;
                }));
    }
}
