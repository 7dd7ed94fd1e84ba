/*
 * Builds the display model of the day-at-a-glance block from the computed comparison of two days.
 * Create reads the decimal separator and the day start shift from the settings snapshot. It turns
 * each day's values into text through local formatters and translates the row titles. The
 * comparisons are computed on the raw values, not on the formatted text, so the arrows do not
 * depend on how a value is printed.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report.ReportData;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

/// <summary>
/// One day's column of the day at a glance, as display text ("-" where the day has no value).
/// </summary>
public record PersonalReportMailDailyComparisonValues(string Overtime, string TimeAtWork, string ActiveTime, string Started, string Ended, string MostProductive, string RemotePercentage);

/// <summary>
/// The day at a glance: the reported day beside the previous work day. A Bigger comparison means the
/// reported day's value is bigger (or later); the workplace compares only with workplaces enabled.
/// </summary>
public record PersonalReportMailDailyComparisonModel(
    string OvertimeTitle, string TimeAtWorkTitle, string ActiveTimeTitle, string StartedTitle, string EndedTitle, string MostProductiveTitle, string WorkplaceTitle,
    PersonalReportMailDailyComparisonValues Today, PersonalReportMailDailyComparisonValues PreviousWorkDay,
    ComparisonResult CurrentOvertimeComparison, ComparisonResult CurrentTimeAtWorkComparison, ComparisonResult CurrentActiveTimeComparison,
    ComparisonResult CurrentStartedComparison, ComparisonResult CurrentEndedComparison, ComparisonResult CurrentWorkPlaceComparison,
    bool IsProductivityDefined, bool IsWorkplaceDefined)
{
    /// <summary>
    /// Shown for every nullable value that is null: overtime without work time, start and end
    /// without activity, no productive hour and no workplace data.
    /// </summary>
    private const string NoValue = "-";

    public static PersonalReportMailDailyComparisonModel Create(PersonalReportDayComparison data, IGlobalAppSettingsSnapshot snapshot, bool workplaceEnabled, bool productivityDefined, Translation translation)
    {
        var separator = snapshot.GetDisplayDecimalSeparator();
        var dayStartShift = snapshot.GetDayStartShift();
        // Only overtime is formatted with a sign; time at work and active time are not.
        string Duration(TimeSpanSeconds time, bool showSign) => time.ToTimeSpanString(new FormatTimeSpanOptions(separator, TimeSpanFormat.Short, null, showSign, false, true, true));
        // Started and Ended count from the start of the shifted day, so adding the shift offset to
        // midnight gives the clock time. For example, an offset of 4h and a Started of 5h gives
        // 09:00. TimeOnly.Add wraps past midnight, so an offset of 4h with an Ended of 22h30m
        // gives 02:30.
        string Clock(TimeSpan? sinceDayStart) => sinceDayStart is { } time ? TimeOnly.MinValue.Add(dayStartShift.Offset + time).ToString("HH:mm", CultureInfo.InvariantCulture) : NoValue;

        // The most productive hour becomes a one-hour range, so 14:00 gives "14:00 - 15:00", and
        // 23:00 wraps to "23:00 - 00:00".
        PersonalReportMailDailyComparisonValues Values(PersonalReportDayValues values) => new(
            values.Overtime is { } overtime ? Duration(overtime, true) : NoValue,
            Duration(values.TimeAtWork, false),
            Duration(values.ActiveTime, false),
            Clock(values.Started),
            Clock(values.Ended),
            values.MostProductiveHour is { } hour ? $"{hour:HH:mm} - {hour.AddHours(1):HH:mm}" : NoValue,
            values.RemotePercentage is { } remote ? $"{remote}%" : NoValue);

        // The nullable Compare overload gives Equal when either day lacks overtime, a start or an
        // end, so no change is shown. The workplace comparison is forced to Equal while workplaces
        // are disabled, and IsWorkplaceDefined carries that same flag.
        var (current, previous) = (data.CurrentDay, data.PreviousWorkDay);
        return new PersonalReportMailDailyComparisonModel(
            translation.Translate("summaryReportMail.overtime"),
            translation.Translate("summaryReportMail.timeAtWork"),
            translation.Translate("summaryReportMail.activeTime"),
            translation.Translate("summaryReportMail.started"),
            translation.Translate("summaryReportMail.ended"),
            translation.Translate("summaryReportMail.mostProductive"),
            translation.Translate("summaryReportMail.remoteWork"),
            Values(current),
            Values(previous),
            Comparison.Compare(current.Overtime, previous.Overtime),
            Comparison.Compare(current.TimeAtWork, previous.TimeAtWork),
            Comparison.Compare(current.ActiveTime, previous.ActiveTime),
            Comparison.Compare(current.Started, previous.Started),
            Comparison.Compare(current.Ended, previous.Ended),
            workplaceEnabled ? Comparison.Compare(current.RemotePercentage, previous.RemotePercentage) : ComparisonResult.Equal,
            productivityDefined,
            workplaceEnabled);
    }
}
