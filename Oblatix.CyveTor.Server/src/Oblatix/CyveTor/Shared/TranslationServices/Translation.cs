using System.Text.Json;

namespace Oblatix.CyveTor.Shared.TranslationServices;

/// <summary>
/// The texts of one language by dotted key, from a JSON file shipped in the server assembly as
/// "Translations.&lt;language&gt;.json" (TranslationServices/en.json for English).
/// </summary>
public class Translation(IReadOnlyDictionary<string, string> texts)
{
    public static Translation English { get; } = Load("en");

    /// <summary>
    /// Throws for a key the file lacks, so a missing text is found rather than mailed.
    /// </summary>
    public string Translate(string key) =>
        texts.TryGetValue(key, out var text) ? text : throw new KeyNotFoundException($"No translation for \"{key}\".");

    private static Translation Load(string language)
    {
        using var stream = typeof(Translation).Assembly.GetManifestResourceStream($"Translations.{language}.json")
                           ?? throw new InvalidOperationException($"No translation file for {language}.");
        return new Translation(JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!);
    }
}
