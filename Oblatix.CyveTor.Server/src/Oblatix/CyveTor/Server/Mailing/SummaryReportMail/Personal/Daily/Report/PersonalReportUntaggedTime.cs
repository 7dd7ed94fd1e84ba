/*
 * Carries a personal daily report's untagged time, which may be null when no duration is supplied.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

public record PersonalReportUntaggedTime(TimeSpanSeconds? Time);
