namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report.ReportData;

// DECLARED ONLY: filled by the daily report mail issue.
public class PersonalDailyMailReport
{
    public object GetUpcomingUserLeave() => throw new NotImplementedException();
    public object GetComparisonData() => throw new NotImplementedException();
    public object GetWeekMonthOvertimeAndTotalHours() => throw new NotImplementedException();
    public object? GetCategoriesComparison() => throw new NotImplementedException();
    public PersonalReportUntaggedTime GetUntaggedData() => throw new NotImplementedException();
}
