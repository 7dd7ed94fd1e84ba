/*
 * A note's text paired with its time, listed under one tag in a day's report.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

public record PersonalReportDayTagNote(string Text, TimeSpanSeconds Time);
