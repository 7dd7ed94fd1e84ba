using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report.ReportData;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

/// <summary>
/// UsagePercentage is text such as "45%"; the view also uses it as the width of the bar.
/// </summary>
public record PersonalReportDailyMailCategoryModel(string Name, string Color, string UsagePercentage);

public record PersonalReportDailyMailCategoryPairModel(PersonalReportDailyMailCategoryModel? CurrentDayTopCategory, PersonalReportDailyMailCategoryModel? PreviousWorkDayTopCategory);

/// <summary>
/// Row i pairs each day's i-th biggest category; the day with fewer categories gets null.
/// </summary>
public record PersonalReportDailyMailCategoriesModel(PersonalReportDailyMailCategoryPairModel[] CategoryPairs)
{
    public static PersonalReportDailyMailCategoriesModel Create(PersonalReportCategoriesComparison data)
    {
        PersonalReportDailyMailCategoryModel? Category(PersonalReportIntervalCategory? category) =>
            category == null ? null : new PersonalReportDailyMailCategoryModel(category.Name, category.Color, $"{category.UsagePct}%");

        return new PersonalReportDailyMailCategoriesModel(Enumerable.Range(0, Math.Max(data.CurrentDay.Length, data.PreviousWorkDay.Length))
            .Select(i => new PersonalReportDailyMailCategoryPairModel(Category(data.CurrentDay.ElementAtOrDefault(i)), Category(data.PreviousWorkDay.ElementAtOrDefault(i))))
            .ToArray());
    }
}
