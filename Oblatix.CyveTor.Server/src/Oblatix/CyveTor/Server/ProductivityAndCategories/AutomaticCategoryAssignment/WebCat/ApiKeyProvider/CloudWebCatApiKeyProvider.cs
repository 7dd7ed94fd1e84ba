/*
 * Supplies the WebCat API key from the global app settings, reading it lazily and caching it until
 * the settings change. The settings subscription only raises a flag under the lock. The next
 * GetHashedApiKeyAsync call then rereads the key, logs if it changed, and clears the flag. Dispose
 * ends the subscription.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
    private readonly IDisposable _appSettingsSubscription;

    private string _apiKey = null!;
    private readonly object _syncRoot = new();

    /// <summary>
    /// Starts as true so that the first call reads the setting.
    /// </summary>
    private bool _refreshApiKey = true;

    public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;

        _appSettingsSubscription = appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string?> GetHashedApiKeyAsync()
    {
        lock (_syncRoot)
        {
            if (_refreshApiKey)
            {
                var oldValue = _apiKey;
                _apiKey = _appSettings.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey")!;

                if (_apiKey != oldValue)
                {
                    // The first read compares against the initial null, so any non-null key logs
                    // once. An empty key is reported as not set.
                    _logger.LogInformation(_apiKey == "" ? "WebCat API key is not set" : "WebCat API key has been set");
                }

                _refreshApiKey = false;
            }

            return Task.FromResult<string?>(_apiKey);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
    {
        lock (_syncRoot)
        {
            _refreshApiKey = true;
        }
    }
}
