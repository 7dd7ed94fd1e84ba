/*
 * Lists the signed-in user's timelines for the admin settings page and merges one of them into the
 * owner's server tag timeline. The controller builds the list itself and hands merging to
 * MyTimelinesControllerService, which MyTimelinesModule registers with Autofac. A merge imports
 * the source's tags into the server tag timeline while holding that timeline's update lock. It
 * then deletes the source under the source's own lock, so the two timelines are never locked at
 * the same time.
 */
using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Timelines.Models;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService
{
    private readonly ITimelineService _timelineService;
    private readonly ITagTimelineReader _tagTimelineReader;
    private readonly TagImportService _tagImportService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public MyTimelinesControllerService(ITimelineService timelineService, ITagTimelineReader tagTimelineReader, TagImportService tagImportService, TimelineLockService timelineLockService, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _tagTimelineReader = tagTimelineReader;
        _tagImportService = tagImportService;
        _timelineLockService = timelineLockService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    /// <summary>
    /// Requires MixedSettingsModify, then checks in order that the source exists, that its owner
    /// has a server tag timeline opened read-write, and that the two differ; without the last check
    /// the tag timeline would be imported onto itself and then deleted.
    /// </summary>
    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.MixedSettingsModify);
        var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, cancellationToken).ConfigureAwait(false);
        if (sourceTimeline == null)
            throw new NotFoundException(@$"Timeline {sourceTimelineKey} not found!");
        // The target is looked up by the source's owner, not by the caller, so the tags always
        // land in the owner's server tag timeline.
        var serverTagTimeline = await _tagTimelineReader.GetTagTimelineAsync(sourceTimeline.OwnerId, TimelineAccessType.ReadWrite, cancellationToken).ConfigureAwait(false);
        if (serverTagTimeline == null)
            throw new OperationValidationException($@"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
            throw new OperationValidationException($"Cannot merge same timeline!");
        // Each lock waits up to 10 seconds. The import lock is released before the source is
        // locked, and the delete runs only after the import returns without throwing, so a failed
        // import leaves the source in place.
        using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.MergingAdvanced, cancellationToken).ConfigureAwait(false);
        using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", systemEnvironment: null, cancellationToken).ConfigureAwait(false);
    }
}

public class MyTimelinesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // All resolutions within one lifetime scope share a single instance of the service.
        builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
    }
}

/// <summary>
/// The signed-in user's timelines, and merging one of them into the user's server tag timeline.
/// </summary>
[Route("ui-api/myTimelines")]
public class MyTimelinesController(
    MyTimelinesControllerService myTimelinesControllerService,
    ITimelineService timelineService,
    ITagTimelineReader tagTimelineReader,
    IUserAccessor userAccessor,
    IAuthorizationTokenAccessor authorizationTokenAccessor) : Controller
{
    /// <summary>
    /// The server tag timeline can be neither deleted nor merged; other tag timelines can be merged
    /// into it when it exists.
    /// </summary>
    [Authorize]
    [HttpGet]
    public async Task<TimelineViewModel[]> Get(CancellationToken cancellationToken)
    {
        var user = userAccessor.User.MustNotBeNull();
        // Read with Consumer access because only its key is used; when it is null, no row can be
        // merged and every owned row is deletable for a caller with modify rights.
        var tagTimeline = await tagTimelineReader.GetTagTimelineAsync(user.UserId, TimelineAccessType.Consumer, cancellationToken).ConfigureAwait(false);
        // Without MixedSettingsModify, every row has CanDelete and CanMerge false.
        var canModify = authorizationTokenAccessor.Token.IsAuthorized(Operation.MixedSettingsModify);
        // All timelines are loaded and filtered in memory to the user's own. A missing
        // LastChangeId shows as 0. For a caller with modify rights, a tag-schema timeline other
        // than the server tag timeline gets both flags, while a timeline with another schema can
        // only be deleted.
        return (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => t.OwnerId == user.UserId)
            .Select(t => new TimelineViewModel
            {
                Username = user.User.Username,
                TimelineKey = t.TimelineKey,
                SchemaName = t.SchemaName,
                DisplayName = t.DisplayName,
                UpdatedUtcTime = t.UpdatedUtcTime,
                CurrentChangeId = t.LastChangeId ?? 0,
                Version = t.Version,
                DeviceDisplayName = t.DeviceDisplayName,
                CanDelete = canModify && t.TimelineKey != tagTimeline?.TimelineKey,
                CanMerge = canModify && tagTimeline != null && t.TimelineKey != tagTimeline.TimelineKey && t.SchemaName == Timeline.TagSchemaName
            })
            .ToArray();
    }

    /// <summary>
    /// The permission check for merging happens inside the service, not here.
    /// </summary>
    [Authorize]
    [HttpPost("{timelineKey}/merge")]
    public Task Merge(string timelineKey, CancellationToken cancellationToken) =>
        myTimelinesControllerService.MergeTimelineIntoServerTagTimelineAsync(timelineKey, cancellationToken);
}
