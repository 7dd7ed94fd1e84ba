namespace Oblatix.CyveTor.Shared.Timelines.Models;

/// <summary>
/// A timeline of one user, stored as a document of type "Timeline" owned by the user. Clients
/// publish timelines under the publish key; each published change raises LastChangeId. A timeline
/// without a device is the server's own.
/// </summary>
public record Timeline
{
    public const string TagSchemaName = "Tags";

    public string TimelineKey { get; init; } = "";
    public int OwnerId { get; init; }
    public string SchemaName { get; init; } = "";
    public string? DisplayName { get; init; }
    public string PublishKey { get; init; } = "";
    public int? LastChangeId { get; init; }
    public string? Version { get; init; }
    public string? DeviceDisplayName { get; init; }
    public DateTime UpdatedUtcTime { get; init; }

    public bool IsServerTagTimeline => SchemaName == TagSchemaName && DeviceDisplayName == null;

    public ChangeId? GetLastChangeId() => LastChangeId is { } sequence ? new ChangeId(sequence) : null;
}

public record ChangeId(int Sequence);
