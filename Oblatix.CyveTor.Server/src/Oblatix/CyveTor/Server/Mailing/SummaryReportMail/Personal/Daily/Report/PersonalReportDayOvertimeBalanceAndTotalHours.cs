/*
 * Holds one day's weekly and monthly overtime balances and total hours for a personal daily
 * report, plus a flag for whether overtime is defined.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

public record PersonalReportDayOvertimeBalanceAndTotalHours(
    TimeSpanSeconds WeeklyOvertimeBalance,
    TimeSpanSeconds MonthlyOvertimeBalance,
    TimeSpanSeconds WeeklyTotalHours,
    TimeSpanSeconds MonthlyTotalHours,
    bool IsOverTimeDefined);
