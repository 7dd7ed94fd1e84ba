using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

// DECLARED ONLY: filled by the daily report mail issue.

public enum ComparisonResult
{
    Bigger,
    Smaller,
    Equal
}

public enum MailReportPeriod
{
    Daily
}

public enum MailingDateRangeType
{
    Day
}

public record Attachment(string Name, string ContentType, byte[] Content);

public interface IMailTemplateViewModel
{
    string TemplateName { get; }
    string Subject { get; }
    IReadOnlyList<Attachment> Attachments { get; }
}

public class MailPeriod(MailReportPeriod period, DateOnly currentDate, DayOfWeek firstDayOfWeek, bool forceCurrentPeriod)
{
    public Interval<DateOnly> Current => throw new NotImplementedException();
}

public static class MailReportPeriodExtensions
{
    public static MailingDateRangeType ToMailingDateRangeType(this MailReportPeriod period) => throw new NotImplementedException();
}

public static class DateRangeHelper
{
    public static string Format(MailingDateRangeType type, Interval<DateOnly> range, Translation translation) => throw new NotImplementedException();
}

public static class DayViewUrlHelper
{
    public static string Create(DateOnly date, string tagTimelineKey) => throw new NotImplementedException();
}

public static class MailAttachmentHelper
{
    public static Attachment TagColoredMjml => throw new NotImplementedException();
    public static Attachment MoveRightMjml => throw new NotImplementedException();
    public static Attachment NotesMjml => throw new NotImplementedException();
    public static Attachment ChevronRightMjml => throw new NotImplementedException();
    public static Attachment ChevronLeftMjml => throw new NotImplementedException();

    public static IEnumerable<Attachment> GetTemplateImages() => throw new NotImplementedException();
}
