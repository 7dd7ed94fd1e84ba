using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Jira.DataAccess.Models;

/// <summary>
/// Jira's REST API writes times as "2024-05-02T10:00:00.000+0200": milliseconds and an offset
/// without a colon. Reading also takes the ISO 8601 forms.
/// </summary>
public class JiraDateTimeOffsetJsonConverter : JsonConverter<DateTimeOffset>
{
	private const string Format = "yyyy-MM-dd'T'HH:mm:ss.fffzzz";

	public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		var text = reader.GetString() ?? throw new JsonException("A Jira date-time must not be null.");
		// "+0200" → "+02:00", so that the offset parses the same with or without the colon.
		if (text.Length > 5 && text[^5] is '+' or '-' && char.IsDigit(text[^1]))
			text = text[..^2] + ":" + text[^2..];
		return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
	}

	public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
	{
		var text = value.ToString(Format, CultureInfo.InvariantCulture);
		writer.WriteStringValue(text.Remove(text.Length - 3, 1));
	}
}
