using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report.ReportData;

/// <summary>
/// The values of one day. Started and Ended are the time since the start of the shifted day;
/// Overtime is null without work time, the others without data for them.
/// </summary>
public record PersonalReportDayValues(
    TimeSpanSeconds? Overtime,
    TimeSpanSeconds TimeAtWork,
    TimeSpanSeconds ActiveTime,
    TimeSpan? Started,
    TimeSpan? Ended,
    TimeOnly? MostProductiveHour,
    int? RemotePercentage);

public record PersonalReportDayComparison(PersonalReportDayValues CurrentDay, PersonalReportDayValues PreviousWorkDay);

/// <summary>
/// The top three categories of each day, the biggest first.
/// </summary>
public record PersonalReportCategoriesComparison(PersonalReportIntervalCategory[] CurrentDay, PersonalReportIntervalCategory[] PreviousWorkDay);

public record PersonalReportUpcomingLeave(string LeaveTypeName, DateOnly From, DateOnly To, string? Description);

/// <summary>
/// The computed report of one user and day that the daily mail shows.
/// </summary>
public class PersonalDailyMailReport(
    PersonalReportUpcomingLeave? upcomingLeave,
    PersonalReportDayComparison comparison,
    PersonalReportDayOvertimeBalanceAndTotalHours overtimeAndTotalHours,
    PersonalReportCategoriesComparison? categories,
    PersonalReportUntaggedTime untaggedTime)
{
    public PersonalReportUpcomingLeave? GetUpcomingUserLeave() => upcomingLeave;

    public PersonalReportDayComparison GetComparisonData() => comparison;

    public PersonalReportDayOvertimeBalanceAndTotalHours GetWeekMonthOvertimeAndTotalHours() => overtimeAndTotalHours;

    /// <summary>
    /// Null when neither day has time in a category.
    /// </summary>
    public PersonalReportCategoriesComparison? GetCategoriesComparison() => categories;

    public PersonalReportUntaggedTime GetUntaggedData() => untaggedTime;
}
