// Stand-in for the CMS server: the HTTP paths the player calls (lookup, registration,
// heartbeat, task reports, SRP reports, uploads), answered from its own state, and an MQTT
// broker (MQTTnet.Server) through which it sends tasks and commands to a device. Both listen on
// 127.0.0.1 on ports free at start. It records what the device sent, and answers the heartbeat
// with the device's record (Device). `dotnet run --project stubs` starts it (Start.cs).
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace RallaVia.Stubs.Cms;

public class Cms : IAsyncDisposable
{
    /// <summary>
    /// One HTTP request or MQTT message from the device.
    /// </summary>
    public record Request(string Method, string Path, string Query, string Body);

    // The state a test or a run puts in.
    /// <summary>wheretogo answers status 1 (assigned) only when set.</summary>
    public bool Assigned { get; set; } = true;
    /// <summary>register answers 409 while set.</summary>
    public bool Occupied { get; set; }
    public ulong DeviceId { get; set; } = 1;
    public string AccessCode { get; set; } = "cms-access-code";
    public string TopicRoot { get; set; } = "scms";
    public string MqttUsername { get; set; } = "device";
    public string MqttPassword { get; set; } = "device-secret";
    /// <summary>The broker refuses every connection while set.</summary>
    public bool Refuse { get; set; }
    /// <summary>
    /// The device's record, which the heartbeat answers (display_name, conf, org, srps,
    /// interaction_code, mqtt_conf ...) with id DeviceId; without a status_id of its own it answers
    /// 20 (activated) on the first heartbeat and 21 (online) after: 20 on every one would loop.
    /// </summary>
    public JsonObject Device { get; set; } = new();

    public Uri Url { get; private set; } = null!;
    public int MqttPort { get; private set; }

    public readonly ConcurrentQueue<Request> Received = new();
    public event Action<Request>? Recorded;

    readonly HttpListener http = new();
    MqttServer? broker;
    int heartbeats;

    public async Task Start()
    {
        MqttPort = Loopback.FreePort();
        broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
            .WithDefaultEndpointPort(MqttPort)
            .Build());
        broker.ValidatingConnectionAsync += e =>
        {
            if (Refuse || e.UserName != MqttUsername || e.Password != MqttPassword)
                e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            return Task.CompletedTask;
        };
        broker.InterceptingPublishAsync += e =>
        {
            if (e.ClientId != "cms")
                Record(new("MQTT", e.ApplicationMessage.Topic, string.Empty, e.ApplicationMessage.ConvertPayloadToString() ?? string.Empty));
            return Task.CompletedTask;
        };
        await broker.StartAsync();

        Url = Loopback.Listen(http, Answer);
    }

    /// <summary>
    /// Publishes a notification (dev, devtask, dev_command_list) to the device's own topic.
    /// </summary>
    public Task Publish(object notify) => Publish($"{TopicRoot}/dev/{DeviceId}", notify);

    /// <summary>
    /// Publishes to a topic, e.g. the broadcast one {root}/dev.
    /// </summary>
    public async Task Publish(string topic, object notify)
    {
        var msg = new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(JsonSerializer.Serialize(notify))
            .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
            .Build();
        await broker!.InjectApplicationMessage(new InjectedMqttApplicationMessage(msg) { SenderClientId = "cms" });
    }

    /// <summary>
    /// The first request, already recorded or still to come, that matches.
    /// </summary>
    public Task<Request> Next(Func<Request, bool> match)
    {
        var done = new TaskCompletionSource<Request>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<Request> cb = r => { if (match(r)) done.TrySetResult(r); };
        Recorded += cb;
        foreach (var r in Received)
            cb(r);
        return done.Task.ContinueWith(t => { Recorded -= cb; return t.Result; });
    }

    void Record(Request r)
    {
        Received.Enqueue(r);
        Recorded?.Invoke(r);
    }

    async Task Answer(HttpListenerContext ctx)
    {
        var q = ctx.Request;
        var res = ctx.Response;
        try
        {
            using var reader = new StreamReader(q.InputStream, q.ContentEncoding ?? Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            var path = q.Url!.AbsolutePath;
            Record(new(q.HttpMethod, path, q.Url.Query, body));
            var (status, reply) = Route(q.HttpMethod, path, q.Headers["access-code"]);
            res.StatusCode = status;
            if (reply is not null)
            {
                var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
                res.ContentType = "application/json";
                await res.OutputStream.WriteAsync(bytes);
            }
        }
        catch (Exception)
        {
            res.StatusCode = 500;
        }
        finally
        {
            res.Close();
        }
    }

    (int, JsonObject?) Route(string method, string path, string? access)
    {
        var dev = $"/api/v3/edge/dev/{DeviceId}";
        switch (method, path)
        {
            case ("POST", "/api/operator/device/wheretogo"):
                return (200, Assigned
                    ? new JsonObject { ["status"] = 1, ["host"] = Url.ToString(), ["api_host"] = Url.ToString() }
                    : new JsonObject { ["status"] = 0, ["error_code"] = "E404", ["error_message"] = "device is not assigned" });
            case ("POST", "/api/operator/device/ok"):
                return (200, new JsonObject { ["status"] = Assigned ? 1 : 0 });
            case ("POST", "/api/v3/edge/register"):
                if (Occupied)
                    return (409, new JsonObject { ["detail"] = "occupied" });
                return (200, new JsonObject
                {
                    ["id"] = DeviceId,
                    ["access_code"] = AccessCode,
                    ["mqtt_conf"] = new JsonObject
                    {
                        ["host"] = "127.0.0.1",
                        ["port"] = MqttPort,
                        ["secure"] = false,
                        ["username"] = MqttUsername,
                        ["password"] = MqttPassword,
                        ["topic_root"] = TopicRoot,
                    },
                });
        }
        if (!path.StartsWith("/api/v3/edge/"))
            return (404, null);
        if (access != AccessCode)
            return (401, null);
        if (method == "PATCH" && path == dev)
        {
            var first = Interlocked.Increment(ref heartbeats) == 1;
            var reply = Device.DeepClone().AsObject();
            reply["id"] = DeviceId;
            reply["status_id"] ??= first ? 20 : 21;
            return (200, reply);
        }
        if (method == "PUT" && path.StartsWith("/api/v3/edge/devtask/"))
            return (204, null);
        if (method == "POST" && path.StartsWith(dev + "/srp/"))
            return (204, null);
        if (method == "PUT" && path == dev + "/upload")
            return (204, null);
        return (404, null);
    }

    public async ValueTask DisposeAsync()
    {
        http.Close();
        if (broker is not null)
        {
            await broker.StopAsync();
            broker.Dispose();
        }
    }
}
