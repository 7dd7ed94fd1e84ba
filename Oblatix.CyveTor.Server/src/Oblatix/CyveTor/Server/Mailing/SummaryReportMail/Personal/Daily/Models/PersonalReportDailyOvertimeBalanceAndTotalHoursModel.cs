/*
 * Turns the week and month overtime balances and total hours of a daily report into the text the
 * mail shows. Create formats all four values with the same options. Only the two balances are
 * shown with a sign, and IsOverTimeDefined passes through unchanged.
 */
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

/// <summary>
/// The balances carry a sign ("+1h 30m"); the mail shows them with overtime defined, else the totals.
/// </summary>
public record PersonalReportDailyOvertimeBalanceAndTotalHoursModel(string WeeklyOvertimeBalance, string MonthlyOvertimeBalance, string WeeklyTotalHours, string MonthlyTotalHours, bool IsOverTimeDefined)
{
    public static PersonalReportDailyOvertimeBalanceAndTotalHoursModel Create(PersonalReportDayOvertimeBalanceAndTotalHours data)
    {
        // The decimal separator here is always a point. The day comparison model instead takes its
        // separator from the settings.
        string Format(TimeSpanSeconds time, bool showSign) => time.ToTimeSpanString(new FormatTimeSpanOptions(".", TimeSpanFormat.Short, null, showSign, false, true, true));
        return new PersonalReportDailyOvertimeBalanceAndTotalHoursModel(
            Format(data.WeeklyOvertimeBalance, true),
            Format(data.MonthlyOvertimeBalance, true),
            Format(data.WeeklyTotalHours, false),
            Format(data.MonthlyTotalHours, false),
            data.IsOverTimeDefined);
    }
}
