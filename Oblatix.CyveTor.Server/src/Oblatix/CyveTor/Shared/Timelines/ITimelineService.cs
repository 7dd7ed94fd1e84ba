using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines.Models;

namespace Oblatix.CyveTor.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default);

    Task<ActivityReportActivity[]> GetActivitiesAsync(string timelineKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the activities in the timeline as one change.
    /// </summary>
    Task AddActivitiesAsync(string timelineKey, IReadOnlyCollection<ActivityReportActivity> activities, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the timeline and its activities; the reason and the environment that asked go to the log.
    /// </summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, string? systemEnvironment = null, CancellationToken cancellationToken = default);

    Task DeleteAllUserTimelinesAsync(int userId, CancellationToken cancellationToken = default);
}
