using System.Text.Json;
using Google.Protobuf;

namespace RallaVia;

/// <summary>
/// Protobuf messages in their JSON mapping, as the people-vision server sends them: TYPE is the
/// parser, and Into reads one message or an array of them, returning false on anything else.
/// </summary>
public static class GRPC
{
    public static readonly JsonParser TYPE = new(JsonParser.Settings.Default.WithIgnoreUnknownFields(true));

    public static bool Into<T>(string s, JsonParser p, out IEnumerable<T> v) where T : IMessage<T>, new()
    {
        try
        {
            using var doc = JsonDocument.Parse(s);
            v = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().Select(x => p.Parse<T>(x.GetRawText())).ToList()
                : default!;
            return v is not null;
        }
        catch (Exception e) when (e is JsonException or InvalidProtocolBufferException or InvalidJsonException)
        {
            v = default!;
            return false;
        }
    }

    public static bool Into<T>(string s, JsonParser p, out T v) where T : IMessage<T>, new()
    {
        try
        {
            using var doc = JsonDocument.Parse(s);
            v = doc.RootElement.ValueKind == JsonValueKind.Object ? p.Parse<T>(s) : default!;
            return v is not null;
        }
        catch (Exception e) when (e is JsonException or InvalidProtocolBufferException or InvalidJsonException)
        {
            v = default!;
            return false;
        }
    }
}
