/*
 * Tests the setup and email settings endpoints and the helpers that convert legacy server
 * settings. Most tests write settings.json while the host is stopped, then start it by making a
 * request and read back what the endpoints report. User checks are run under different
 * authentication types to show how each type answers.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.UserSettings.Dto;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Tests;

public class SetupTests
{
    /// <summary>
    /// The doubled backslash is a JSON escape inside the raw string, so the parsed username is
    /// DOMAIN\tracker.
    /// </summary>
    private const string Deployment = """{"deploymentContent": {"server": {"url": "https://cyvetor.example", "username": "DOMAIN\\tracker", "password": "pw"}}}""";

    [Fact]
    public async Task ReturnsTheStoredDeploymentSettingsOrNotFound()
    {
        using var server = new TestServer();
        // With no deployment settings stored, GET answers 404. The host is stopped so the file can
        // be written before the next start.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client(@"DOMAIN\admin").GetAsync("ui-api/setup")).StatusCode);
        server.Stop();

        server.WriteSettings(Deployment);
        // The endpoint returns the deploymentContent object itself, so "server" is at the top
        // level.
        var content = JObject.Parse(await server.Client(@"DOMAIN\admin").GetStringAsync("ui-api/setup"));
        Assert.Equal("https://cyvetor.example", content["server"]!.Value<string>("url"));
    }

    [Fact]
    public async Task DownloadsTheTrackerSettingsFile()
    {
        using var server = new TestServer();
        // A POST with no body asks for the settings file to download.
        var response = await server.Client(@"DOMAIN\admin").PostAsync("ui-api/setup", null);

        // The header is read from the content headers when present, otherwise from the response
        // headers.
        Assert.Equal("attachment; filename=CyveTorTrackerSettings.json", response.Content.Headers.ContentDisposition?.ToString() ?? string.Join("", response.Headers.GetValues("Content-Disposition")));
        var text = await response.Content.ReadAsStringAsync();
        Assert.Equal("""{"server":{"url":"http://localhost"},"_override":"forbid"}""", JObject.Parse(text).ToString(Newtonsoft.Json.Formatting.None));
    }

    [Fact]
    public async Task ChecksLocalAccountsUnderCyveTorSignIn()
    {
        // Authentication type CyveTor means local e-mail accounts.
        using var server = new TestServer(("Authentication:Type", "CyveTor"));
        await server.ApplyTrialAsync();
        var users = server.Get<UserService>();
        // Both accounts start locked; only anna is unlocked below and so gets a password.
        await users.CreateUserAsync(new CyveTorUser("anna@example.com", "Anna", lockSecret: "s1"));
        await users.CreateUserAsync(new CyveTorUser("ben@example.com", "Ben", lockSecret: "s2"));
        await users.UnlockUserAsync(new CyveTorUser("anna@example.com", password: "pw", token: "t", cookieSecret: "c", lockSecret: "s1"));
        var admin = server.Client(@"DOMAIN\admin");

        Assert.Equal("Valid", await CheckUser(admin, "Anna@Example.com"));
        // Ben exists but is still locked with no password, which gives InvalidPassword rather than
        // Invalid.
        Assert.Equal("InvalidPassword", await CheckUser(admin, "ben@example.com"));
        // Unknown and empty names both give Invalid.
        Assert.Equal("Invalid", await CheckUser(admin, "carl@example.com"));
        Assert.Equal("Invalid", await CheckUser(admin, ""));
    }

    [Fact]
    public async Task WindowsAccountsCannotBeCheckedWithoutADirectoryAndMultiMethodHasNoCheck()
    {
        using var windows = new TestServer();
        windows.WriteSettings(Deployment);
        var admin = windows.Client(@"DOMAIN\admin");
        // Without a directory to ask, Windows accounts are Invalid whether or not the domain is
        // given.
        Assert.Equal("Invalid", await CheckUser(admin, @"DOMAIN\tracker"));
        Assert.Equal("Invalid", await CheckUser(admin, "tracker"));

        using var multiMethod = new TestServer(("Authentication:Type", "MultiMethod"));
        var response = await multiMethod.Client(@"DOMAIN\admin").PostAsJsonAsync("ui-api/setup/checkUser", new { clientUsername = "x" });
        // Under MultiMethod the check endpoint answers 404.
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task TheEmailModelShowsTheStoredSmtpSettingsWithAMaskedPassword()
    {
        using var server = new TestServer();
        // With no email section, mailing reports as disabled.
        var empty = JObject.Parse(await server.Client(@"DOMAIN\admin").GetStringAsync("ui-api/settings/email"));
        Assert.False(empty.Value<bool>("mailingEnabled"));
        server.Stop();

        server.WriteSettings("""{"email": {"hostName": "smtp.example", "port": 2525, "fromAddress": "reports@example.com", "fromName": "Reports", "username": "mailer", "password": "secret"}}""");
        var model = JObject.Parse(await server.Client(@"DOMAIN\admin").GetStringAsync("ui-api/settings/email"));
        Assert.True(model.Value<bool>("mailingEnabled"));
        // Stored fields are renamed in the model: fromName becomes fromMail and fromAddress
        // becomes fromMailAddress. The password is masked as nine x's, and a username turns
        // authEnabled on.
        Assert.Equal(("smtp.example", 2525, "Reports", "reports@example.com", "mailer", "xxxxxxxxx", true),
            (model.Value<string>("hostName"), model.Value<int>("port"), model.Value<string>("fromMail"), model.Value<string>("fromMailAddress"),
                model.Value<string>("username"), model.Value<string>("password"), model.Value<bool>("authEnabled")));
    }

    [Fact]
    public void LegacyServerSettingsConvertBothWays()
    {
        // One timeline is kept on the device and one on the server, so both kinds of home are
        // converted.
        var legacy = new CyveTorSettingsServer
        {
            Url = "https://cyvetor.example", Username = "u", Password = "p", PublishScreenshots = true,
            PublishedTimelines = [new CyveTorSettingsServerPublishedTimeline { TimelineType = "Apps", TimelineHome = "device" }, new() { TimelineType = "Tags", TimelineHome = "server" }]
        };

        // Id takes the url and the type is Windows. The second argument, 60, gives a null
        // SyncInterval.
        var server = SettingsServer.CreateServerDtoFromLegacy(legacy, 60);
        Assert.Equal(("https://cyvetor.example", "Windows", null), (server.Id, server.AuthenticationType, server.SyncInterval));
        // A "device" home becomes null; "server" is kept.
        Assert.Equal(new string?[] { null, "server" }, server.Timelines.Select(t => t.Home));
        // Any interval other than 60, such as 120, is stored as given.
        Assert.Equal(120, SettingsServer.CreateServerDtoFromLegacy(legacy, 120).SyncInterval);

        var back = SettingsServer.CreateCyveTorSettingsServerFromJsonServer(server);
        Assert.Equal(("u", "p", true), (back.Username, back.Password, back.PublishScreenshots));
        // A null home converts back to null, not to "device".
        Assert.Equal(new string?[] { null, "server" }, back.PublishedTimelines!.Select(t => t.TimelineHome));
        // A null server converts to null.
        Assert.Null(SettingsServer.CreateCyveTorSettingsServerFromJsonServer(null));
    }

    private static async Task<string> CheckUser(HttpClient client, string username)
    {
        // updateClientPassword is false, so only the check is asked for.
        var response = await client.PostAsJsonAsync("ui-api/setup/checkUser", new { clientUsername = username, updateClientPassword = false });
        // The result is a JSON string, so its quotes are trimmed to leave the bare value.
        return (await response.Content.ReadAsStringAsync()).Trim('"');
    }
}
