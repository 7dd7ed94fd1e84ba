/*
 * Builds the "what you worked on" section of the personal daily report mail from the day's tags.
 * It shows at most ten tags, in the order given, and shares a budget of thirty notes among them.
 * Note text is shortened to a hundred characters, and hours are formatted with the caller's
 * decimal separator. Hidden tags and notes become "and N more" text, and a review link is added
 * when any tag has drafts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

public record PersonalReportDailyMailTagsModel(
    string Title,
    PersonalReportDailyMailTagModel[] Tags,
    string? MoreTags,
    PersonalReportDailyMailTagsReviewModel? Review)
{
    const int MaxTags = 10;
    const int MaxNotes = 30;
    const int MaxNoteLength = 100;

    public static PersonalReportDailyMailTagsModel Create(
        PersonalReportDayTag[] tags,
        string reviewUrl,
        string decimalSeparator,
        Translation translation)
    {
        var numberFormat = new NumberFormatInfo { NumberDecimalSeparator = decimalSeparator };
        // Hours keep up to two decimals and drop trailing zeros, so 90 minutes gives "1.5h" and
        // two hours gives "2h".
        string FormatTime(Shared.Time.TimeSpanSeconds time) => $"{time.TotalHours.ToString("0.##", numberFormat)}h";

        // This counts drafts across all tags, including those beyond the ten shown.
        var suggestedTagCount = tags.Count(t => t.HasDrafts);

        var topTags = tags.Take(MaxTags).ToArray();
        var result = new List<PersonalReportDailyMailTagModel>();

        // Every displayed tag with notes shows its first note; further notes are
        // taken from the remaining pool in tag order until it runs out.
        var notesRemainingPool = MaxNotes - topTags.Count(t => t.Notes.Length > 0);
        foreach (var tag in topTags)
        {
            // Suppose the pool holds 2 and a tag has 5 notes: it shows 1 + min(4, 2) = 3 notes and
            // the pool drops to 0. Later tags then show only their first note.
            var noteCount = tag.Notes.Length == 0 ? 0 : 1 + Math.Min(tag.Notes.Length - 1, notesRemainingPool);
            // The Max stops a tag with no notes, whose noteCount is 0, from adding one back to the
            // pool.
            notesRemainingPool -= Math.Max(noteCount - 1, 0);

            result.Add(new PersonalReportDailyMailTagModel(
                tag.Path,
                tag.Name,
                tag.Color,
                FormatTime(tag.Time),
                tag.Notes
                    .Take(noteCount)
                    .Select(n => new PersonalReportDailyMailTagNoteModel(
                        TagUtil.ToShortNote(n.Text, null, MaxNoteLength),
                        FormatTime(n.Time)))
                    .ToArray(),
                GetMoreText(tag.Notes.Length, noteCount, translation)));
        }

        // The review model is omitted when no tag has drafts.
        return new PersonalReportDailyMailTagsModel(
            translation.Translate("summaryReportMail.whatYouWorkedOn"),
            result.ToArray(),
            GetMoreText(tags.Length, MaxTags, translation),
            suggestedTagCount == 0 ? null : new PersonalReportDailyMailTagsReviewModel(
                GetReviewLabel(suggestedTagCount, translation),
                reviewUrl));
    }

    /// <summary>
    /// This returns null when nothing is hidden. For example, 13 tags with 10 shown gives the
    /// "andNMore" text with {count} set to 3.
    /// </summary>
    private static string? GetMoreText(int count, int shownCount, Translation translation)
    {
        if (count <= shownCount)
            return null;

        var n = count - shownCount;
        return translation.Translate("andNMore").Replace("{count}", n.ToString());
    }

    /// <summary>
    /// Exactly one tag uses the singular key; any other count fills {count} in the plural key.
    /// </summary>
    private static string GetReviewLabel(int suggestedTagCount, Translation translation)
        => suggestedTagCount == 1
            ? translation.Translate("summaryReportMail.reviewSuggestedTag")
            : translation.Translate("summaryReportMail.reviewSuggestedTags").Replace("{count}", suggestedTagCount.ToString());
}
