using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Models;

namespace Oblatix.CyveTor.Shared.Tagging;

public enum TagActivityStatus
{
    Approved,
    Running,
    /// <summary>Suggested tags the user has not approved yet.</summary>
    Draft,
    /// <summary>Suggested tags the user turned down; not shown.</summary>
    Rejected
}

public enum TagMode
{
    /// <summary>
    /// The source's activities fill the time the target has not tagged; tagged time stays as it is.
    /// </summary>
    MergingAdvanced
}

public class TagImportService(ITimelineService timelineService)
{
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken = default)
    {
        var tagged = (await timelineService.GetActivitiesAsync(target.TimelineKey, cancellationToken).ConfigureAwait(false))
            .Select(a => (Start: a.StartTime, End: a.EndTime))
            .ToList();
        var imported = new List<ActivityReportActivity>();
        foreach (var activity in await timelineService.GetActivitiesAsync(source.TimelineKey, cancellationToken).ConfigureAwait(false))
        {
            foreach (var (start, end) in Subtract(activity.StartTime, activity.EndTime, tagged))
            {
                imported.Add(activity with
                {
                    ActivityId = Guid.NewGuid().ToString("N"),
                    TimelineKey = target.TimelineKey,
                    StartTime = start.ToOffset(activity.StartTime.Offset),
                    EndTime = end.ToOffset(activity.EndTime.Offset)
                });
                tagged.Add((start, end));
            }
        }

        await timelineService.AddActivitiesAsync(target.TimelineKey, imported, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The parts of start..end that none of the taken intervals covers.
    /// </summary>
    private static IEnumerable<(DateTimeOffset Start, DateTimeOffset End)> Subtract(DateTimeOffset start, DateTimeOffset end, IEnumerable<(DateTimeOffset Start, DateTimeOffset End)> taken)
    {
        foreach (var interval in taken.Where(t => t.End > start && t.Start < end).OrderBy(t => t.Start))
        {
            if (interval.Start > start)
                yield return (start, interval.Start);
            if (interval.End > start)
                start = interval.End;
        }

        if (start < end)
            yield return (start, end);
    }
}
