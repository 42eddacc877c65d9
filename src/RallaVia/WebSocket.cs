namespace RallaVia;

/// <summary>
/// A websocket client's settings: how long to wait before reconnecting and what to call on each
/// step of its life. IControl makes the client (ISimple) that loops over connections.
/// </summary>
public record WebSocket(TimeSpan RetryDelay)
{
    public Action? Connecting { get; init; }
    public Action? Connected { get; init; }
    public Action? Disconnecting { get; init; }
    public Action? Disconnected { get; init; }
    public Action<string>? Received { get; init; }
    public Action<TimeSpan>? Retrying { get; init; }
    public Action<Unreachable>? Unreached { get; init; }
    public Action<OperationFailed>? Failed { get; init; }
    public Action<Exception>? Unexpected { get; init; }

    public interface IControl
    {
        ISimple Client(WebSocket a);
    }

    public interface ISimple
    {
        /// <summary>
        /// Gives the address to connect to, asked again before each connection.
        /// </summary>
        public delegate Task<UriBuilder> Connection();

        Task Loop(IContext o, Connection conn);
    }
}
