namespace RallaVia;

/// <summary>
/// The face-match service: the HTTP calls of the face-match server, the sensor values a face
/// gives, and the settings of its websocket link.
/// </summary>
public interface IFacematch : IComponent, IVideoAnalytics
{
    public const string MergeStarted = nameof(MergeStarted);
    public const string MergeEnded = nameof(MergeEnded);

    /// <summary>
    /// Sensor type and output names for the values a face gives.
    /// </summary>
    public const string SensorType = "Facematch";
    public const string Emotion = nameof(Emotion);
    public const string Gender = nameof(Gender);
    public const string Age = nameof(Age);
    public const string StayTime = nameof(StayTime);
    public const string StayAt = nameof(StayAt);
    public const string PersonID = nameof(PersonID);
    public const string PersonTags = nameof(PersonTags);

    public record Config
    {
        public Connection? Primary { get; init; }

        public Config() { }
        /// <summary>
        /// A `with` copy goes through this constructor, so a property added to Config must be
        /// copied here too or it is lost.
        /// </summary>
        public Config(Config original) => Primary = original.Primary;
    }

    public record Connection
    {
        public Uri ServerUri { get; init; } = default!;
        public Uri? WebSocket { get; init; }
        public string? ServerSSO { get; init; }
        public string Username { get; init; } = string.Empty;
        public string Password { get; init; } = string.Empty;

        public Connection() { }
        /// <summary>
        /// Likewise, every Connection property must be listed here to survive a `with` copy.
        /// </summary>
        public Connection(Connection original)
        {
            ServerUri = original.ServerUri;
            WebSocket = original.WebSocket;
            ServerSSO = original.ServerSSO;
            Username = original.Username;
            Password = original.Password;
        }
    }

    public record ApiUserWebLoginQuery(Connection Conn);
    public record ApiServerInfoQuery(Connection Conn);
    public record ApiSourceAllQuery(Connection Conn);

    public record Person : Reply
    {
        public string? personId { get; init; }
        public string? mergeStatus { get; init; }
        public long? stayTimeMillisecond { get; init; }
        public string? mergeStartDate { get; init; }
        public Extension? ext { get; init; }
    }

    public record Extension
    {
        public string? emotion { get; init; }
        public string? gender { get; init; }
        /// <summary>
        /// Typed object, so age is read whatever JSON type the server sends.
        /// </summary>
        public object? age { get; init; }
    }

    public record Match : Person
    {
        public bool? isMatch { get; init; }
        public IEnumerable<Tag>? personTags { get; init; }
    }

    public record Tag
    {
        public string? name { get; init; }
    }

    Task<ApiSourceAllReply> Fetch(IContext o, ApiSourceAllQuery query);
    Task<string> Token(IContext o, Connection conn);
    IEnumerable<Sensor.Value> Build(Match person);
    Task Update(IContext o, Person person);
    Task Update(IContext o, Match person);
}
