/*
 * Builds the untagged-time block of the daily mail. It formats the untagged duration as a short
 * time span with the caller's decimal separator and pairs it with the given link.
 */
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models
{
    public record PersonalReportDailyMailUntaggedTimeModel(
        string UntaggedTime,
        string Url)
    {
        public static PersonalReportDailyMailUntaggedTimeModel Create(
            PersonalReportUntaggedTime untaggedTime,
            string url,
            string decimalSeparator)
        {

            var formatOptions = new FormatTimeSpanOptions(
                decimalSeparator,
                TimeSpanFormat.Short,
                null,
                false,
                false,
                true,
                true);

            // When the report has no untagged time, the text is an empty string.
            var hours = untaggedTime.Time?.ToTimeSpanString(formatOptions) ?? "";


            return new PersonalReportDailyMailUntaggedTimeModel(hours, url);
        }
    }
}
