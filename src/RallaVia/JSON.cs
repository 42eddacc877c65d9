using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RallaVia;

/// <summary>
/// The serializer settings: TEXT for messages and replies, Format (compact) and Pretty for
/// configuration files, HTTP for web payloads.
/// </summary>
public static class JSON
{
    public static readonly JsonSerializerOptions TEXT = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static readonly JsonSerializerOptions Format = new(TEXT) { PropertyNameCaseInsensitive = true };

    public static readonly JsonSerializerOptions Pretty = new(Format) { WriteIndented = true };

    public static readonly JsonSerializerOptions HTTP = new(TEXT);

    /// <summary>
    /// Null for a blank text or one that does not parse as T (an array read as an object ...).
    /// </summary>
    public static T? Into<T>(string? s, JsonSerializerOptions? o = default)
    {
        try { return string.IsNullOrEmpty(s) ? default : JsonSerializer.Deserialize<T>(s, o ?? TEXT); }
        catch (JsonException) { return default; }
    }

    public static string Into(object? v, JsonSerializerOptions? o = default)
        => JsonSerializer.Serialize(v, v?.GetType() ?? typeof(object), o ?? TEXT);

    public static bool Into<T>(string s, JsonSerializerOptions o, out T? v)
    {
        try
        {
            v = JsonSerializer.Deserialize<T>(s, o);
            return v is not null;
        }
        catch (JsonException)
        {
            v = default;
            return false;
        }
    }
}
