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
/// Builds the tag section of a daily summary for one user and one shifted day; returns null when
/// there is no tag timeline or nothing reaches a minute.
/// </summary>
public class PersonalReportDayTagsReader
{
  private static readonly TimeSpanSeconds MinimumTime = TimeSpanSeconds.FromMinutes(1);
  private const string DefaultColor = "C2C2C2";

  private readonly ITagTimelineReader _tagTimelineReader;
  private readonly ReportService _reportService;
  private readonly IActivityReader _activityReader;

  public PersonalReportDayTagsReader(ITagTimelineReader tagTimelineReader, ReportService reportService, IActivityReader activityReader)
  {
    _tagTimelineReader = tagTimelineReader;
    _reportService = reportService;
    _activityReader = activityReader;
  }

  public async Task<PersonalReportDayTags?> GetAsync(int userId, DateOnly date, DayStartShift dayStartShift, CancellationToken cancellationToken)
  {
    var tagTimeline = await _tagTimelineReader.GetTagTimelineAsync(userId, TimelineAccessType.Basic, cancellationToken).ConfigureAwait(false);
    if (tagTimeline == null)
      return null;

    // Waits up to five seconds for the activity report to catch up with the timeline's last
    // change, so recent tag edits are included.
    await _reportService.WaitForReportAsync(ReportNames.Get<ActivityReportGenerator>(), tagTimeline.PublishKey, tagTimeline.GetLastChangeId()?.Sequence, TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);

    var dayStart = date.RealDayStartTime(dayStartShift).ToDateTime();
    var dayEnd = date.RealDayEndTime(dayStartShift).ToDateTime();

    var activities = await _activityReader.GetAsync(new GetActivitiesQuery.General([tagTimeline.TimelineKey], dayStart, dayEnd), cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    // Activities crossing the day boundary are clipped to the requested shifted day; activities
    // whose tag combination yields no names are dropped.
    var tags = activities.SelectMany(a => GetTimeInDay(a, date, dayStartShift).Select(t => new DayTagActivity(a, GetTagNames(a.Name), t))).Where(a => a.Names.Length > 0);
    // Grouping key joins display names, so combinations that differ only in casing or labels merge
    // into one row.
    var tags2 = tags.GroupBy(a => string.Join(", ", a.Names)).Select(CreateTag).Where(t => t.Time >= MinimumTime).OrderByDescending(t => t.Time).ToArray();

    return tags2.Length == 0 ? null : new PersonalReportDayTags(tagTimeline.TimelineKey, tags2);
  }

  private static PersonalReportDayTag CreateTag(IGrouping<string, DayTagActivity> activities)
  {
    // Ordinal minimum name picks one stable representative per group for names and colour,
    // independent of input order.
    var minActivity = activities.MinBy(a => a.Activity.Name, StringComparer.Ordinal).MustNotBeNull();

    // The last name is shown as the tag and the earlier ones as its parents.
    return new PersonalReportDayTag(minActivity.Names[..^1], minActivity.Names[^1], "#" + GetColor(minActivity.Activity.GroupList), GetTime(activities.Select(a => a.TimeInDay)), GetNotes(activities), activities.Any(a => a.Activity.Status == TagActivityStatus.Running));
  }

  private static PersonalReportDayTagNote[] GetNotes(IEnumerable<DayTagActivity> activities)
  {
    return activities.Where(a => !string.IsNullOrWhiteSpace(a.Activity.Notes)).GroupBy(a => a.Activity.Notes!).Select(n => new PersonalReportDayTagNote(n.Key, GetTime(n.Select(a => a.TimeInDay)))).Where(n => n.Time >= MinimumTime).OrderByDescending(n => n.Time).ToArray();
  }

  private static string[] GetTagNames(string tagCombination)
  {
    return TagUtil.GetDisplayNameWithoutLabels(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination));
  }

  private static IEnumerable<Interval<DateTimeSeconds>> GetTimeInDay(ActivityReportActivity activity, DateOnly date, DayStartShift dayStartShift)
  {
    // Only the slice falling on the requested date counts; e.g. 23:30 to 00:30 with a midnight
    // start contributes 30 minutes.
    return Interval.Create((DateTimeSeconds) activity.StartTime.DateTime, (DateTimeSeconds) activity.EndTime.DateTime).SplitByShiftedDay(dayStartShift).Where(d => d.Key == date).Select(d => d.Value);
  }

  private static TimeSpanSeconds GetTime(IEnumerable<Interval<DateTimeSeconds>> timesInDay)
  {
    // Overlapping intervals are joined first so shared time is not counted twice.
    return timesInDay.JoinIntervals().Select(i => (TimeSpanSeconds) ((DateTime) i.End - (DateTime) i.Start)).Sum();
  }

  private static string GetColor(ReportGroupList? groupList)
  {
    if (groupList == null)
      return DefaultColor;

    var color = TagUtil.GetColor(groupList.Color, groupList.Groups ?? [], g => g.Color, g => g.SkipColor, () => DefaultColor);
    // Anything that is not exactly six hex digits falls back to the default grey.
    return color.Length == 6 && color.All(char.IsAsciiHexDigit) ? color : DefaultColor;
  }

  private record DayTagActivity(ActivityReportActivity Activity, string[] Names, Interval<DateTimeSeconds> TimeInDay);
}
