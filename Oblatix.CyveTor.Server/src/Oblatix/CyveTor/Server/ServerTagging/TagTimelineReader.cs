using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Models;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.ServerTagging;

/// <summary>
/// Finds a user's server tag timeline: the user's timeline of the tag schema without a device. Both
/// access types read the same timeline; writers lock it themselves.
/// </summary>
public class TagTimelineReader(ITimelineService timelineService) : ITagTimelineReader
{
    public async Task<Timeline?> GetTagTimelineAsync(int userId, TimelineAccessType accessType, CancellationToken cancellationToken = default) =>
        (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        .FirstOrDefault(t => t.OwnerId == userId && t.IsServerTagTimeline);
}
