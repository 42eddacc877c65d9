using System.Globalization;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace RallaVia;

/// <summary>
/// Parsing and formatting of the text forms the parts exchange: times, durations, numbers, hex,
/// base64, JSON, embedded resources and zip files. Parsers return null for blank or bad input.
/// </summary>
public static class Format
{
    /// <summary>
    /// Invariant culture keeps the separators fixed. "zzz" writes the offset as +hh:mm, and "fff"
    /// always gives three fraction digits.
    /// </summary>
    public static string RFC3339(this DateTimeOffset t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);

    public static DateTimeOffset? RFC3339(string? s)
        => DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t) ? t : null;

    public static DateTime? Datetime(string? s)
        => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t) ? t : null;

    /// <summary>
    /// A duration as "hh:mm:ss", a number of seconds, a number with a unit (ms, s, m, h, d) or an
    /// ISO 8601 duration ("PT1M").
    /// </summary>
    public static TimeSpan? Timeval(string? s)
    {
        if (Blank(s))
            return null;
        s = s!.Trim();
        // A bare number is tried first, so "90" means 90 seconds. TimeSpan.Parse would read it as
        // 90 days.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var sec))
            return TimeSpan.FromSeconds(sec);
        // "ms" is listed before "s" and "m" so that "5ms" scales by 1. "PT1M" ends with "m", but
        // "PT1" is not a number, so it falls through. For example, "1.5h" is 1.5 × 3,600,000 =
        // 5,400,000 ms.
        foreach (var (unit, scale) in Units)
            if (s.EndsWith(unit, StringComparison.OrdinalIgnoreCase)
                && double.TryParse(s[..^unit.Length], NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                return TimeSpan.FromMilliseconds(n * scale);
        // A leading '-' allows negative ISO durations such as "-PT5S". A string like "-01:00"
        // fails here and goes on to TimeSpan.TryParse.
        if (s.StartsWith('P') || s.StartsWith('-'))
        {
            try { return XmlConvert.ToTimeSpan(s); } catch (FormatException) { }
        }
        // Handles "hh:mm:ss" and "d.hh:mm:ss". Anything else gives null.
        return TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var t) ? t : null;
    }

    static readonly (string, double)[] Units = [("ms", 1), ("s", 1000), ("m", 60_000), ("h", 3_600_000), ("d", 86_400_000)];

    public static TimeSpan Jitter(this TimeSpan t, TimeSpan spread)
        => t + TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * spread.TotalMilliseconds);

    public static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;

    public static bool Blank(this string? s) => string.IsNullOrWhiteSpace(s);

    public static bool Bool(string? s)
        => s?.Trim().ToLowerInvariant() is "1" or "true" or "yes" or "on";

    public static T? Enum<T>(string? s) where T : struct, System.Enum
        => System.Enum.TryParse<T>(s, true, out var v) ? v : null;

    public static int? Int32(string? s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    public static uint? UInt32(string? s) => uint.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    public static ulong? UInt64(string? s) => ulong.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    public static double? Floating(string? s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    public static Uri? Url(string? s, string scheme)
    {
        if (Blank(s))
            return null;
        if (Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == scheme || !u.IsFile && s!.Contains("://") || scheme == Uri.UriSchemeFile))
            return u;
        return Uri.TryCreate($"{scheme}://{s!.Trim()}", UriKind.Absolute, out u) ? u : null;
    }

    public static Uri? Url(string? s, UriKind kind) => Uri.TryCreate(s, kind, out var u) ? u : null;

    public static string TEXT(PhysicalAddress a, string sep) => string.Join(sep, a.GetAddressBytes().Select(b => b.ToString("X2")));

    public static string HEX(byte[] b) => Convert.ToHexString(b);

    public static string BASE64(byte[] b) => Convert.ToBase64String(b);

    public static byte[] BYTE(this string s) => Encoding.UTF8.GetBytes(s);

    public static byte[] BYTE(FileInfo f) => File.ReadAllBytes(f.FullName);

    public static string UTF8(this byte[] b) => Encoding.UTF8.GetString(b);

    public static string UTF8(this ArraySegment<byte> b) => Encoding.UTF8.GetString(b);

    public static string UTF8(this System.Buffers.ReadOnlySequence<byte> b) => Encoding.UTF8.GetString(b);

    public static string Serialize2<T>(this T v, JsonSerializerOptions o) => JsonSerializer.Serialize(v, o);

    public static T? Deserialize2<T>(this string s, JsonSerializerOptions o) => JsonSerializer.Deserialize<T>(s, o);

    public static string Into(this object? v, JsonSerializerOptions o) => JSON.Into(v, o);

    /// <summary>
    /// An embedded resource by its full name, or by the name it ends with.
    /// </summary>
    public static Stream? Stream(this Assembly a, string resource)
    {
        // An exact name wins. Otherwise the first manifest name ending with the resource is taken,
        // in manifest order.
        var name = a.GetManifestResourceNames().FirstOrDefault(n => n == resource)
            ?? a.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + resource) || n.EndsWith(resource));
        return name is null ? null : a.GetManifestResourceStream(name);
    }

    public static string String(this Stream s)
    {
        // Disposing the reader also closes the stream that was passed in.
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    public static XElement? Property(this XContainer x, string name)
        => x.Descendants().FirstOrDefault(e => e.Name.LocalName == name);

    public static IEnumerable<XElement> Select(XContainer x, string name)
        => x.Descendants().Where(e => e.Name.LocalName == name);

    /// <summary>
    /// Existing files in dir are overwritten.
    /// </summary>
    public static void Unzip(FileInfo zip, DirectoryInfo dir) => ZipFile.ExtractToDirectory(zip.FullName, dir.FullName, true);

    public static void Unzip(this Stream zip, DirectoryInfo dir) => ZipFile.ExtractToDirectory(zip, dir.FullName, true);

    /// <summary>
    /// Wraps a UI action so that a failure is reported to the app instead of escaping.
    /// </summary>
    public static Action Action(IExpress app, Action cb) => () =>
    {
        // The exception goes to app.Emit, so the caller never sees it.
        try { cb(); } catch (Exception e) { app.Emit(e); }
    };

    /// <summary>
    /// Awaits the task and hands back its failure, or null.
    /// </summary>
    public static async Task<Exception?> Catch(this Task t)
    {
        // Cancellation also comes back as the returned exception rather than being thrown.
        try { await t; return null; } catch (Exception e) { return e; }
    }

    public static R let<T, R>(this T v, Func<T, R> cb) => cb(v);
}
