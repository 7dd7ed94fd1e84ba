/*
 * One tag's display data with its time as text; record equality compares its arrays by reference.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

public record PersonalReportDailyMailTagModel(
	string[] Path,
    string Name,
    string Color,
    string Time,

    PersonalReportDailyMailTagNoteModel[] Notes,
    string MoreNotes
);
