/*
 * Collects and derives everything the personal daily mail shows for one user and day. GetAsync
 * loads the user's timelines, the settings, leave and assignments, and chooses the previous work
 * day, the week start and the month start. It reads the computer-usage activities once, as pieces
 * per shifted day, from the earliest of those three dates up to the day. Local functions then
 * compute every value from that one array. Tagged time and upcoming leave come from helper methods
 * called while the result is built.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report.ReportData;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

/// <summary>
/// Computes a user's daily mail report from what the server holds: the user's computer-usage
/// timelines (schema "ComputerUsage": each activity a period the computer was used, named by the
/// application, with the workplace in Other "workplace"), the server tag timeline, the work time
/// ("workTime.customWorkTime": the user's own, else the one without a user), leave and the category
/// and productivity assignments. Worked time is the time the computer was used; overtime is worked
/// time less the hours per day on work days (Monday to Friday unless the work time names others)
/// that are not leave.
/// </summary>
public class PersonalDailyMailReportReader(
    ITimelineService timelineService,
    ITagTimelineReader tagTimelineReader,
    IActivityReader activityReader,
    GlobalAppSettings appSettings,
    LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase,
    ProductivityAssignmentsReader productivityAssignmentsReader,
    DayWorkplaceSummaryReader workplaceSummaryReader)
{
    public const string ComputerUsageSchemaName = "ComputerUsage";
    private const string DefaultCategoryColor = "#C2C2C2";
    private static readonly DayOfWeek[] DefaultWorkDays = [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday];

    /// <summary>
    /// The report of the day periodStart, with the leave upcoming from currentDate on; null when the
    /// user has no timeline at all.
    /// </summary>
    public async Task<PersonalDailyMailReport?> GetAsync(int userId, DateOnly currentDate, DateOnly periodStart, CancellationToken cancellationToken)
    {
        // Returns null only when the user owns no timeline of any schema. Timelines of other
        // schemas still produce a report.
        var timelines = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.OwnerId == userId).ToArray();
        if (timelines.Length == 0)
            return null;
        var usageKeys = timelines.Where(t => t.SchemaName == ComputerUsageSchemaName).Select(t => t.TimelineKey).ToArray();

        var snapshot = appSettings.GetSnapshot();
        var shift = snapshot.GetDayStartShift();
        var workTimes = snapshot.GetWorkTimeCustomWorkTime();
        // The user's own work time wins over the one without a user. Without either, workTime
        // stays null, which makes every Overtime null and IsOverTimeDefined false, while the work
        // days fall back to Monday to Friday.
        var workTime = workTimes.FirstOrDefault(w => w.User?.UserId == userId) ?? workTimes.FirstOrDefault(w => w.User == null);
        var workDays = workTime?.WorkDays ?? DefaultWorkDays;
        var leaves = await leaveService.GetUserLeavesAsync(userId, cancellationToken).ConfigureAwait(false);
        var assignments = await productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);

        var day = periodStart;
        var previousWorkDay = day.AddDays(-1);
        // Steps back from the day before until a work day is found, but goes no further than seven
        // days back. With Monday to Friday and a Monday report, Sunday and Saturday are skipped
        // and Friday is chosen. With no matching day, the loop stops on the same weekday of the
        // previous week.
        while (!workDays.Contains(previousWorkDay.DayOfWeek) && previousWorkDay > day.AddDays(-7))
            previousWorkDay = previousWorkDay.AddDays(-1);
        // The number of days back to the configured first day of the week; adding 7 keeps the
        // remainder non-negative. With Monday first, a Wednesday gives (3-1+7)%7 = 2, so the week
        // starts on Monday. A Sunday gives (0-1+7)%7 = 6, the Monday before.
        var weekStart = day.AddDays(-(((int)day.DayOfWeek - (int)snapshot.GetGeneralFirstDayOfWeek() + 7) % 7));
        var monthStart = new DateOnly(day.Year, day.Month, 1);

        // One read covers every day needed for the day values, the week balance and the month
        // balance. Workplaces are needed only for the two compared days, so they are read from the
        // previous work day on.
        var usage = await ReadDayPiecesAsync(usageKeys, new[] { previousWorkDay, weekStart, monthStart }.Min(), day, shift, ActivityStatusFilter.All, cancellationToken).ConfigureAwait(false);
        var workplaces = await workplaceSummaryReader.GetAsync(usageKeys, previousWorkDay, day, shift, cancellationToken).ConfigureAwait(false);

        // Active and Worked rescan all pieces on each call, so every caller works from the same
        // array.
        Interval<DateTimeSeconds>[] Active(DateOnly date) => usage.Where(p => p.Date == date).Select(p => p.Time).JoinIntervals().ToArray();

        TimeSpanSeconds Worked(DateOnly date) => Active(date).Select(i => i.Duration()).Sum();

        // Worked time less the hours per day, but only on a work day that is not within any leave.
        // With 8 hours per day, 9h worked on a Monday gives +1h, and 2h on a Saturday gives +2h.
        TimeSpanSeconds? Overtime(DateOnly date) => workTime == null
            ? null
            : Worked(date) - (workDays.Contains(date.DayOfWeek) && !leaves.Any(l => l.From <= date && date <= l.To)
                ? (TimeSpanSeconds)TimeSpan.FromHours(workTime.HoursPerDay)
                : TimeSpanSeconds.Zero);

        TimeOnly? MostProductiveHour(DateOnly date)
        {
            var hours = new Dictionary<int, double>();
            // Only pieces whose assignment says Productive is true count; a missing assignment or
            // a null Productive is left out.
            foreach (var piece in usage.Where(p => p.Date == date && assignments.Find(userId, p.Activity.Name)?.Productive == true))
            {
                var end = (DateTime)piece.Time.End;
                // Splits each piece at full clock hours and adds its seconds to that hour. A piece
                // from 09:40 to 11:10 adds 20 minutes to hour 9, 60 to hour 10 and 10 to hour 11.
                // The hour with the most seconds then wins, here 10:00.
                for (var time = (DateTime)piece.Time.Start; time < end;)
                {
                    var next = time.Date.AddHours(time.Hour + 1);
                    next = next < end ? next : end;
                    hours[time.Hour] = hours.GetValueOrDefault(time.Hour) + (next - time).TotalSeconds;
                    time = next;
                }
            }

            return hours.Count == 0 ? null : new TimeOnly(hours.MaxBy(h => h.Value).Key, 0);
        }

        PersonalReportDayValues Values(DateOnly date)
        {
            var active = Active(date);
            var dayStart = date.RealDayStartTime(shift).ToDateTime();
            return new PersonalReportDayValues(
                Overtime(date),
                active.Length == 0 ? TimeSpanSeconds.Zero : Interval.Create(active[0].Start, active[^1].End).Duration(),
                Worked(date),
                active.Length == 0 ? null : (DateTime)active[0].Start - dayStart,
                active.Length == 0 ? null : (DateTime)active[^1].End - dayStart,
                MostProductiveHour(date),
                workplaces.FirstOrDefault(w => w.Date == date)?.RemotePercentage);
        }

        PersonalReportIntervalCategory[] TopCategories(DateOnly date)
        {
            var worked = Worked(date).Seconds;
            // Categories are grouped by name ignoring case, and each takes the name and colour of
            // its first piece. Pieces are summed here without joining, so the share of worked time
            // is rounded and capped at 100. For example, 2h of 8h gives 25.
            return usage.Where(p => p.Date == date)
                .Select(p => (Assignment: assignments.Find(userId, p.Activity.Name), p.Time))
                .Where(p => p.Assignment?.Category != null)
                .GroupBy(p => p.Assignment!.Category!, StringComparer.OrdinalIgnoreCase)
                .Select(g => (Assignment: g.First().Assignment!, Seconds: g.Select(p => p.Time.Duration().Seconds).Sum()))
                .OrderByDescending(c => c.Seconds)
                .Take(3)
                .Select(c => new PersonalReportIntervalCategory(c.Assignment.Category!, c.Assignment.Color ?? DefaultCategoryColor,
                    (int)Math.Min(100, Math.Round(100d * c.Seconds / worked))))
                .ToArray();
        }

        // Yields every date from start through the reported day inclusive, so a Monday week start
        // and a Wednesday report give three days.
        IEnumerable<DateOnly> DaysFrom(DateOnly start) => Enumerable.Range(0, day.DayNumber - start.DayNumber + 1).Select(start.AddDays);

        // The balances add each day's overtime from the week or month start, with days without
        // work time counting as zero. Non-work days add all their worked time.
        var overtimeAndTotalHours = new PersonalReportDayOvertimeBalanceAndTotalHours(
            DaysFrom(weekStart).Select(d => Overtime(d) ?? TimeSpanSeconds.Zero).Sum(),
            DaysFrom(monthStart).Select(d => Overtime(d) ?? TimeSpanSeconds.Zero).Sum(),
            DaysFrom(weekStart).Select(Worked).Sum(),
            DaysFrom(monthStart).Select(Worked).Sum(),
            workTime != null);

        var currentCategories = TopCategories(day);
        var previousCategories = TopCategories(previousWorkDay);

        return new PersonalDailyMailReport(
            await GetUpcomingLeaveAsync(leaves, currentDate, cancellationToken).ConfigureAwait(false),
            new PersonalReportDayComparison(Values(day), Values(previousWorkDay)),
            overtimeAndTotalHours,
            currentCategories.Length + previousCategories.Length == 0 ? null : new PersonalReportCategoriesComparison(currentCategories, previousCategories),
            new PersonalReportUntaggedTime(Worked(day) - await GetTaggedTimeAsync(userId, day, shift, Active(day), cancellationToken).ConfigureAwait(false)));
    }

    /// <summary>
    /// The part of the active time that the visible activities of the user's tag timeline cover.
    /// </summary>
    private async Task<TimeSpanSeconds> GetTaggedTimeAsync(int userId, DateOnly day, DayStartShift shift, Interval<DateTimeSeconds>[] active, CancellationToken cancellationToken)
    {
        var tagTimeline = await tagTimelineReader.GetTagTimelineAsync(userId, TimelineAccessType.Consumer, cancellationToken).ConfigureAwait(false);
        // Without a tag timeline nothing counts as tagged, so untagged time equals the worked
        // time.
        if (tagTimeline == null)
            return TimeSpanSeconds.Zero;
        var tagged = (await ReadDayPiecesAsync([tagTimeline.TimelineKey], day, day, shift, ActivityStatusFilter.OnlyVisible, cancellationToken).ConfigureAwait(false))
            .Select(p => p.Time).JoinIntervals().ToArray();
        // Intersects every active interval with every tagged interval and keeps the non-empty
        // overlaps. Active 09:00 to 12:00 with tagged 10:00 to 11:00 and 11:30 to 13:00 gives 1h
        // plus 30m.
        return active.SelectMany(a => tagged.Select(t => Interval.Create(a.Start > t.Start ? a.Start : t.Start, a.End < t.End ? a.End : t.End)))
            .Where(i => i.Start < i.End)
            .Select(i => i.Duration())
            .Sum();
    }

    /// <summary>
    /// The first leave not over by the current date.
    /// </summary>
    private async Task<PersonalReportUpcomingLeave?> GetUpcomingLeaveAsync(Leave[] leaves, DateOnly currentDate, CancellationToken cancellationToken)
    {
        // Keeps leave ending on or after the current date, so leave already in progress counts,
        // and takes the one starting first.
        if (leaves.Where(l => l.To >= currentDate).MinBy(l => l.From) is not { } leave)
            return null;
        var leaveTypes = await leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // When no leave type matches, the leave type id stands in for the name.
        return new PersonalReportUpcomingLeave(leaveTypes.FirstOrDefault(t => t.LeaveTypeId == leave.LeaveTypeId)?.Name ?? leave.LeaveTypeId, leave.From, leave.To, leave.Description);
    }

    /// <summary>
    /// The activities of the timelines in the shifted days from..to, split at the day starts.
    /// </summary>
    private async Task<DayPiece[]> ReadDayPiecesAsync(string[] timelineKeys, DateOnly from, DateOnly to, DayStartShift shift, ActivityStatusFilter statusFilter, CancellationToken cancellationToken) =>
        (await activityReader.GetAsync(new GetActivitiesQuery.General(timelineKeys, from.RealDayStartTime(shift).ToDateTime(), to.RealDayEndTime(shift).ToDateTime(), null, statusFilter), cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false))
        .SelectMany(a => Interval.Create((DateTimeSeconds)a.StartTime.DateTime, (DateTimeSeconds)a.EndTime.DateTime)
            .SplitByShiftedDay(shift)
            .Where(p => p.Key >= from && p.Key <= to)
            .Select(p => new DayPiece(a, p.Key, p.Value)))
        .ToArray();

    /// <summary>
    /// One activity's part within one shifted day, with that day's date.
    /// </summary>
    private record DayPiece(ActivityReportActivity Activity, DateOnly Date, Interval<DateTimeSeconds> Time);
}
