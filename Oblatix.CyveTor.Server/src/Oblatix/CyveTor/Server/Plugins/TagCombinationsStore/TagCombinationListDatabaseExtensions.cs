/*
 * Converts between the typed StoredTagCombinations and the JSON string that
 * TagCombinationListDatabase stores, using the shared default JSON options, and wraps the results
 * in TagCombinationList.
 */
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

public static class TagCombinationListDatabaseExtensions
{
    public static async Task<TagCombinationList?> GetAsync(
        this TagCombinationListDatabase database,
        string pluginId,
        CancellationToken cancellationToken = default)
    {
        var content = await database.GetContentAsync(pluginId, cancellationToken).ConfigureAwait(false);

        // A missing list gives null, and a null eTag becomes an empty string.
        return content == null
            ? null
            : new TagCombinationList(
                content.OwnerId,
                content.PluginId,
                StoredTagCombinationsDocument.FromDocument(Deserialize(content.Content)),
                content.ETag ?? "",
                content.Timestamp,
                content.UpdatedUtcTime);
    }

    public static async Task<TagCombinationList> SaveAsync(
        this TagCombinationListDatabase database,
        StoredTagCombinations tagCombinations,
        string pluginId,
        CancellationToken cancellationToken = default)
    {
        // The eTag is taken from the combinations object itself and stored beside the JSON.
        var content = await database.SaveContentAsync(
            Serialize(StoredTagCombinationsDocument.ToDocument(tagCombinations)),
            tagCombinations.ETag,
            pluginId,
            cancellationToken).ConfigureAwait(false);
        
        // The result is rebuilt from the stored content rather than from the input, so it reflects
        // what the database returned.
        return new TagCombinationList(
            content.OwnerId,
            content.PluginId,
            StoredTagCombinationsDocument.FromDocument(Deserialize(content.Content)),
            content.ETag ?? "",
            content.Timestamp,
            content.UpdatedUtcTime);
    }

    static string Serialize(StoredTagCombinationsDocument tagCombinationList) =>
        System.Text.Json.JsonSerializer.Serialize(tagCombinationList, JsonOptions.Default);

    /// <summary>
    /// Throws when the JSON is the literal null instead of returning a null list; malformed JSON
    /// throws from the serializer itself.
    /// </summary>
    static StoredTagCombinationsDocument Deserialize(string content) =>
        System.Text.Json.JsonSerializer.Deserialize<StoredTagCombinationsDocument>(content, JsonOptions.Default) ??
        throw new InvalidOperationException(
            $"Failed to deserialize {nameof(StoredTagCombinationsDocument)}");
}
