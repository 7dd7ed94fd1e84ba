/*
 * Tests the endpoints for the caller's own timelines. Timelines and activities are written
 * straight to the document database, then listed and merged through HTTP. The merge result is read
 * back through ITimelineService. The trial is applied first so that more than one account can sign
 * in.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Models;

namespace CyveTor.Tests;

public class MyTimelinesTests
{
    [Fact]
    public async Task ListsTheUsersTimelinesAndMergesOneIntoTheServerTagTimeline()
    {
        using var server = new TestServer();
        await server.ApplyTrialAsync();
        var documents = server.Get<DocumentDatabase>();
        // Midnight at +01:00; the activities below run from 09:00 to 10:00 and from 09:30 to 11:00
        // on this day.
        var day = new DateTimeOffset(2026, 12, 10, 0, 0, 0, TimeSpan.FromHours(1));
        // tags-1 has no device name and is the timeline the merge writes into; laptop-1 carries a
        // device name.
        await documents.SaveAsync(new Timeline { TimelineKey = "tags-1", OwnerId = 1, SchemaName = "Tags", PublishKey = "p1" });
        await documents.SaveAsync(new Timeline { TimelineKey = "laptop-1", OwnerId = 1, SchemaName = "Tags", PublishKey = "p2", DeviceDisplayName = "Laptop" });
        await documents.SaveAsync(new ActivityReportActivity { TimelineKey = "tags-1", Name = "Acme|Website", StartTime = day.AddHours(9), EndTime = day.AddHours(10) });
        await documents.SaveAsync(new ActivityReportActivity { TimelineKey = "laptop-1", Name = "Acme|Support", StartTime = day.AddHours(9.5), EndTime = day.AddHours(11) });
        var admin = server.Client(@"DOMAIN\admin");

        // Rows are keyed by timelineKey, so the asserts do not depend on list order.
        var rows = JArray.Parse(await admin.GetStringAsync("ui-api/myTimelines")).ToDictionary(r => r.Value<string>("timelineKey")!);
        // The tag timeline without a device can be neither deleted nor merged.
        Assert.Equal((false, false), (rows["tags-1"].Value<bool>("canDelete"), rows["tags-1"].Value<bool>("canMerge")));
        Assert.Equal((true, true), (rows["laptop-1"].Value<bool>("canDelete"), rows["laptop-1"].Value<bool>("canMerge")));

        // Merging laptop-1 moves its activities into tags-1 and removes laptop-1.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("ui-api/myTimelines/laptop-1/merge", null)).StatusCode);
        var timelines = server.Get<ITimelineService>();
        Assert.Null(await timelines.GetTimelineAsync("laptop-1"));
        // Before the merge, Support overlapped Website from 09:30 to 10:00. After it, Support
        // starts at 10:00 and keeps its end at 11:00.
        var merged = (await timelines.GetActivitiesAsync("tags-1")).OrderBy(a => a.StartTime).Select(a => (a.Name, a.StartTime, a.EndTime));
        // The imported activity fills only the time the tag timeline had not tagged.
        Assert.Equal([("Acme|Website", day.AddHours(9), day.AddHours(10)), ("Acme|Support", day.AddHours(10), day.AddHours(11))], merged);
        // The merge is recorded as a single change on the target timeline.
        Assert.Equal(1, (await timelines.GetTimelineAsync("tags-1"))!.LastChangeId);

        // The target can't be merged into itself (400); an unknown key gives 404; an account
        // without the rights gets 403.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("ui-api/myTimelines/tags-1/merge", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync("ui-api/myTimelines/unknown/merge", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client(@"DOMAIN\user").PostAsync("ui-api/myTimelines/tags-1/merge", null)).StatusCode);
    }
}
