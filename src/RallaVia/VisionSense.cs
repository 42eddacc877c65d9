using Sense = Proto.Scms.V3.Vision.Sense;

namespace RallaVia;

/// <summary>
/// A VisionSense (people-vision) server and its login; Client gives its HTTP calls.
/// </summary>
public record VisionSense(Uri ServerUrl)
{
    public Uri? ServerSSO { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }

    public interface IControl
    {
        IClient Client(VisionSense a);
    }

    public interface IClient
    {
        Task<Sense.ServerInfoReply> ServerInfo(IContext o, Sense.ServerInfoQuery query);
        Task<Sense.SourceCameraReply> SourceCamera(IContext o, Sense.SourceCameraQuery query);

        /// <summary>
        /// The server's address carrying a fresh session, for its websocket.
        /// </summary>
        Task<UriBuilder> WebSocket(IContext o);
    }
}
