/*
 * Holds one named, colored category and its usage percentage for a personal daily report.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

public record PersonalReportIntervalCategory(string Name, string Color, int UsagePct);
