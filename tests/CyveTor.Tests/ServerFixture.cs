using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyveTor.Tests;

/// <summary>
/// Runs the real host on a data folder of its own; Start can be called again on the same folder.
/// </summary>
public sealed class TestServer : IDisposable
{
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "cyvetor-tests", Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, string?> _settings = new();
    private WebApplicationFactory<Program>? _factory;

    public TestServer(params (string Key, string? Value)[] settings)
    {
        Directory.CreateDirectory(DataFolder);
        foreach (var (key, value) in settings)
            _settings[key] = value;
    }

    /// <summary>
    /// Registrations added to the server's, such as a test's own plug-in.
    /// </summary>
    public Action<IServiceCollection>? ConfigureServices { get; init; }

    public IServiceProvider Services => Start().Services;

    public WebApplicationFactory<Program> Start()
    {
        if (_factory != null)
            return _factory;
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseSetting("Data:Folder", DataFolder);
            foreach (var (key, value) in _settings)
                builder.UseSetting(key, value);
            builder.ConfigureServices(services => ConfigureServices?.Invoke(services));
        });
        _factory.Server.PreserveExecutionContext = true;
        return _factory;
    }

    public void Stop()
    {
        _factory?.Dispose();
        _factory = null;
    }

    public HttpClient Client(string? account)
    {
        var client = Start().CreateClient();
        if (account != null)
            client.DefaultRequestHeaders.Add("X-CyveTor-User", account);
        return client;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task ApplyTrialAsync() =>
        (await Client(@"DOMAIN\admin").PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();

    /// <summary>
    /// Writes a settings file of the data folder; call before Start.
    /// </summary>
    public void WriteSettings(string json, string fileName = "settings.json") => File.WriteAllText(Path.Combine(DataFolder, fileName), json);

    /// <summary>
    /// Polls the condition every 100 ms; false when it has not held within the time.
    /// </summary>
    public static async Task<bool> EventuallyAsync(Func<Task<bool>> condition, int seconds)
    {
        for (var i = 0; i < seconds * 10; i++)
        {
            if (await condition())
                return true;
            await Task.Delay(100);
        }
        return false;
    }

    public void Dispose()
    {
        Stop();
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}
