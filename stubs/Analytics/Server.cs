// Stand-in for the video-analytics servers (face match, object VA, people count, people vision):
// one plain HTTP/JSON and websocket server on 127.0.0.1 that answers from its own state (what a test
// puts into it) and sends over every open websocket the frames a test gives it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RallaVia.Stubs.Analytics;

using WebSocket = System.Net.WebSockets.WebSocket;

public sealed class Server : IDisposable
{
    readonly HttpListener http = new();
    readonly CancellationTokenSource cts = new();
    readonly ConcurrentDictionary<string, bool> sessions = new();
    readonly ConcurrentDictionary<WebSocket, Uri> sockets = new();
    readonly SemaphoreSlim opened = new(0);

    public string Username { get; } = "admin";
    public string Password { get; } = "admin";
    public string Name { get; } = "Analytics";
    public string Version { get; } = "1.0";

    /// <summary>
    /// The cameras /source/all and /source/camera list: id, name and the detection areas.
    /// </summary>
    public List<(string Id, string Name, string[] Areas)> Cameras { get; } = new();

    public int Port { get; }
    public Uri Url => new($"http://127.0.0.1:{Port}/");

    /// <summary>
    /// The address of every websocket that is open now.
    /// </summary>
    public IEnumerable<Uri> Sockets => sockets.Values;

    public Server()
    {
        Port = Loopback.FreePort();
        http.Prefixes.Add(Url.ToString());
        http.Start();
        _ = Task.Run(Accept);
    }

    /// <summary>
    /// Ends once a websocket has opened since the last call (or fails after the wait).
    /// </summary>
    public async Task Opened(TimeSpan wait)
    {
        if (!await opened.WaitAsync(wait))
            throw new TimeoutException("no websocket opened");
    }

    /// <summary>
    /// Sends one text frame over every open websocket.
    /// </summary>
    public async Task Send(string frame)
    {
        foreach (var ws in sockets.Keys)
            await ws.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, cts.Token);
    }

    async Task Accept()
    {
        while (!cts.IsCancellationRequested)
        {
            HttpListenerContext c;
            try { c = await http.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Serve(c));
        }
    }

    async Task Serve(HttpListenerContext c)
    {
        try
        {
            var path = c.Request.Url!.AbsolutePath;
            var session = c.Request.QueryString["sessionId"];
            if (c.Request.IsWebSocketRequest)
            {
                if (session is null || !sessions.ContainsKey(session))
                {
                    Reply(c, 401, "{\"statusCode\":401,\"message\":\"invalid session\"}");
                    return;
                }
                await Socket(c);
                return;
            }
            switch (c.Request.HttpMethod, path)
            {
                case ("GET", "/server/info"):
                    Reply(c, 200, new JsonObject { ["name"] = Name, ["version"] = Version }.ToJsonString());
                    break;
                case ("POST", "/user/web/login"):
                    var body = JsonNode.Parse(await new StreamReader(c.Request.InputStream).ReadToEndAsync());
                    if ((string?)body?["username"] != Username || (string?)body?["password"] != Password)
                    {
                        Reply(c, 401, "{\"statusCode\":401,\"message\":\"invalid username or password\"}");
                        break;
                    }
                    var id = Guid.NewGuid().ToString("N");
                    sessions[id] = true;
                    Reply(c, 200, new JsonObject { ["sessionId"] = id }.ToJsonString());
                    break;
                case ("GET", "/source/all" or "/source/camera") when session is null || !sessions.ContainsKey(session):
                    Reply(c, 401, "{\"result\":false,\"message\":\"invalid session\"}");
                    break;
                case ("GET", "/source/all"):
                    Reply(c, 200, JsonSerializer.Serialize(new
                    {
                        result = true,
                        content = Cameras.Select(x => new { objectId = x.Id, name = x.Name })
                    }));
                    break;
                case ("GET", "/source/camera"):
                    Reply(c, 200, JsonSerializer.Serialize(new
                    {
                        results = Cameras.Select(x => new
                        {
                            objectId = x.Id,
                            name = x.Name,
                            detectAreas = x.Areas.Select(a => new { objectId = a, name = a, type = "line" })
                        })
                    }));
                    break;
                default:
                    Reply(c, 404, "{\"statusCode\":404,\"message\":\"not found\"}");
                    break;
            }
        }
        catch (Exception)
        {
            c.Response.Abort();
        }
    }

    async Task Socket(HttpListenerContext c)
    {
        var ws = (await c.AcceptWebSocketAsync(null)).WebSocket;
        sockets[ws] = c.Request.Url!;
        opened.Release();
        var buf = new byte[1024];
        try
        {
            while (ws.State == WebSocketState.Open)
                if ((await ws.ReceiveAsync(buf, cts.Token)).MessageType == WebSocketMessageType.Close)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token);
        }
        catch (Exception) { }
        finally
        {
            sockets.TryRemove(ws, out _);
            ws.Dispose();
        }
    }

    static void Reply(HttpListenerContext c, int status, string json)
    {
        var b = Encoding.UTF8.GetBytes(json);
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b);
        c.Response.Close();
    }

    public void Dispose()
    {
        cts.Cancel();
        http.Close();
    }
}
