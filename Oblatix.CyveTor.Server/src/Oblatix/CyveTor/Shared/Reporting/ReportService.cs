using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Reporting;

/// <summary>
/// Colours of an activity's groups: the activity's own colour, else the last group colour that is
/// not skipped.
/// </summary>
public record ReportGroupList(string? Color, ReportGroup[]? Groups);

public record ReportGroup(string Name, string? Color, bool SkipColor);

public static class ReportNames
{
    public static string Get<TReport>() => typeof(TReport).Name;
}

public class ReportService(ITimelineService timelineService)
{
    /// <summary>
    /// Waits until the timeline published under the key has reached the change sequence, at most
    /// for the timeout; true when it has. Reports are read from the stored activities, so a timeline
    /// that has the change is reported with it.
    /// </summary>
    public async Task<bool> WaitForReportAsync(string reportName, string publishKey, int? sequence, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            var timeline = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                .FirstOrDefault(t => t.PublishKey == publishKey);
            if (sequence == null || timeline?.LastChangeId >= sequence)
                return true;
            if (DateTime.UtcNow >= until)
                return false;
            await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
        }
    }
}
