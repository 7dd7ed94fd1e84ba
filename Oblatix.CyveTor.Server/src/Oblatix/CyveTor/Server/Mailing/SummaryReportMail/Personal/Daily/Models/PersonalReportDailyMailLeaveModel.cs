using System.Globalization;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report.ReportData;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

/// <summary>
/// The upcoming leave: its type as Name, its dates and note as Description.
/// </summary>
public record PersonalReportDailyMailLeaveModel(string Name, string Description)
{
    /// <summary>
    /// Null without upcoming leave, so the mail leaves the leave section out.
    /// </summary>
    public static PersonalReportDailyMailLeaveModel? Create(PersonalReportUpcomingLeave? leave)
    {
        if (leave == null)
            return null;
        string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var dates = leave.From == leave.To ? Date(leave.From) : $"{Date(leave.From)} - {Date(leave.To)}";
        return new PersonalReportDailyMailLeaveModel(leave.LeaveTypeName, string.IsNullOrWhiteSpace(leave.Description) ? dates : $"{dates} {leave.Description}");
    }
}
