using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadeLia.Services;

/// <summary>
/// Reads a string property whose stored value may be a string, a number or a boolean (for
/// example a version saved as 3 or "3"). Numbers keep their JSON text; null stays null.
/// </summary>
public class LenientStringJsonConverter : JsonConverter<string?>
{
    public override bool HandleNull => true;

    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.Number:
                using (var document = JsonDocument.ParseValue(ref reader))
                {
                    return document.RootElement.GetRawText();
                }
            case JsonTokenType.True:
                return bool.TrueString.ToLowerInvariant();
            case JsonTokenType.False:
                return bool.FalseString.ToLowerInvariant();
            case JsonTokenType.Null:
                return null;
            default:
                reader.Skip();
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStringValue(value);
    }
}
