/*
 * Tests the per-plug-in tag combination store. A test plug-in is registered through the
 * TestServer's ConfigureServices, and the store is resolved from that plug-in's service provider.
 * The tests cover saving, reading, deleting, persistence across a restart, separate lists per user
 * under multitenancy, single-run refresh, and refusal of a stale document update.
 */
using System.Data;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Oblatix.CyveTor.Shared.Users;

namespace CyveTor.Tests;

public class TagCombinationStoreTests
{
    /// <summary>
    /// The plug-in registers nothing; it exists so that "test-plugin" is a plug-in id to resolve a
    /// store for.
    /// </summary>
    private sealed class TestPlugin : IPlugin
    {
        public PluginSpec Spec { get; } = new("test-plugin", "Test plug-in");

        public void RegisterServices(IServiceCollection services)
        {
        }
    }

    /// <summary>
    /// Each server built here gets the test plug-in added as an IPlugin singleton.
    /// </summary>
    private static TestServer CreateServer(params (string, string?)[] settings) =>
        new(settings) { ConfigureServices = services => services.AddSingleton<IPlugin>(new TestPlugin()) };

    /// <summary>
    /// The store comes from the plug-in's own services, so it is tied to "test-plugin".
    /// </summary>
    private static ITagCombinationStore Store(TestServer server) =>
        server.Get<PluginServiceProvider>().GetServices("test-plugin").GetRequiredService<ITagCombinationStore>();

    /// <summary>
    /// List holds one combination, the fixed first tag followed by the given tag, and uses the tag
    /// in quotes as its ETag.
    /// </summary>
    private static StoredTagCombinations List(string tag) => new([new StoredTagCombination(["Acme", tag], "", "{}")], null, $"\"{tag}\"");

    [Fact]
    public async Task APluginsListIsSavedReadDeletedAndSurvivesARestart()
    {
        using var server = CreateServer();
        await Store(server).SaveAsync(List("Website"));
        // The second save replaces the first list rather than adding to it.
        await Store(server).SaveAsync(List("Support"));
        server.Stop();

        var store = Store(server);
        // After the restart only the second list is read back, together with its ETag.
        Assert.Equal(["Acme", "Support"], (await store.GetAsync())!.TagCombinations.Single().Tags);
        Assert.Equal("\"Support\"", await store.GetETagAsync());

        await store.DeleteAsync();
        Assert.Null(await store.GetAsync());
        // Once deleted, both the list and its ETag read as null.
        Assert.Null(await store.GetETagAsync());
    }

    [Fact]
    public async Task WithMultitenancyEachUserHasAListOfTheirOwn()
    {
        using var server = CreateServer(("Multitenancy:Enabled", "true"));
        await server.ApplyTrialAsync();
        var users = server.Get<IUserDatabase>();
        // Two Windows accounts are saved directly, each with its own id, to act as separate
        // tenants.
        var anna = await users.SaveAsync(ServerUser.CreateNew("Windows", "anna", @"DOMAIN\anna", "Anna", null, null, null, null, null, 0, null));
        var ben = await users.SaveAsync(ServerUser.CreateNew("Windows", "ben", @"DOMAIN\ben", "Ben", null, null, null, null, null, 0, null));

        // As runs the action inside a user context scope for the given user. The scope stays open
        // until the action has been awaited.
        async Task<T> As<T>(ServerUser user, Func<ITagCombinationStore, Task<T>> action)
        {
            using (server.Get<IUserContextScopeFactory>().Create(await server.Get<UserContextFactory>().CreateAsync(user)))
                return await action(Store(server));
        }

        await As(anna, async s => { await s.SaveAsync(List("Website")); return 0; });
        Assert.Equal("\"Website\"", await As(anna, s => s.GetETagAsync()));
        // Ben sees no list although anna saved one.
        Assert.Null(await As(ben, s => s.GetAsync()));
    }

    [Fact]
    public async Task RefreshesAtTheSameTimeRunOnceAndAStaleSaveIsRefused()
    {
        using var server = CreateServer();
        var store = Store(server);
        var runs = 0;
        var release = new TaskCompletionSource();
        // The first refresh blocks until release is set, so the second starts while the first is
        // still running.
        var first = store.RefreshAsync(async _ => { Interlocked.Increment(ref runs); await release.Task; });
        var second = store.RefreshAsync(_ => { Interlocked.Increment(ref runs); return Task.CompletedTask; });
        release.SetResult();
        await Task.WhenAll(first, second);
        // Only one of the two callbacks ran; the second call did not run its own.
        Assert.Equal(1, runs);

        await store.SaveAsync(List("Website"));
        var documents = server.Get<DocumentDatabase>();
        // The single stored list document is read once, and that copy is used for both updates.
        var stored = await documents.GetAsync<TagCombinationListDocument>(DocumentQuery.All).SingleAsync();
        await documents.UpdateAsync(stored);
        // The second update uses the same copy, which the first update has made outdated, so it is
        // refused with DBConcurrencyException.
        await Assert.ThrowsAsync<DBConcurrencyException>(() => documents.UpdateAsync(stored));
    }
}
