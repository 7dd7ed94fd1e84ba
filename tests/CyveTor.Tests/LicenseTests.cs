/*
 * Exercises the licence endpoints over HTTP on a fresh TestServer: reading the current licence,
 * checking a name and key, and applying a trial or a licence. It also covers how the licence
 * limits which accounts are let in and which operations they may call. Each client sends its
 * account in a request header, and data lives in the server's own temporary folder, so every test
 * starts with no licence and no users.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Tests;

public class LicenseTests
{
    [Fact]
    public async Task ShowsChecksAndAppliesTheTrialButNoMadeUpLicence()
    {
        using var server = new TestServer();
        var admin = server.Client(@"DOMAIN\admin");

        // A new data folder holds no licence, so reading it answers 204 No Content instead of an
        // empty object.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("ui-api/license")).StatusCode);
        // An empty name and key give "Invalid" in the body, not an HTTP error status.
        Assert.Equal("Invalid", (await Check(admin, "", "")).Value<string>("errorMessage"));
        Assert.Equal("Invalid", (await Check(admin, "Acme", "QRST-UVWX-YZ23")).Value<string>("errorMessage"));

        (await admin.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        // After the trial is applied, the GET returns a JSON body that can be parsed.
        var trial = JObject.Parse(await admin.GetStringAsync("ui-api/license"));
        Assert.Equal("trial", trial.Value<string>("licenseType"));
        // The trial licenses five users.
        Assert.Equal(5, trial.Value<int>("quantity"));

        (await admin.PostAsJsonAsync("ui-api/license", new { licenseType = "unknown", licenseName = "x", licenseKey = "y" })).EnsureSuccessStatusCode();
        // The post with an unknown type succeeded, yet the stored licence is still the trial.
        Assert.Equal("trial", JObject.Parse(await admin.GetStringAsync("ui-api/license")).Value<string>("licenseType"));

        // A licence that does not validate is stored, but reads back as no licence at all.
        (await admin.PostAsJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "Acme", licenseKey = "QRST-UVWX-YZ23" })).EnsureSuccessStatusCode();
        // The licence that failed validation leaves GET answering 204, as if nothing were applied.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("ui-api/license")).StatusCode);
        // The stored text joins name and key with " - " in settings.json.
        Assert.Contains("Acme - QRST-UVWX-YZ23", File.ReadAllText(Path.Combine(server.DataFolder, "settings.json")));
    }

    [Fact]
    public async Task UsersBeyondTheLicensedCountAreStoredArchivedAndRefused()
    {
        using var server = new TestServer();
        // Admin's request comes first on an unlicensed server and is let in.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client(@"DOMAIN\admin").GetAsync("ui-api/license")).StatusCode);

        // With no licence, bob is over the allowed count: he is refused with 401, yet his account
        // is still saved.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(@"DOMAIN\bob").GetAsync("ui-api/license")).StatusCode);
        var bob = (await server.Get<IUserDatabase>().GetAllUsersAsync()).Single(u => u.Username == @"DOMAIN\bob");
        // The refused account is stored as archived, not dropped.
        Assert.True(bob.Archived);
    }

    [Fact]
    public async Task AUserWithoutTheLicenceOperationIsRefused()
    {
        using var server = new TestServer();
        // With the trial applied, "user" fits within five accounts. The 403 answers below then
        // come from lacking the licence operation, not from the user count.
        await server.ApplyTrialAsync();
        var user = server.Client(@"DOMAIN\user");

        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("ui-api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("ui-api/license/check?licenseName=a&licenseKey=b")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).StatusCode);
    }

    /// <summary>
    /// Both values are escaped, so empty strings still give the parameters
    /// "licenseName=&amp;licenseKey=".
    /// </summary>
    private static async Task<JObject> Check(HttpClient client, string name, string key) =>
        JObject.Parse(await client.GetStringAsync($"ui-api/license/check?licenseName={Uri.EscapeDataString(name)}&licenseKey={Uri.EscapeDataString(key)}"));
}
