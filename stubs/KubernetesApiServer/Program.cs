// STAND-IN for the Kubernetes API server: answers the one call the server's database lock makes,
// listing pods (GET /api/v1/pods, optionally with fieldSelector=metadata.name=<name>), from a JSON
// file given with --pods. The file is a JSON array of pods in the API's shape, for example
// [{"metadata": {"name": "cyvetor-0"}, "status": {"phase": "Running"}}], and is read at every request.
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var podsFile = builder.Configuration["pods"] ?? throw new ArgumentException("Start with --pods <pods.json>.");
var app = builder.Build();

app.MapGet("/api/v1/pods", (string? fieldSelector) =>
{
    const string byName = "metadata.name=";
    if (fieldSelector != null && !fieldSelector.StartsWith(byName, StringComparison.Ordinal))
        return Results.BadRequest($"Only the field selector {byName}<name> is served.");
    var name = fieldSelector?[byName.Length..];
    var pods = JsonNode.Parse(File.ReadAllText(podsFile))!.AsArray()
        .Where(pod => name == null || (string?)pod?["metadata"]?["name"] == name)
        .Select(pod => pod!.DeepClone())
        .ToArray();
    return Results.Json(new JsonObject
    {
        ["apiVersion"] = "v1",
        ["kind"] = "PodList",
        ["metadata"] = new JsonObject(),
        ["items"] = new JsonArray(pods)
    });
});

app.Run();
