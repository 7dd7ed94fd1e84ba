/*
 * Tests server services directly from the host's container rather than through HTTP. It covers
 * authorization server keys kept in settings.json across restarts, scope checks, and the WebCat
 * key with and without multitenancy. A final test runs a Kubernetes lock provider against a
 * separate local process that answers the pod list. Stop followed by Get restarts the host on the
 * same data folder, which is how persistence is checked.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Database.Locking;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.CyveTor.Shared.AppSettings;
using OpenIddict.Abstractions;

namespace CyveTor.Tests;

public class ServerServicesTests
{
    [Fact]
    public void AuthorizationServerKeysAreStoredEncryptedReloadedAndReplacedWhenDamaged()
    {
        // KeyIds starts the host again when it is stopped, so each call reads the keys the
        // provider loaded on that start.
        using var server = new TestServer();
        (string?, string?) KeyIds()
        {
            var keys = server.Get<MultiMethodCredentialProvider>().CredentialKeys;
            return (keys.EncryptionKey.KeyId, keys.SigningKey.KeyId);
        }
        // Stored reads the raw string kept under keys.authorizationServer in settings.json.
        string Stored() => JsonNode.Parse(File.ReadAllText(Path.Combine(server.DataFolder, "settings.json")))!["keys"]!["authorizationServer"]!.GetValue<string>();

        var first = KeyIds();
        // The stored value is not plain JSON, so the key material isn't kept as readable JSON.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => JsonDocument.Parse(Stored()));
        server.Stop();
        // After a restart the same key ids come back, so the keys were loaded from settings rather
        // than created again.
        Assert.Equal(first, KeyIds());

        server.Stop();
        // Settings are written while the host is stopped, and the value there can't be read as
        // keys.
        server.WriteSettings("""{"keys": {"authorizationServer": "damaged"}}""");
        // Unreadable keys are replaced by new ones on start instead of failing the host.
        Assert.NotEqual(first, KeyIds());
        // The replacement is written back over the unreadable value.
        Assert.NotEqual("damaged", Stored());
    }

    [Fact]
    public async Task ScopeRequirementNeedsTheScopeInTheSameCase()
    {
        using var server = new TestServer();
        var authorization = server.Get<IAuthorizationService>();
        // Each Authorize call builds a principal whose only claims are the given scopes, set
        // through OpenIddict's SetScopes.
        var requirement = new MultiMethodScopeRequirement("timelines.read");
        Task<AuthorizationResult> Authorize(params string[] scopes) =>
            authorization.AuthorizeAsync(new ClaimsPrincipal(new ClaimsIdentity("test")).SetScopes(scopes), null, requirement);

        Assert.True((await Authorize("profile", "timelines.read")).Succeeded);
        // A scope that differs from "timelines.read" only by case doesn't satisfy the requirement.
        Assert.False((await Authorize("Timelines.Read")).Succeeded);
        Assert.False((await Authorize()).Succeeded);
    }

    [Fact]
    public async Task TrialWebCatKeyIsTheSignedTagOfTheDayTheDatabaseWasSetUp()
    {
        using var server = new TestServer();
        // Before any licence there is no key.
        Assert.Null(await server.Get<IWebCatApiKeyProvider>().GetHashedApiKeyAsync());
        await server.ApplyTrialAsync();
        var tag = await server.Get<IWebCatApiKeyProvider>().GetHashedApiKeyAsync();
        // The key read after a restart is compared with this one, so it must be rebuilt the same
        // way or stored.
        server.Stop();

        Assert.Equal(tag, await server.Get<IWebCatApiKeyProvider>().GetHashedApiKeyAsync());
        // The key has two dot-separated Base64 parts.
        var parts = tag!.Split('.');
        // The first part decodes to a 32-bit day number (days since 1 January of year 1), which
        // must be today's UTC date.
        Assert.Equal(DateOnly.FromDateTime(DateTime.UtcNow).DayNumber, BitConverter.ToInt32(Convert.FromBase64String(parts[0])));
        // The second part decodes to exactly 32 bytes.
        Assert.Equal(32, Convert.FromBase64String(parts[1]).Length);
    }

    [Fact]
    public async Task CloudWebCatKeyFollowsTheSettings()
    {
        // With multitenancy on, the key is taken from settings.
        using var server = new TestServer(("Multitenancy:Enabled", "true"));
        server.WriteSettings("""{"automaticCategoryAssignment": {"apiKey": "first"}}""");
        var provider = server.Get<IWebCatApiKeyProvider>();
        Assert.Equal("first", await provider.GetHashedApiKeyAsync());

        // The updater is disposed only after CommitAsync, so the new value is stored before the
        // scope closes.
        using (var updater = await server.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("automaticCategoryAssignment.apiKey", "second");
            await updater.CommitAsync();
        }
        // The provider already created returns the committed value without a restart.
        Assert.Equal("second", await provider.GetHashedApiKeyAsync());
    }

    [Fact]
    public async Task KubernetesLockIsOwnedByItsPodAndAliveWhileThatPodRuns()
    {
        // The temporary folder becomes HOME later, and the original HOME is kept for restoring.
        var folder = Directory.CreateTempSubdirectory("cyvetor-k8s").FullName;
        var home = Environment.GetEnvironmentVariable("HOME");
        var pods = Path.Combine(folder, "pods.json");
        // web-1 is running and web-2 has finished, so only web-1 should count as a live owner.
        File.WriteAllText(pods, """
            [{"metadata": {"name": "web-1"}, "status": {"phase": "Running"}},
             {"metadata": {"name": "web-2"}, "status": {"phase": "Succeeded"}}]
            """);
        // Binding to port 0 lets the system choose a free port. The listener is stopped at once so
        // that the child process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The stand-in is built beside the tests (same configuration), see the project reference.
        var standInDll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "CyveTor.Tests"), Path.Combine("stubs", "KubernetesApiServer")), "KubernetesApiServer.dll");
        // The process serves the pod list from pods.json at the chosen URL.
        using var standIn = Process.Start("dotnet", [standInDll, "--urls", url, "--pods", pods, "--Logging:LogLevel:Default=Warning"]);
        try
        {
            using var http = new HttpClient();
            // Retries up to 100 times, 200 ms apart (about 20 seconds), until the pod endpoint
            // answers. After that the exception filter lets the failure escape.
            for (var i = 0; ; i++)
            {
                try { (await http.GetAsync(url + "/api/v1/pods")).EnsureSuccessStatusCode(); break; }
                catch (HttpRequestException) when (i < 100) { await Task.Delay(200); }
            }
            // Outside a cluster the client reads $HOME/.kube/config.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, ".kube")).FullName, "config"), $"""
                apiVersion: v1
                kind: Config
                clusters:
                - name: stand-in
                  cluster:
                    server: {url}
                contexts:
                - name: stand-in
                  context:
                    cluster: stand-in
                current-context: stand-in
                """);
            // HOME is changed only after the config file is written, so the client finds the
            // config under the temporary folder.
            Environment.SetEnvironmentVariable("HOME", folder);

            var provider = new KubernetesDatabaseLockProvider(new KubernetesApi());
            // LockOf builds a lock owned by the named pod, in the same serialized form the
            // provider reads.
            string LockOf(string pod) => JsonConvert.SerializeObject(new KubernetesDatabaseLockDto { PodName = pod });
            // A lock the provider creates itself is reported as its own, while one naming web-1 is
            // not.
            Assert.True(provider.IsLockOwnedByMe(provider.CreateLock()));
            Assert.False(provider.IsLockOwnedByMe(LockOf("web-1")));
            // Running means alive; a finished pod or one missing from the list means not alive.
            Assert.True(await provider.IsLockOwnerAliveAsync(LockOf("web-1")));
            Assert.False(await provider.IsLockOwnerAliveAsync(LockOf("web-2")));
            Assert.False(await provider.IsLockOwnerAliveAsync(LockOf("web-3")));
        }
        finally
        {
            // HOME is restored, the process killed and the folder deleted even when an assert
            // fails.
            Environment.SetEnvironmentVariable("HOME", home);
            standIn.Kill();
            Directory.Delete(folder, true);
        }
    }
}
