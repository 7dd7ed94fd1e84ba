/*
 * Builds the per-day tag summary for a user's personal mail report. GetAsync loads the user's tag
 * timeline and waits on the activity report for that timeline's last change. It then reads the
 * visible activities within the shifted day's bounds and clips each one to the pieces that fall on
 * the requested date. The pieces are grouped by their joined tag names and turned into tag
 * entries, each with a color, total time, notes and a draft flag. Entries and notes under one
 * minute are dropped, and null is returned when nothing remains.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report.ReportData;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

/// <summary>
/// Reads activities for a specific day from the tagging timeline, for use in the mail summary report.
/// </summary>
public class PersonalReportDayTagsReader
{
    /// <summary>
    /// Hex color with no leading '#', since CreateTag adds it; used for a missing group list, as
    /// the lookup's fallback, or when the resolved value is malformed.
    /// </summary>
    private const string DefaultColor = "C2C2C2";

    /// <summary>
    /// Applied to both tags and notes, so a tag or note totalling 45 seconds is left out.
    /// </summary>
    private static readonly TimeSpanSeconds MinimumTime = TimeSpanSeconds.FromMinutes(1);

    private readonly ITagTimelineReader _tagTimelineReader;
    private readonly ReportService _reportService;
    private readonly IActivityReader _activityReader;

    public PersonalReportDayTagsReader(
        ITagTimelineReader tagTimelineReader,
        ReportService reportService,
        IActivityReader activityReader)
    {
        _tagTimelineReader = tagTimelineReader;
        _reportService = reportService;
        _activityReader = activityReader;
    }

    /// <summary>
    /// Returns null both when the user has no tag timeline and when no tag reaches the minimum
    /// time.
    /// </summary>
    public async Task<PersonalReportDayTags?> GetAsync(int userId, DateOnly date, DayStartShift dayStartShift, CancellationToken cancellationToken)
    {
        var tagTimeline = await _tagTimelineReader.GetTagTimelineAsync(userId, TimelineAccessType.Consumer, cancellationToken)
                                                  .ConfigureAwait(false);
        if (tagTimeline == null)
        {
            return null;
        }

        // Runs before the activity read; when the timeline has no last change, a null sequence is
        // passed.
        await _reportService.WaitForReportAsync(
                                ReportNames.Get<ActivityReportGenerator>(),
                                tagTimeline.PublishKey,
                                tagTimeline.GetLastChangeId()
                                           ?.Sequence,
                                TimeSpan.FromSeconds(5),
                                cancellationToken
                            )
                            .ConfigureAwait(false);

        // The query window follows the shifted day bounds, but activities overlapping those bounds
        // are still clipped again in GetTimeInDay.
        var start = date.RealDayStartTime(dayStartShift)
                        .ToDateTime();

        var end = date.RealDayEndTime(dayStartShift)
                      .ToDateTime();

        var activities = await _activityReader.GetAsync(new GetActivitiesQuery.General(
                                                                                      [tagTimeline.TimelineKey],
                                                                                      start,
                                                                                      end,
                                                                                      null,
                                                                                      ActivityStatusFilter.OnlyVisible
                                                                                  ),
                                                        cancellationToken)
                                              .ToArrayAsync(cancellationToken)
                                              .ConfigureAwait(false);

        // One activity can yield several pieces. Activities without tags are dropped, and grouping
        // on the names joined with ", " merges activities whose raw names differ but resolve to
        // the same display names.
        var tags = activities.SelectMany(a => GetTimeInDay(a, date, dayStartShift)
                                                  .Select(c => new DayTagActivity(a, GetTagNames(a.Name), c)))
                             .Where(a => a.Names.Length > 0)
                             .GroupBy(a => string.Join(", ", a.Names))
                             .Select(CreateTag)
                             .Where(a => a.Time >= MinimumTime)
                             .OrderByDescending(a => a.Time)
                             .ToArray();

        return tags.Length == 0
                   ? null
                   : new PersonalReportDayTags(tagTimeline.TimelineKey, tags);
    }

    /// <summary>
    /// The order of the returned names matters, because CreateTag treats every name but the last as
    /// the path and the last as the tag itself.
    /// </summary>
    private static string[] GetTagNames(string activityName)
    {
        return activityName.GetAllSingleTagsInSingleCasingFromTagCombination()
                           .GetDisplayNameWithoutLabels();
    }

    /// <summary>
    /// Splits the activity at shifted-day boundaries and keeps only the pieces keyed by the
    /// requested date. If the boundary falls at midnight, an activity from 23:00 to 01:00
    /// contributes only 23:00–24:00 to the earlier date.
    /// </summary>
    private static IEnumerable<Interval<DateTimeSeconds>> GetTimeInDay(ActivityReportActivity activity, DateOnly date, DayStartShift dayStart) =>
        Interval.Create((DateTimeSeconds) activity.StartTime.DateTime, (DateTimeSeconds) activity.EndTime.DateTime)
                .SplitByShiftedDay(dayStart)
                .Where(e => e.Key == date)
                .Select(i => i.Value);

    private static PersonalReportDayTag CreateTag(IGrouping<string, DayTagActivity> activities)
    {
        // Taking the ordinally smallest activity name gives each group the same representative on
        // every run. The earlier Names.Length filter means Names[^1] always has an element.
        var activity = activities.MinBy(a => a.Activity.Name, StringComparer.Ordinal).MustNotBeNull();

        return new PersonalReportDayTag(
                                        activity.Names
                                           [..^1],
                                        activity.Names[^1],
                                        "#" + GetColor(activity.Activity.GroupList),
                                        GetTime(activities.Select(e => e.TimeInDay)),
                                        GetNotes(activities),
                                        activities.Any(m => m.Activity.Status == TagActivityStatus.Draft)
                                       );
    }

    /// <summary>
    /// Notes are grouped by their exact text, and each note's time joins the intervals of its own
    /// pieces, so overlapping pieces are not counted twice.
    /// </summary>
    private static PersonalReportDayTagNote[] GetNotes(IEnumerable<DayTagActivity> activities) =>
        activities.Where(d => !string.IsNullOrWhiteSpace(d.Activity.Notes))
         .GroupBy(e => e.Activity.Notes)
         .Select(g => new PersonalReportDayTagNote(g.Key!, GetTime(g.Select(c => c.TimeInDay))))
         .Where(i => i.Time >= MinimumTime)
         .OrderByDescending(m => m.Time)
         .ToArray();

    /// <summary>
    /// Computes total time from a list of intervals, handling overlaps by joining them first.
    /// </summary>
    private static TimeSpanSeconds GetTime(IEnumerable<Interval<DateTimeSeconds>> intervals) =>
        intervals.JoinIntervals()
         .Select(c => (TimeSpanSeconds) ((DateTime) c.End - (DateTime) c.Start))
         .Sum();

    private static string GetColor(ReportGroupList? groupList)
    {
        if (groupList == null)
        {
            return DefaultColor;
        }

        // Resolves the color from the group list, treating missing groups as an empty list and
        // passing each group's color and skip flag, with the default as the fallback.
        var color = groupList.Color.GetColor(
                                     groupList.Groups ?? [],
                                     d => d.Color,
                                     e => e.SkipColor,
                                     () => DefaultColor
                                    );

        // Only exactly six ASCII hex digits pass. "#FF0000" (seven characters) and "F00" both fall
        // back to the default.
        if (color.Length != 6 ||
            !color.All(Char.IsAsciiHexDigit))
        {
            return DefaultColor;
        }

        return color;
    }

    /// <summary>
    /// A single clipped piece of an activity on the requested day, together with that activity's
    /// resolved tag names.
    /// </summary>
    private record DayTagActivity(ActivityReportActivity Activity, string[] Names, Interval<DateTimeSeconds> TimeInDay);
}
