// STAND-IN for the ConnectWise PSA REST service: serves project tickets, service tickets and
// charge codes from a JSON file (read again on every request), with the date filters and paging
// that stubs/Connectwise sends, and refuses requests whose keys differ from the file's (401).
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace ConnectWiseServer;

/// <summary>
/// Start: dotnet run --project stubs/ConnectWiseServer -- --urls http://127.0.0.1:5090 --data file.json.
/// The file holds "companyId", "publicKey", "privateKey", "clientId" and the lists "projectTickets",
/// "serviceTickets", "chargeCodes"; an item has "id", optional "closedDate" (closed when set) and
/// "lastUpdated" (ISO 8601), and whatever else is served as it stands.
/// </summary>
public static class ConnectWiseStandIn
{
    public static Task Main(string[] args) => Create(args).RunAsync();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var dataFile = app.Configuration["data"] ?? throw new ArgumentException("--data <file.json> is missing");
        foreach (var (path, list) in new[] { ("project/tickets", "projectTickets"), ("service/tickets", "serviceTickets"), ("time/chargeCodes", "chargeCodes") })
        {
            app.MapGet(path, (HttpRequest request, DateTimeOffset? closedSince, DateTimeOffset? updatedSince, int? page, int? pageSize) =>
            {
                var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
                if (!Authorized(request, data))
                    return Results.Unauthorized();
                var size = pageSize ?? 25;
                var items = (data[list]?.AsArray() ?? [])
                    .Select(i => i!.AsObject())
                    .Where(i => closedSince == null || Date(i, "closedDate") is not { } closed || closed >= closedSince)
                    .Where(i => updatedSince == null || Date(i, "lastUpdated") >= updatedSince)
                    .OrderBy(i => (int)i["id"]!)
                    .Skip(((page ?? 1) - 1) * size)
                    .Take(size)
                    .Select(i => i.DeepClone());
                return Results.Text(new JsonArray(items.ToArray()).ToJsonString(), "application/json");
            });
        }
        return app;
    }

    private static DateTimeOffset? Date(JsonObject item, string name) =>
        item[name] is JsonValue value && DateTimeOffset.TryParse(value.ToString(), out var date) ? date : null;

    /// <summary>
    /// Basic authentication as "companyId+publicKey:privateKey", and the "clientId" header.
    /// </summary>
    private static bool Authorized(HttpRequest request, JsonObject data)
    {
        var expected = $"{data["companyId"]}+{data["publicKey"]}:{data["privateKey"]}";
        return AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header) &&
               header is { Scheme: "Basic", Parameter: { } parameter } &&
               TryDecode(parameter) == expected &&
               request.Headers["clientId"] == (string?)data["clientId"];
    }

    private static string? TryDecode(string base64)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }
        catch (FormatException) { return null; }
    }
}
