/*
 * Holds the label and link for reviewing suggested tags.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

public record PersonalReportDailyMailTagsReviewModel(
    string Label,
    string Url);
