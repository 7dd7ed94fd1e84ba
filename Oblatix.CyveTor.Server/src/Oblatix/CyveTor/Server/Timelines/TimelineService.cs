using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Models;

namespace Oblatix.CyveTor.Server.Timelines;

/// <summary>
/// Timelines are documents of type "Timeline" (id: the key, owner: the user id); their activities
/// documents of type "TimelineActivity" (id: the activity id, owner: the timeline key).
/// </summary>
public class TimelineService(DocumentDatabase documentDatabase, TimeProvider timeProvider, ILogger<TimelineService> logger)
    : ITimelineService, IDocumentDatabase
{
    /// <summary>
    /// Activities are owned by the timeline key, which lets GetActivitiesAsync and
    /// DeleteTimelineAsync select them by owner alone.
    /// </summary>
    public void Configure()
    {
        documentDatabase.Configure(DocumentConfiguration.Create<Timeline>()
            .SetDocumentType("Timeline")
            .SetComputedId(t => t.TimelineKey)
            .SetComputedOwner(t => t.OwnerId.ToString()));
        documentDatabase.Configure(DocumentConfiguration.Create<ActivityReportActivity>()
            .SetDocumentType("TimelineActivity")
            .SetComputedId(a => a.ActivityId)
            .SetComputedOwner(a => a.TimelineKey));
    }

    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default) =>
        documentDatabase.GetAsync<Timeline>(DocumentQuery.All.WithIds(timelineKey), cancellationToken).SingleOrDefaultAsync(cancellationToken).AsTask();

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default) =>
        documentDatabase.GetAsync<Timeline>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).AsTask();

    public Task<ActivityReportActivity[]> GetActivitiesAsync(string timelineKey, CancellationToken cancellationToken = default) =>
        documentDatabase.GetAsync<ActivityReportActivity>(DocumentQuery.All.WithOwners(timelineKey), cancellationToken).ToArrayAsync(cancellationToken).AsTask();

    /// <summary>
    /// Throws before writing if the timeline is missing. Each activity is re-keyed to this
    /// timeline, whatever TimelineKey it carried.
    /// </summary>
    public async Task AddActivitiesAsync(string timelineKey, IReadOnlyCollection<ActivityReportActivity> activities, CancellationToken cancellationToken = default)
    {
        var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false) ?? throw new NotFoundException($"Timeline {timelineKey} not found!");
        foreach (var activity in activities)
            await documentDatabase.SaveAsync(activity with { TimelineKey = timelineKey }, cancellationToken).ConfigureAwait(false);
        // The timeline is saved after its activities, so a higher LastChangeId always covers them.
        // A null LastChangeId counts as 0, so the first change gives 1.
        await documentDatabase.SaveAsync(timeline with
        {
            LastChangeId = (timeline.LastChangeId ?? 0) + 1,
            UpdatedUtcTime = timeProvider.GetUtcNow().UtcDateTime
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteTimelineAsync(string timelineKey, string reason, string? systemEnvironment = null, CancellationToken cancellationToken = default)
    {
        // Activities go before the timeline; an unknown key deletes nothing and still logs.
        await documentDatabase.DeleteAsync<ActivityReportActivity>(DocumentQuery.All.WithOwners(timelineKey), cancellationToken).ConfigureAwait(false);
        await documentDatabase.DeleteAsync<Timeline>(DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Timeline {TimelineKey} deleted: {Reason} ({Environment})", timelineKey, reason, systemEnvironment ?? "server");
    }

    public async Task DeleteAllUserTimelinesAsync(int userId, CancellationToken cancellationToken = default)
    {
        // Every timeline is deleted and logged separately with the reason "DeleteUser".
        foreach (var timeline in await documentDatabase.GetAsync<Timeline>(DocumentQuery.All.WithOwners(userId.ToString()), cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false))
            await DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
