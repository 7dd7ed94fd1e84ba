using Oblatix.CyveTor.Shared.Tagging;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// One activity of a timeline, stored as a document of type "TimelineActivity" owned by its
/// timeline. The name of a tag activity is its tag combination; Other holds further values, such
/// as "workplace".
/// </summary>
public record ActivityReportActivity
{
    public string ActivityId { get; init; } = Guid.NewGuid().ToString("N");
    public string TimelineKey { get; init; } = "";
    public string Name { get; init; } = "";
    public DateTimeOffset StartTime { get; init; }
    public DateTimeOffset EndTime { get; init; }
    public string? Notes { get; init; }
    public TagActivityStatus Status { get; init; }
    public ReportGroupList? GroupList { get; init; }
    public Dictionary<string, object?> Other { get; init; } = new();
}
