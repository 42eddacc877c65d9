using Sense = Proto.Scms.V3.Vision.Sense;

namespace RallaVia;

/// <summary>
/// A people-vision (people capacity) link: the VisionSense server, its websocket and SSO
/// addresses, the login, and the area group whose entries count.
/// </summary>
public record PeopleVision(Uri ServerUrl)
{
    public TimeSpan? RetryDelay { get; init; }
    public Uri WebSocket { get; init; } = default!;
    public Uri ServerSSO { get; init; } = default!;
    public string? Username { get; init; }
    public string? Password { get; init; }
    public string? AreaGroup { get; init; }

    public interface IControl
    {
        Task Listen(IContext o, PeopleVision a);
        void Close();
    }

    /// <summary>
    /// The sensor the entry counts feed: one value per count of an entry group.
    /// </summary>
    public interface Sensor : RallaVia.Sensor
    {
        public const string TypeName = nameof(PeopleVision);

        public static IEnumerable<RallaVia.Sensor.Value> Value(Sense.EntryGroup a, DateTimeOffset at) =>
        [
            new(TypeName, nameof(a.In), a.In) { At = at },
            new(TypeName, nameof(a.Out), a.Out) { At = at },
            new(TypeName, nameof(a.TotalInOut), a.TotalInOut) { At = at },
            new(TypeName, nameof(a.TotalMinusInOut), a.TotalMinusInOut) { At = at },
        ];
    }
}
