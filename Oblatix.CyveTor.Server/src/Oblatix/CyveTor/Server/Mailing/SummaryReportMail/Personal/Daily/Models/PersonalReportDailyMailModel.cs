/*
 * Immutable data for the daily personal summary mail: the recipient's name, a set of links, the
 * text for each heading and empty-state message, and nested models for leave, the day comparison,
 * overtime and total hours, categories, untagged time and tags.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

/// <summary>
/// As a positional record, it compares equal to another only when every one of these members
/// matches.
/// </summary>
public record PersonalReportDailyMailModel(
    string Username,

    PersonalReportDailyMailUrlsModel Urls,

    string DayAtAGlanceTitle,
    string OvertimeTitle,
    string WeeklyTitle,
    string MonthlyTitle,
    string TodayTitle,
    string PreviousWorkDayTitle,
    string LeaveTitle,
    string NoLeaveText,
    string NoCategoriesText,
    string Top3CategoriesTitle,
    string UntaggedTimeTitle,
    string UntaggedTimeText,
    string NoUntaggedTimeTextPart2,
    string TotalHoursTitle,

    PersonalReportDailyMailLeaveModel Leave,
    PersonalReportMailDailyComparisonModel DailyComparison,
    PersonalReportDailyOvertimeBalanceAndTotalHoursModel OvertimeAndTotalHours,

    PersonalReportDailyMailCategoriesModel Categories,

    PersonalReportDailyMailUntaggedTimeModel UntaggedTime,

    PersonalReportDailyMailTagsModel Tags
);
