using Oblatix.CyveTor.Plugins.TagCombinationsStore;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;

/// <summary>
/// The stored form of a plug-in's list: the content is the serialized list, the computed index
/// holds the plug-in id and the ETag so that both can be read without the content.
/// </summary>
public class TagCombinationListDocument
{
    private const char IndexSeparator = '|';

    public string? PluginId { get; set; }
    public int? OwnerId { get; set; }
    public string? ETag { get; set; }
    public string? Timestamp { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
    public string? Content { get; set; }

    public static string GetComputedIndex(string? pluginId, string? eTag) => $"{pluginId}{IndexSeparator}{eTag}";

    public static string? GetPluginIdFromComputedIndex(string? index) => index?.Split(IndexSeparator, 2)[0];

    public static string? GetETagFromComputedIndex(string? index) =>
        index?.Split(IndexSeparator, 2) is [_, { Length: > 0 } eTag] ? eTag : null;

    public TagCombinationListWithContent CreateFromDocument() =>
        new(OwnerId, PluginId ?? "", Content ?? "", ETag, Timestamp, UpdatedUtcTime);
}

/// <summary>
/// A stored list with its serialized content; Timestamp is null until it is first stored.
/// </summary>
public record TagCombinationListWithContent(int? OwnerId, string PluginId, string Content, string? ETag, string? Timestamp, DateTime UpdatedUtcTime)
{
    public static TagCombinationListWithContent CreateNew(string pluginId, string content, string? eTag) =>
        new(null, pluginId, content, eTag, null, DateTime.UtcNow);

    public TagCombinationListDocument CreateDocument(int? ownerId) => new()
    {
        PluginId = PluginId,
        OwnerId = ownerId,
        ETag = ETag,
        Timestamp = Timestamp,
        UpdatedUtcTime = UpdatedUtcTime,
        Content = Content
    };
}

public record TagCombinationList(int? OwnerId, string PluginId, StoredTagCombinations TagCombinations, string ETag, string? Timestamp, DateTime UpdatedUtcTime);

/// <summary>
/// The serialized content of a list.
/// </summary>
public record StoredTagCombinationsDocument(StoredTagCombination[] TagCombinations, DateTime? UpdatedUtcTime, string ETag)
{
    public static StoredTagCombinationsDocument ToDocument(StoredTagCombinations tagCombinations) =>
        new(tagCombinations.TagCombinations, tagCombinations.UpdatedUtcTime, tagCombinations.ETag);

    public static StoredTagCombinations FromDocument(StoredTagCombinationsDocument document) =>
        new(document.TagCombinations, document.UpdatedUtcTime, document.ETag);
}
