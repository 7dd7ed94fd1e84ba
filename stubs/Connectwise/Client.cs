// REPLACEMENT for the ConnectWise PSA SDK's client: only the members the plug-in calls, talking
// HTTP (JSON) to the service (see stubs/ConnectWiseServer for a stand-in of it).
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Connectwise.Client;

/// <summary>
/// Where the service is and the keys it is called with: SiteUrl is the base address of the REST
/// API; requests sign in as "CompanyId+PublicKey" with PrivateKey and name the integration's ClientId.
/// </summary>
public class Configuration
{
    public string SiteUrl { get; set; } = "";
    public string? CompanyId { get; set; }
    public string? PublicKey { get; set; }
    public string? PrivateKey { get; set; }
    public string? ClientId { get; set; }
}

/// <summary>
/// A call the service refused or could not be reached for; ErrorCode is the HTTP status, 0 when
/// there was no answer.
/// </summary>
public class ApiException(int errorCode, string message, Exception? innerException = null) : Exception(message, innerException)
{
    public int ErrorCode { get; } = errorCode;
}

/// <summary>
/// Reads one page of a list resource.
/// </summary>
public class ApiClient(Configuration configuration)
{
    private static readonly HttpClient HttpClient = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<T[]> GetPageAsync<T>(string path, IDictionary<string, string?> query, int page, int pageSize, CancellationToken cancellationToken)
    {
        var parameters = query.Where(p => p.Value != null)
            .Append(new("page", page.ToString()))
            .Append(new("pageSize", pageSize.ToString()))
            .Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value!)}");
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{configuration.SiteUrl.TrimEnd('/')}/{path}?{string.Join("&", parameters)}");
        var credentials = $"{configuration.CompanyId}+{configuration.PublicKey}:{configuration.PrivateKey}";
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
        request.Headers.Add("clientId", configuration.ClientId ?? "");

        HttpResponseMessage response;
        try
        {
            response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new ApiException(0, $"Error calling {path}: {ex.Message}", ex);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new ApiException((int)response.StatusCode, $"Error calling {path}: {(int)response.StatusCode} {response.ReasonPhrase}");
            return await response.Content.ReadFromJsonAsync<T[]>(JsonOptions, cancellationToken).ConfigureAwait(false) ?? [];
        }
    }
}
