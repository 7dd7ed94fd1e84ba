/*
 * Carries the links the daily mail uses for each report section, from leave through total hours.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models
{
    public record PersonalReportDailyMailUrlsModel(
        string LeaveUrl,
        string StartEndUrl,
        string OvertimeUrl,
        string WorkplacesUrl,
        string ProductivityUrl,
        string ActiveTimeUrl,
        string CategoriesUrl,
        string TotalHoursUrl);
}
