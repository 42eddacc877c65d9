namespace RallaVia;

/// <summary>
/// The object-VA service: the HTTP calls of the object-VA server, the labels it detects, and the
/// websocket link its settings open (Apply) and end (Close).
/// </summary>
public interface IObjectVA : IComponent, IVideoAnalytics
{
    public record Config
    {
        public Connection? Primary { get; init; }
    }

    public record Connection
    {
        public Uri ServerUri { get; init; } = default!;
        public Uri? WebSocket { get; init; }
        public string? ServerSSO { get; init; }
        public string Username { get; init; } = string.Empty;
        public string Password { get; init; } = string.Empty;
    }

    public record ApiUserWebLoginQuery(Connection Conn);
    public record ApiServerInfoQuery(Connection Conn);
    public record ApiSourceAllQuery(Connection Conn);

    /// <summary>
    /// What the inference end point sends.
    /// </summary>
    public record Detection : Reply
    {
        public Inference? inference { get; init; }
    }

    public record Inference
    {
        public IEnumerable<Object>? objects { get; init; }
    }

    public record Object
    {
        public string? label { get; init; }
        public string? sourceId { get; init; }
    }

    /// <summary>
    /// What the camera end point sends: the traffic of each tag a camera sees.
    /// </summary>
    public record Camera
    {
        public string? sourceId { get; init; }
        public IEnumerable<Tag>? tags { get; init; }
    }

    public record Tag
    {
        public string? name { get; init; }
        public Count? count { get; init; }
    }

    public record Count
    {
        public uint? traffic { get; init; }
    }

    Task<ApiSourceAllReply> Fetch(IContext o, ApiSourceAllQuery query);
    Task<string> Token(IContext o, Connection conn);
    Task Notify(IContext o, IEnumerable<Object> detected);
    Task Apply(IContext o, Config conf);
    Task Close(IContext o);
}
