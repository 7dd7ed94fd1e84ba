/*
 * Defines the query and option shapes for reading timeline activities, and a reader that answers
 * them from the document store. GetAsync loads the activities owned by the requested timelines and
 * can extend running ones to now. It then filters them by time overlap, name and status, sorts
 * them by start, and buffers the whole result before yielding it.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Tagging;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

public enum ActivityStatusFilter
{
    All,
    /// <summary>Leaves out rejected activities.</summary>
    OnlyVisible
}

public abstract record GetActivitiesQuery
{
    /// <summary>
    /// Activities of the timelines that overlap the time range; with a name, only those so named.
    /// </summary>
    public sealed record General(string[] TimelineKeys, DateTime From, DateTime To, string? Name = null, ActivityStatusFilter StatusFilter = ActivityStatusFilter.All)
        : GetActivitiesQuery;
}

public abstract record GetActivitiesOptions
{
    /// <summary>A running activity lasts until now.</summary>
    public sealed record Fill : GetActivitiesOptions;

    /// <summary>Activities as stored.</summary>
    public sealed record NoFill : GetActivitiesOptions;
}

public interface IActivityReader
{
    IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, CancellationToken cancellationToken = default);

    IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, GetActivitiesOptions options, CancellationToken cancellationToken = default);
}

/// <summary>
/// The activity report: reads the stored activities of timelines, ordered by start.
/// </summary>
public class ActivityReportGenerator(DocumentDatabase documentDatabase, TimeProvider timeProvider) : IActivityReader
{
    /// <summary>
    /// This overload always extends running activities up to now.
    /// </summary>
    public IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, CancellationToken cancellationToken = default) =>
        GetAsync(query, new GetActivitiesOptions.Fill(), cancellationToken);

    public async IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, GetActivitiesOptions options, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The cast throws for any query that is not General.
        var general = (GetActivitiesQuery.General)query;
        // Read once, so every running activity in this call is extended to the same instant.
        var now = timeProvider.GetUtcNow();
        // With Fill, a running activity stored as ending at 10:00 and read at 10:30 ends at 10:30
        // (in its start's offset) before the overlap test. Overlap compares clock times strictly,
        // so an activity ending exactly at From is dropped.
        var activities = await documentDatabase.GetAsync<ActivityReportActivity>(DocumentQuery.All.WithOwners(general.TimelineKeys), cancellationToken)
            .Select(a => options is GetActivitiesOptions.Fill && a.Status == TagActivityStatus.Running && a.EndTime < now ? a with { EndTime = now.ToOffset(a.StartTime.Offset) } : a)
            .Where(a => a.StartTime.DateTime < general.To && a.EndTime.DateTime > general.From)
            .Where(a => general.Name == null || a.Name == general.Name)
            .Where(a => general.StatusFilter == ActivityStatusFilter.All || a.Status != TagActivityStatus.Rejected)
            .OrderBy(a => a.StartTime)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // Items come from the buffered array, so the store read completes before the caller sees
        // the first one.
        foreach (var activity in activities)
            yield return activity;
    }
}
