using System.Web;

namespace RallaVia;

/// <summary>
/// The websocket link of the video-analytics servers (face match, object VA, people count): the
/// connection that a heartbeat's settings give, and the client that logs in, opens the server's
/// websocket with that session and keeps it open, raising the events of its product.
/// </summary>
public static class WS
{
    /// <summary>
    /// The addresses as PeopleVisionV1 builds them: HTTP at host:port (6089, or 4458 when secure),
    /// the websocket at ws_port (else the same port), SSO at port 60001; the host is 127.0.0.1
    /// when none is given.
    /// </summary>
    static (Uri Http, Uri Ws, string Sso) Address(string? host, ushort? port, ushort? ws_port, bool? secure)
    {
        var tls = secure ?? false;
        var name = string.IsNullOrEmpty(host) ? "127.0.0.1" : new UriBuilder(host).Uri.Host;
        var http = tls ? "https" : "http";
        var at = port ?? (tls ? 4458 : 6089);
        return (
            new UriBuilder(http, name, at).Uri,
            new UriBuilder(tls ? "wss" : "ws", name, ws_port ?? at).Uri,
            new UriBuilder(http, name, 60001).Uri.ToString()
        );
    }

    public static IFacematch.Connection Connection(IBackend4.ApiV3EdgeDevAttributeFacematch prop)
    {
        var (http, ws, sso) = Address(prop.host, prop.port, prop.ws_port, prop.secure);
        // Missing credentials become empty strings, here and in the two overloads below.
        return new() { ServerUri = http, WebSocket = ws, ServerSSO = sso, Username = prop.username ?? string.Empty, Password = prop.password ?? string.Empty };
    }

    public static IObjectVA.Connection Connection(IBackend4.ApiV3EdgeDevAttributeObjectVA prop)
    {
        var (http, ws, sso) = Address(prop.host, prop.port, prop.ws_port, prop.secure);
        return new() { ServerUri = http, WebSocket = ws, ServerSSO = sso, Username = prop.username ?? string.Empty, Password = prop.password ?? string.Empty };
    }

    public static IPeopleCount.Connection Connection(IBackend4.ApiV3EdgeDevAttributePeopleCount prop)
    {
        var (http, ws, sso) = Address(prop.host, prop.port, prop.ws_port, prop.secure);
        return new() { ServerUri = http, WebSocket = ws, ServerSSO = sso, Username = prop.username ?? string.Empty, Password = prop.password ?? string.Empty };
    }

    public class Client
    {
        /// <summary>
        /// What a product raises at each step of its link.
        /// </summary>
        record Events(
            Action<IContext, Uri> Connecting,
            Action<IContext> Connected,
            Action<IContext> Unreachable,
            Action<IContext, TimeSpan> Retrying,
            Action<IContext> Disconnecting,
            Action<IContext> Disconnected,
            Action<IContext, string> Received
        );

        static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(60);

        readonly Uri Server;
        readonly Uri Socket;
        readonly Func<IContext, Task<string>> Token;
        readonly Events On;
        IContext? running;

        Client(Uri server, Uri? socket, Func<IContext, Task<string>> token, Events on)
        {
            Server = server;
            // Without a websocket address, the HTTP address is used.
            Socket = socket ?? server;
            Token = token;
            On = on;
        }

        public Client(IFacematch.Connection c) : this(c.ServerUri, c.WebSocket, o => o.Service<IFacematch>().Token(o, c), new(
            (o, u) => o.Emit(new FacematchConnecting(u)),
            o => o.Emit(new FacematchConnected()),
            o => o.Emit(new FacematchUnreachable()),
            (o, t) => o.Emit(new FacematchRetrying(t, nameof(Connect))),
            o => o.Emit(new FacematchDisconnecting()),
            o => o.Emit(new FacematchDisconnected()),
            (o, s) => o.Emit(new FacematchReceived(s))
        )) { }

        public Client(IObjectVA.Connection c) : this(c.ServerUri, c.WebSocket, o => o.Service<IObjectVA>().Token(o, c), new(
            (o, u) => o.Emit(new ObjectVAConnecting(u)),
            o => o.Emit(new ObjectVAConnected()),
            o => o.Emit(new ObjectVAUnreachable()),
            (o, t) => o.Emit(new ObjectVARetrying(t, nameof(Connect))),
            o => o.Emit(new ObjectVADisconnecting()),
            o => o.Emit(new ObjectVADisconnected()),
            (o, s) => o.Emit(new ObjectVAReceived(s))
        )) { }

        /// <summary>
        /// Unlike the other products, Connected here carries the connection.
        /// </summary>
        public Client(IPeopleCount.Connection c) : this(c.ServerUri, c.WebSocket, o => o.Service<IPeopleCount>().Token(o, c), new(
            (o, u) => o.Emit(new PeopleCountConnecting(u)),
            o => o.Emit(new PeopleCountConnected(c)),
            o => o.Emit(new PeopleCountUnreachable()),
            (o, t) => o.Emit(new PeopleCountRetrying(t, nameof(Connect))),
            o => o.Emit(new PeopleCountDisconnecting()),
            o => o.Emit(new PeopleCountDisconnected()),
            (o, s) => o.Emit(new PeopleCountReceived(s))
        )) { }

        /// <summary>
        /// Keeps the websocket open until Close: each pass logs in again and reconnects after a
        /// failure (WebSocket loop).
        /// </summary>
        public Task Connect(IContext o)
        {
            // Any running link is cancelled under the same lock that records the new one, so
            // concurrent Connect and Close calls leave at most one link.
            lock (this)
            {
                running?.Cancel();
                // A child of the root, not of the caller's context, so only Close or another
                // Connect stops it.
                o = running = o.Next();
            }

            return o.Then(() => o.Get<WebSocket.IControl>().Client(new WebSocket(RetryDelay)
            {
                Unexpected = ex => o.Emit(ex),
                Unreached = ex => On.Unreachable(o),
                Failed = ex => o.Emit(ex),
                Disconnecting = () => On.Disconnecting(o),
                Disconnected = () => On.Disconnected(o),
                Connecting = () => On.Connecting(o, Server),
                Connected = () => On.Connected(o),
                Retrying = t => On.Retrying(o, t),
                Received = s => On.Received(o, s)
            }).Loop(o, async () =>
            {
                // This runs for every attempt, so each reconnect logs in again. The query holds
                // only the URL-encoded sessionId and replaces any query of Socket.
                var vars = HttpUtility.ParseQueryString(string.Empty);
                vars.Add("sessionId", await Token(o));
                return new UriBuilder(Socket) { Query = vars.ToString() };
            }));
        }

        /// <summary>
        /// Stops the current link; calling it again does nothing.
        /// </summary>
        public void Close(IContext o)
        {
            lock (this)
            {
                running?.Cancel();
                running = default;
            }
        }
    }
}
