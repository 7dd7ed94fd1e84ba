/*
 * Integration tests against a TestServer for two background startup services. One checks that a
 * user's first request writes a settings file marking the current release notes as seen, and that
 * saving users writes no such file in the cases tested. The other seeds users and teams with the
 * primary-team service stopped, then checks that primary teams get set, follow a membership
 * change, and freeze once that service stops.
 */
using Oblatix.CyveTor.Server.PrimaryTeams;
using Oblatix.CyveTor.Server.WhatsNew;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Tests;

public class WhatsNewAndPrimaryTeamTests
{
    [Fact]
    public async Task ANewAccountHasTheCurrentReleaseNotesMarkedAsSeen()
    {
        using var server = new TestServer();
        await server.Client(@"DOMAIN\admin").GetAsync("ui-api/license");
        var userFile = Path.Combine(server.DataFolder, "settings.user.1.json");
        // The file appears in the background after the request, so the test polls it with a limit
        // of 5 instead of reading it at once.
        Assert.True(await TestServer.EventuallyAsync(() => Task.FromResult(File.Exists(userFile)), 5));
        Assert.Contains("\"seenVersion\": \"2026.3\"", File.ReadAllText(userFile));

        // With the file gone, any settings file found at the end must come from renaming the admin
        // or from adding ben below.
        File.Delete(userFile);
        var users = server.Get<IUserDatabase>();
        var admin = (await users.GetUserAsync(1))!;
        await users.SaveAsync(admin.Update("DOMAIN\\administrator", "Admin", admin.UserKey));

        await server.Get<IEnumerable<IStartupService>>().OfType<WhatsNewStartupService>().Single().StopAsync(default);
        // The what's-new service is stopped, so ben's new account must get no file; the fixed
        // delay gives any late write time to appear.
        await users.SaveAsync(ServerUser.CreateNew("Windows", "ben", @"DOMAIN\ben", "Ben", null, null, null, null, null, 0, null));
        await Task.Delay(500);
        Assert.Empty(Directory.GetFiles(server.DataFolder, "settings.user.*"));
    }

    [Fact]
    public async Task PrimaryTeamsAreKeptUpToDate()
    {
        using var server = new TestServer();
        // The data is put in while the updater is stopped, so only the next start can set the teams.
        await server.Get<IEnumerable<IStartupService>>().OfType<PrimaryTeamsStartupService>().Single().StopAsync(default);
        var users = server.Get<IUserDatabase>();
        var anna = await users.SaveAsync(ServerUser.CreateNew("Windows", "anna", @"DOMAIN\anna", "Anna", null, null, null, null, null, 0, null));
        var ben = await users.SaveAsync(ServerUser.CreateNew("Windows", "ben", @"DOMAIN\ben", "Ben", null, null, null, null, null, 0, null));
        var teams = server.Get<TeamDatabase>();
        await teams.SaveAsync(new Team(0, "Remote office", [new TeamMember(anna.UserId, 5)]));
        var plain = await teams.SaveAsync(new Team(0, "Plain", [new TeamMember(anna.UserId, null), new TeamMember(ben.UserId, null)]));
        await teams.SaveAsync(new Team(0, "Support", [new TeamMember(ben.UserId, null)]));
        server.Stop();

        async Task<(int?, int?)> PrimaryTeams() =>
            ((await server.Get<IUserDatabase>().GetUserAsync(anna.UserId))!.PrimaryTeamId, (await server.Get<IUserDatabase>().GetUserAsync(ben.UserId))!.PrimaryTeamId);

        // The expected ids follow save order, so 2 is Plain and 3 is Support.
        Assert.True(await TestServer.EventuallyAsync(async () => await PrimaryTeams() == (2, 2), 15));

        await server.Get<TeamDatabase>().SaveAsync(plain with { Members = [new TeamMember(anna.UserId, null)] });
        // Once ben leaves Plain, his primary team moves to Support, while anna keeps Plain.
        Assert.True(await TestServer.EventuallyAsync(async () => await PrimaryTeams() == (2, 3), 3));

        await server.Get<IEnumerable<IStartupService>>().OfType<PrimaryTeamsStartupService>().Single().StopAsync(default);
        await server.Get<TeamDatabase>().SaveAsync(plain with { Members = [] });
        // This is a plain wait instead of polling, because the check is that nothing changes while
        // the service is stopped.
        await Task.Delay(1500);
        Assert.Equal((2, 3), await PrimaryTeams());
    }
}
