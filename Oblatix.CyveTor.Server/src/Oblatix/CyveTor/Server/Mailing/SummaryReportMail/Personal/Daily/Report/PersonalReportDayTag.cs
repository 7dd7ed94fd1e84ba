/*
 * One tag in a day's report, with its path, name, colour, time, notes and draft flag; record
 * equality compares the Path and Notes arrays by reference.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

public record PersonalReportDayTag(
    string[] Path,
    string Name,
    string Color,
    TimeSpanSeconds Time,
    PersonalReportDayTagNote[] Notes,
    bool HasDrafts);
