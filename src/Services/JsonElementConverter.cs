using System.Text.Json;

namespace QuadeLia.Services;

/// <summary>
/// Turns parsed JSON into plain values: objects become dictionaries, arrays lists, whole numbers
/// long and other numbers double, so stored and cloud maps can be read the same way. The
/// conversion is CloudContentManager's.
/// </summary>
public static class JsonElementConverter
{
    /// <summary>A non-object element gives an empty dictionary.</summary>
    public static Dictionary<string, object?> ToDictionary(JsonElement element)
        => CloudContentManager.ConvertJsonElementObjectToDictionary(element);

    public static object? ToClrValue(JsonElement element)
        => CloudContentManager.ConvertJsonElementValue(element);
}
