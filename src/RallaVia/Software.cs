using System.Text.Json.Serialization;

namespace RallaVia;

/// <summary>
/// A package found on the machine (service Software.IControl): its name, version and type, or the
/// Code of why it is not there; the names go into JSON as text.
/// </summary>
public record Software
{
    [JsonConverter(typeof(JsonStringEnumConverter<PKG>))]
    public enum PKG { DOTNET, CURL, Client2x, KLite, VLC, PDFjs, WebView }

    [JsonConverter(typeof(JsonStringEnumConverter<Fail>))]
    public enum Fail { NotFound }

    public record Kind(string Key)
    {
        public static readonly Kind X86 = new("x86");
        public static readonly Kind X64 = new("x64");
    }

    /// <summary>
    /// Search registers a package's loader; Search(o) runs them (once each) and lists what they found.
    /// </summary>
    public interface IControl
    {
        void Search<V>(PKG g, IContext.LazyLoad<V> cb) where V : Software;
        void Search(PKG g, Func<IContext, Software> cb);
        IEnumerable<Software> Search(IContext o);
    }

    public Software(PKG name) => Name = name;

    public Software(PKG name, object? version) : this(name) => Version = version;

    public Software(PKG name, Fail code) : this(name) => Code = code;

    public Software(string type, object? version)
    {
        Type = type;
        Version = version;
    }

    public PKG? Name { get; init; }
    public object? Version { get; init; }
    public object? Type { get; init; }
    public string? Arch { get; init; }
    public Fail? Code { get; init; }
}
