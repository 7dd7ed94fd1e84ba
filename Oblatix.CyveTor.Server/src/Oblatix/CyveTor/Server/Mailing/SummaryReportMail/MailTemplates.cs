using System.Globalization;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

/// <summary>
/// How a value of the reported day compares with the same value of the previous work day.
/// </summary>
public enum ComparisonResult
{
    Bigger,
    Smaller,
    Equal
}

public static class Comparison
{
    public static ComparisonResult Compare<T>(T current, T previous) where T : IComparable<T> =>
        current.CompareTo(previous) switch { > 0 => ComparisonResult.Bigger, < 0 => ComparisonResult.Smaller, _ => ComparisonResult.Equal };

    /// <summary>
    /// Equal when either day has no value.
    /// </summary>
    public static ComparisonResult Compare<T>(T? current, T? previous) where T : struct, IComparable<T> =>
        current is { } c && previous is { } p ? Compare(c, p) : ComparisonResult.Equal;
}

public enum MailReportPeriod
{
    Daily
}

public enum MailingDateRangeType
{
    Day
}

/// <summary>
/// An image shown inline in a mail; the view refers to it as "cid:" + Name.
/// </summary>
public record Attachment(string Name, string ContentType, byte[] Content);

public interface IMailTemplateViewModel
{
    /// <summary>
    /// The name of the Razor view under /Setup/Views that renders the mail.
    /// </summary>
    string TemplateName { get; }

    string Subject { get; }

    IReadOnlyList<Attachment> Attachments { get; }
}

/// <summary>
/// The days a mail reports on: with forceCurrentPeriod the period holding the current date, else the
/// last complete period before it (for a daily mail, the day before).
/// </summary>
public class MailPeriod
{
    public MailPeriod(MailReportPeriod period, DateOnly currentDate, DayOfWeek firstDayOfWeek, bool forceCurrentPeriod)
    {
        var day = forceCurrentPeriod ? currentDate : currentDate.AddDays(-1);
        Current = new Interval<DateOnly>(day, day);
    }

    public Interval<DateOnly> Current { get; }
}

public static class MailReportPeriodExtensions
{
    public static MailingDateRangeType ToMailingDateRangeType(this MailReportPeriod period) => MailingDateRangeType.Day;
}

public static class DateRangeHelper
{
    /// <summary>
    /// The dates in the translation's date format ("format.date"); a range of one day gives one date.
    /// </summary>
    public static string Format(MailingDateRangeType type, Interval<DateOnly> range, Translation translation)
    {
        string Date(DateOnly date) => date.ToString(translation.Translate("format.date"), CultureInfo.InvariantCulture);
        return range.Start == range.End ? Date(range.Start) : $"{Date(range.Start)} - {Date(range.End)}";
    }
}

public static class DayViewUrlHelper
{
    /// <summary>
    /// The web day view of a tag timeline, relative to the server URL.
    /// </summary>
    public static string Create(DateOnly date, string tagTimelineKey) =>
        $"private/tags/day?date={date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}&timelineKey={Uri.EscapeDataString(tagTimelineKey)}";
}

/// <summary>
/// The inline images of the mail views: PNG files of Setup/Images embedded in the server as
/// "MailImages.&lt;name&gt;.png", attached under their name. Where art is missing they are blank.
/// </summary>
public static class MailAttachmentHelper
{
    public static Attachment TagColoredMjml { get; } = Load("tag-colored");
    public static Attachment MoveRightMjml { get; } = Load("move-right");
    public static Attachment NotesMjml { get; } = Load("notes");
    public static Attachment ChevronRightMjml { get; } = Load("chevron-right");
    public static Attachment ChevronLeftMjml { get; } = Load("chevron-left");
    private static Attachment LogoMjml { get; } = Load("logo");

    /// <summary>
    /// The images the layout shows in every mail.
    /// </summary>
    public static IEnumerable<Attachment> GetTemplateImages() => [LogoMjml];

    private static Attachment Load(string name)
    {
        using var stream = typeof(MailAttachmentHelper).Assembly.GetManifestResourceStream($"MailImages.{name}.png")
                           ?? throw new InvalidOperationException($"Mail image {name} is not embedded.");
        using var content = new MemoryStream();
        stream.CopyTo(content);
        return new Attachment(name, "image/png", content.ToArray());
    }
}
