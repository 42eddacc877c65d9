namespace RallaVia;

/// <summary>
/// The people-count service: the HTTP calls of the people-count server, the counts it sends, and
/// the settings of its websocket link.
/// </summary>
public interface IPeopleCount : IComponent, IVideoAnalytics
{
    /// <summary>
    /// The sensor the counts feed: its type and output names.
    /// </summary>
    public static class Sensor
    {
        /// <summary>
        /// Sensor type and output name under which the counts are reported.
        /// </summary>
        public const string TypeName = "PeopleCount";

        public static class Traffic
        {
            public const string Output = nameof(Traffic);
        }
    }

    /// <summary>
    /// Unlike IFacematch, these records keep the compiler's copy constructor, which copies every
    /// property, so `with` needs no upkeep.
    /// </summary>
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
    public record ApiSourceCameraQuery(Connection Conn);

    public record ApiSourceCameraReply
    {
        /// <summary>
        /// A reply that omits results reads as an empty list.
        /// </summary>
        public IEnumerable<Camera> results { get; init; } = [];
    }

    public record Camera
    {
        public string? objectId { get; init; }
        public string? name { get; init; }
        public IEnumerable<Area>? detectAreas { get; init; }
    }

    public record Area
    {
        public string? objectId { get; init; }
        public string? name { get; init; }
        public string? type { get; init; }
    }

    public record ApiDNNDetection
    {
        public IEnumerable<ApiDNNDetectionArea>? areas { get; init; }
    }

    public record ApiDNNDetectionArea
    {
        public string? name { get; init; }
        public ApiDNNDetectionCount? count { get; init; }
    }

    public record ApiDNNDetectionCount
    {
        /// <summary>
        /// Nullable, so an area without a traffic count reads as null, not zero.
        /// </summary>
        public uint? traffic { get; init; }
    }

    Task<ApiSourceCameraReply> Fetch(IContext o, ApiSourceCameraQuery query);
    Task<string> Token(IContext o, Connection conn);
}
