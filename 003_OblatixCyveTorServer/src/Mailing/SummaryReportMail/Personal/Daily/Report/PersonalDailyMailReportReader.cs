using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report.ReportData;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

// DECLARED ONLY: filled by the daily report mail issue.
public class PersonalDailyMailReportReader
{
    public Task<PersonalDailyMailReport?> GetAsync(int userId, DateOnly currentDate, DateOnly periodStart, CancellationToken cancellationToken) => throw new NotImplementedException();
}
