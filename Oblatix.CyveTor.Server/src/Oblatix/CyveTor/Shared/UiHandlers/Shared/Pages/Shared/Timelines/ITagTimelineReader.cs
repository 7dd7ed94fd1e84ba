using Oblatix.CyveTor.Shared.Timelines.Models;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

public enum TimelineAccessType
{
    /// <summary>The timeline is only read.</summary>
    Consumer,
    /// <summary>The timeline is read and then changed.</summary>
    ReadWrite
}

public interface ITagTimelineReader
{
    /// <summary>
    /// The user's server tag timeline, or null when the user has none.
    /// </summary>
    Task<Timeline?> GetTagTimelineAsync(int userId, TimelineAccessType accessType, CancellationToken cancellationToken = default);
}
