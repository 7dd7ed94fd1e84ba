using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

// DECLARED ONLY: filled by the daily report mail issue.
public record PersonalReportDailyMailLeaveModel(string Name, string Description)
{
    public static PersonalReportDailyMailLeaveModel Create(object leave) => throw new NotImplementedException();
}

public record PersonalReportMailDailyComparisonValues(string Overtime, string TimeAtWork, string ActiveTime, string Started, string Ended, string MostProductive, string RemotePercentage);

public record PersonalReportMailDailyComparisonModel(
    string OvertimeTitle, string TimeAtWorkTitle, string ActiveTimeTitle, string StartedTitle, string EndedTitle, string MostProductiveTitle, string WorkplaceTitle,
    PersonalReportMailDailyComparisonValues Today, PersonalReportMailDailyComparisonValues PreviousWorkDay,
    ComparisonResult CurrentOvertimeComparison, ComparisonResult CurrentTimeAtWorkComparison, ComparisonResult CurrentActiveTimeComparison,
    ComparisonResult CurrentStartedComparison, ComparisonResult CurrentEndedComparison, ComparisonResult CurrentWorkPlaceComparison,
    bool IsProductivityDefined, bool IsWorkplaceDefined)
{
    public static PersonalReportMailDailyComparisonModel Create(object data, IGlobalAppSettingsSnapshot snapshot, bool workplaceEnabled, bool productivityDefined, Translation translation) => throw new NotImplementedException();
}

public record PersonalReportDailyOvertimeBalanceAndTotalHoursModel(string WeeklyOvertimeBalance, string MonthlyOvertimeBalance, string WeeklyTotalHours, string MonthlyTotalHours, bool IsOverTimeDefined)
{
    public static PersonalReportDailyOvertimeBalanceAndTotalHoursModel Create(object data) => throw new NotImplementedException();
}

public record PersonalReportDailyMailCategoryModel(string Name, string Color, string UsagePercentage);

public record PersonalReportDailyMailCategoryPairModel(PersonalReportDailyMailCategoryModel? CurrentDayTopCategory, PersonalReportDailyMailCategoryModel? PreviousWorkDayTopCategory);

public record PersonalReportDailyMailCategoriesModel(PersonalReportDailyMailCategoryPairModel[] CategoryPairs)
{
    public static PersonalReportDailyMailCategoriesModel Create(object data) => throw new NotImplementedException();
}
