/*
 * Checks that a client sending an account header is signed in on a new server, that a request
 * without one is refused, and that the created account is stored in cyvetor.db across a restart.
 */
using System.Net;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Tests;

public class SignInTests
{
    [Fact]
    public async Task SignedInAdministratorReachesTheLicensePageAndTheAccountSurvivesARestart()
    {
        using var server = new TestServer();

        var response = await server.Client(@"DOMAIN\admin").GetAsync("ui-api/license");
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        // Client(null) sends no user header, so the request is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(null).GetAsync("ui-api/license")).StatusCode);

        server.Stop();
        // Get starts the host again on the same folder, so the users come from the database file.
        var users = await server.Get<IUserDatabase>().GetAllUsersAsync();
        // Only the account that made the signed-in request exists; the anonymous request created
        // none.
        var admin = Assert.Single(users);
        Assert.Equal(@"DOMAIN\admin", admin.Username);
        Assert.True(File.Exists(Path.Combine(server.DataFolder, "cyvetor.db")));
    }
}
