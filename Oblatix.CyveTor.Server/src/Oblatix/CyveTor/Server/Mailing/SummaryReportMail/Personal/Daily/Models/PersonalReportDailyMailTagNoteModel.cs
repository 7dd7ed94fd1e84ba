/*
 * A single note shown under a tag, holding its text and time as strings.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

public record PersonalReportDailyMailTagNoteModel(
    string Text,
    string Time
);
