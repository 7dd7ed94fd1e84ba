namespace Oblatix.CyveTor.Shared.Tags;

/// <summary>
/// A tag combination is a path of tags separated by '|', for example "Acme|Website|#billable".
/// Tags starting with '#' are labels: they mark the activity but are not part of its path.
/// </summary>
public static class TagUtil
{
    public const char Separator = '|';
    public const char LabelPrefix = '#';

    /// <summary>
    /// The tags of the combination in order; a tag repeated in another casing counts once.
    /// </summary>
    public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(this string tagCombination) =>
        tagCombination.Split(Separator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public static string[] GetDisplayNameWithoutLabels(this string[] tags) =>
        tags.Where(t => t[0] != LabelPrefix).ToArray();

    /// <summary>
    /// The own colour, else the last group colour that is not skipped, else the default; without a
    /// leading '#'.
    /// </summary>
    public static string GetColor<TGroup>(this string? color, IEnumerable<TGroup> groups, Func<TGroup, string?> getColor, Func<TGroup, bool> skipColor, Func<string> getDefaultColor)
    {
        var found = !string.IsNullOrWhiteSpace(color)
            ? color
            : groups.Where(g => !skipColor(g)).Select(getColor).LastOrDefault(c => !string.IsNullOrWhiteSpace(c));
        return found?.TrimStart('#') ?? getDefaultColor();
    }

    /// <summary>
    /// The first line of the note, cut to the maximum length with the ellipsis ("…" when none is
    /// given) at its end.
    /// </summary>
    public static string ToShortNote(string note, string? ellipsis, int maxLength)
    {
        ellipsis ??= "…";
        var line = note.Trim().Split('\n')[0].Trim();
        return line.Length <= maxLength ? line : line[..(maxLength - ellipsis.Length)].TrimEnd() + ellipsis;
    }
}
