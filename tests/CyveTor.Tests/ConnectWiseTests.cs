/*
 * Runs the ConnectWise PSA plug-in inside a TestServer against the ConnectWiseStandIn HTTP app,
 * which serves the JSON that Data() builds. The tests reach the plug-in's services through
 * PluginServiceProvider under PluginId and read the result back through ITagCombinationStore. They
 * check three paths: the first load that runs in the background once settings are written, the
 * full and last-hour updates that follow it, and the cases where the key is refused or no
 * connection is set. Changes are made between update calls by rewriting the served JSON file
 * through StandIn.Write.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Connectwise.Client;
using ConnectWiseServer;
using CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Tests;

public class ConnectWiseTests
{
    private const string PluginId = "connectwise-psa";
    /// <summary>
    /// Set once and shared by every test in the class, so every date in Data() is an offset from
    /// the same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public async Task BackgroundStartStoresEveryItemAndLaterUpdatesSaveOnlyChanges()
    {
        var data = Data();
        await using var standIn = await StandIn.StartAsync(data);
        using var server = new TestServer();
        // The key is encrypted with the server's own IEncryptor because the settings hold it
        // encrypted; its plain text equals the privateKey given in Data().
        var privateKey = server.Get<IEncryptor>().Encrypt("private-key");
        server.Stop();
        server.WriteSettings(new JsonObject { ["connectWise"] = Connection(standIn.Url, privateKey) }.ToJsonString());

        var store = Plugin<ITagCombinationStore>(server);
        // Waits for the background start to store the first list. Tickets 2 and 4 are missing from
        // the expected tags because they closed 400 and 90 days ago, while ticket 5, closed two
        // days ago, stays.
        Assert.True(await TestServer.EventuallyAsync(async () => await store.GetAsync() != null, 10));
        var stored = await store.GetAsync();
        Assert.Equal(["Acme|Website|1: Plan", "Acme|Website|3: Fix login", "Acme|Help desk|5: Printer", "Training", "Travel"], Tags(stored));
        // The third value of each custom data entry matches the owner id set through Item: 7 for
        // ticket 3, 8 for ticket 5, and null where no owner was given.
        Assert.Equal(
            [new(1, TicketType.ProjectTicket, null), new(3, TicketType.ProjectTicket, 7), new(5, TicketType.ServiceTicket, 8), new(1, TicketType.ChargeCode, null), new(9, TicketType.ChargeCode, null)],
            stored.TagCombinations.Select(t => JsonSerializer.Deserialize<ConnectWiseTagCombinationCustomData>(t.CustomData, JsonOptions.Default)));
        Assert.Matches("^\"[A-Za-z0-9+/]+=*\"$", stored.ETag);

        var updater = Plugin<ConnectWiseTagCombinationsUpdater>(server);
        // A full update over unchanged data must leave the stored list's timestamp as it was,
        // which shows that nothing was saved.
        var timestamp = (await server.Get<TagCombinationListDatabase>().GetAsync(PluginId))!.Timestamp;
        await RunFullUpdateAsync(updater);
        Assert.Equal(timestamp, (await server.Get<TagCombinationListDatabase>().GetAsync(PluginId))!.Timestamp);

        // Ticket 3 changes and ticket 5 leaves: the last-hour update keeps what it did not hear of,
        // the full update drops it.
        data["projectTickets"]![0]!["summary"] = "Fix login page";
        // lastUpdated moves to now so that the last-hour update picks the ticket up; index 0 of
        // serviceTickets is ticket 5.
        data["projectTickets"]![0]!["lastUpdated"] = DateTimeOffset.UtcNow;
        data["serviceTickets"]!.AsArray().RemoveAt(0);
        standIn.Write(data);
        await updater.UpdateConnectWisePsaForLastHourAsync();
        Assert.Equal(["Acme|Website|1: Plan", "Acme|Website|3: Fix login page", "Acme|Help desk|5: Printer", "Training", "Travel"], Tags(await store.GetAsync()));
        await RunFullUpdateAsync(updater);
        Assert.Equal(["Acme|Website|1: Plan", "Acme|Website|3: Fix login page", "Training", "Travel"], Tags(await store.GetAsync()));
    }

    [Fact]
    public async Task WrongPrivateKeyIsLoggedForTheUserAndNothingIsStored()
    {
        await using var standIn = await StandIn.StartAsync(Data());
        using var server = new TestServer(("Multitenancy:Enabled", "true"));
        await server.Client(@"DOMAIN\admin").GetAsync("ui-api/license");
        var user = Assert.Single(await server.Get<IUserDatabase>().GetAllUsersAsync());
        using (var settings = await server.Get<GlobalAppSettings>().GetUpdaterAsync(SettingsScopes.User(user.UserId)))
        {
            settings.Update("connectWise", Connection(standIn.Url, server.Get<IEncryptor>().Encrypt("wrong-key")));
            await settings.CommitAsync();
        }
        // The collector is added while the server runs; every logger it hands out records only the
        // level and exception of each entry.
        var logs = new LogCollector();
        server.Get<ILoggerFactory>().AddProvider(logs);

        await RunFullUpdateAsync(Plugin<ConnectWiseTagCombinationsUpdater>(server));

        // The encrypted "wrong-key" differs from the privateKey in Data(), and the refused call is
        // expected to be logged as a warning carrying an ApiException with status 401.
        Assert.Contains(logs.Entries, e => e is (LogLevel.Warning, ApiException { ErrorCode: 401 }));
        // No StoredTagCombinationList document may exist in any scope after the refused call.
        Assert.Empty(await server.Get<DocumentDatabase>().GetMetadataAsync("StoredTagCombinationList", DocumentQuery.All).ToArrayAsync());
    }

    [Fact]
    public async Task WithoutConnectWiseSettingsNothingIsStored()
    {
        using var server = new TestServer();
        var updater = Plugin<ConnectWiseTagCombinationsUpdater>(server);

        // All three entry points run without a connectWise setting, and none of them may store a
        // list.
        await RunFullUpdateAsync(updater);
        await updater.UpdateConnectWisePsaForLastHourAsync();
        await updater.InitStoredTagCombinationForTenantAsync();

        Assert.Null(await Plugin<ITagCombinationStore>(server).GetAsync());
    }

    /// <summary>
    /// Plug-in services come from the container kept under PluginId, not from the server's own
    /// container.
    /// </summary>
    private static T Plugin<T>(TestServer server) where T : notnull =>
        server.Get<PluginServiceProvider>().GetServices(PluginId).GetRequiredService<T>();

    /// <summary>
    /// The full update skips a call made while the background start runs it.
    /// </summary>
    private static async Task RunFullUpdateAsync(ConnectWiseTagCombinationsUpdater updater)
    {
        // A false result means the call was skipped, so the call is repeated every 50 ms until a
        // run completes.
        while (!await updater.UpdateConnectWiseDataAsync())
            await Task.Delay(50);
    }

    /// <summary>
    /// Joins each combination's tags with '|'; for example, Acme, Website and "1: Plan" give
    /// "Acme|Website|1: Plan". stored must not be null.
    /// </summary>
    private static string[] Tags(StoredTagCombinations? stored) => stored!.TagCombinations.Select(t => string.Join('|', t.Tags)).ToArray();

    /// <summary>
    /// The keys mirror the Configuration properties the client reads; privateKey is passed in
    /// already encrypted.
    /// </summary>
    private static JsonObject Connection(string url, string privateKey) => new()
    {
        ["siteUrl"] = url, ["companyId"] = "acme", ["publicKey"] = "public-key", ["privateKey"] = privateKey, ["clientId"] = "cyvetor"
    };

    /// <summary>
    /// Open, recently closed and long closed tickets (left out), one changed a minute ago.
    /// </summary>
    private static JsonObject Data() => new()
    {
        ["companyId"] = "acme", ["publicKey"] = "public-key", ["privateKey"] = "private-key", ["clientId"] = "cyvetor",
        ["projectTickets"] = new JsonArray(
            Item(3, "Fix login", Now.AddDays(-2), null, ("project", "Website"), ("owner", 7)),
            Item(1, "Plan", Now.AddMinutes(-1), null, ("project", "Website")),
            Item(2, "Old", Now.AddDays(-400), Now.AddDays(-400), ("project", "Website"))),
        ["serviceTickets"] = new JsonArray(
            Item(5, "Printer", Now.AddDays(-2), Now.AddDays(-2), ("board", "Help desk"), ("owner", 8)),
            Item(4, "Old", Now.AddDays(-90), Now.AddDays(-90), ("board", "Help desk"))),
        ["chargeCodes"] = new JsonArray(
            new JsonObject { ["id"] = 9, ["name"] = "Travel", ["lastUpdated"] = Now.AddDays(-9) },
            new JsonObject { ["id"] = 1, ["name"] = "Training", ["lastUpdated"] = Now.AddDays(-9) })
    };

    /// <summary>
    /// Builds one ticket in the API's JSON shape with company Acme; a null closed date means the
    /// ticket is open. A reference becomes an object with an id when its value is an int (owner 7)
    /// and with a name otherwise (project "Website").
    /// </summary>
    private static JsonObject Item(int id, string summary, DateTimeOffset updated, DateTimeOffset? closed, params (string Name, object Value)[] references)
    {
        var item = new JsonObject
        {
            ["id"] = id, ["summary"] = summary, ["company"] = new JsonObject { ["name"] = "Acme" }, ["lastUpdated"] = updated, ["closedDate"] = closed
        };
        foreach (var (name, value) in references)
            item[name] = value is int referenceId ? new JsonObject { ["id"] = referenceId } : new JsonObject { ["name"] = (string)value };
        return item;
    }

    private sealed class StandIn(WebApplication app, string file) : IAsyncDisposable
    {
        /// <summary>
        /// Read after StartAsync, when the address carries the port that was picked for port 0.
        /// </summary>
        public string Url => app.Urls.First();

        public static async Task<StandIn> StartAsync(JsonObject data)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, data.ToJsonString());
            // Port 0 lets the system pick a free port; --data names the JSON file the app serves.
            var app = ConnectWiseStandIn.Create(["--urls", "http://127.0.0.1:0", "--data", file]);
            await app.StartAsync();
            return new StandIn(app, file);
        }

        /// <summary>
        /// Overwrites the file in place; the test relies on the next update call seeing the new
        /// content.
        /// </summary>
        public void Write(JsonObject data) => File.WriteAllText(file, data.ToJsonString());

        public async ValueTask DisposeAsync()
        {
            // The app is disposed before the file it reads is deleted.
            await app.DisposeAsync();
            File.Delete(file);
        }
    }

    private sealed class LogCollector : ILoggerProvider, ILogger
    {
        /// <summary>
        /// A concurrent queue is used because the plug-in may log from threads other than the
        /// test's.
        /// </summary>
        public ConcurrentQueue<(LogLevel, Exception?)> Entries { get; } = new();

        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level is recorded, so the warning in the key test is never filtered out.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Entries.Enqueue((logLevel, exception));

        public void Dispose() { }
    }
}
