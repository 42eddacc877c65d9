namespace RallaVia;

/// <summary>
/// The local web API (service IWeb): routes keyed "METHOD pattern", served on Config.ListenPort.
/// </summary>
public interface IWeb
{
    public delegate T Handler<T>(IContext o, HTTP.Query req, HTTP.Reply res);

    /// <summary>
    /// The settings "WebConfig": a null or false Enable stops the server.
    /// </summary>
    public record Config
    {
        public ushort ListenPort { get; init; } = 8080;
        public bool? Enable { get; init; } = true;
    }

    void Get(string pattern, Handler<Task> cb);
}
