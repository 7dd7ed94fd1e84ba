/*
 * Groups a day's tags under one timeline key; record equality compares the Tags array by
 * reference.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

public record PersonalReportDayTags(string TagTimelineKey, PersonalReportDayTag[] Tags);
