using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Json;

/// <summary>
/// System.Text.Json options of stored documents and settings: camelCase, case-insensitive reads,
/// enums by name.
/// </summary>
public static class JsonOptions
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
}

/// <summary>
/// Newtonsoft.Json settings matching <see cref="JsonOptions.Default"/>.
/// </summary>
public static class JsonSettings
{
    public static readonly JsonSerializerSettings Default = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };
}

public static class JsonExtensions
{
    public static string ToDotNetJson<T>(this T value, JsonSerializerOptions options) =>
        System.Text.Json.JsonSerializer.Serialize(value, options);

    public static string ToJson<T>(this T value) => JsonConvert.SerializeObject(value, JsonSettings.Default);
}
