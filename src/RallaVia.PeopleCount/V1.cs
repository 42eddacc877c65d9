/*
 * Connects to a people-counting server and turns its data into events, sensor values and detection
 * reports. The HTTP methods read the server info, log in, and list cameras with their detect
 * areas. The camera list needs a session from Token, which always reads the server info before
 * logging in. Received payloads are parsed into one PeopleCountCounted per area. Each count passes
 * through the shared throttle before it reaches interaction evaluation. Apply and Close replace or
 * drop the single WS.Client under a lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Web;

namespace RallaVia.PeopleCount;

#region Ports

internal record V1 : IPeopleCount
{
    /// <summary>
    /// Read and replaced only inside lock(this) in Apply and Close, so a config update and a close
    /// cannot interleave.
    /// </summary>
    private WS.Client? Primary = null;
    /// <summary>
    /// A single throttle instance for every PeopleCountCounted event, whatever area it came from.
    /// </summary>
    private readonly FlowControl Throttle = new(TimeSpan.FromSeconds(5.0));

    /// <summary>
    /// Lets a count through when it differs from the last count that passed, or when strictly more
    /// than Limit has elapsed since then. With Limit 5 s: 3 at t=0 passes, 3 at t=4 is blocked, 3
    /// at t=6 passes, and 4 at t=6.5 passes.
    /// </summary>
    record FlowControl(TimeSpan Limit)
    {
        private CloudEvent? LastEvent = null;
        private object? LastValue = null;

        public bool Available(CloudEvent<PeopleCountCounted> e)
        {
            // The first call always passes, because LastValue starts null and so fails the uint
            // pattern. Area names are ignored, so counts from different areas share one slot.
            lock (this)
                if (LastValue is not uint oldCount || oldCount != e.Data.Count)
                {
                    LastValue = e.Data.Count;
                    LastEvent = e;
                    return true;
                }
                else if (e.Time > (LastEvent?.Time + Limit))
                {
                    LastEvent = e;
                    return true;
                }
                else return false;
        }
    }

    #region Query

    /// ----------------------------
    private static async Task<IBackend4.ApiV3EdgeDevSrpQuery> Detect(IContext o, IBackend4.ApiV3EdgeDevAttributePeopleCount prop)
    {
        // Exceptions raised while WS.Connection builds the connection end up here. They are
        // reported as a failed detection with an "invalid parameters" note rather than thrown.
        try
        {
            return await Detect(o, WS.Connection(prop));
        }
        catch (Exception ex)
        {
            o.Emit(ex);
            return new IBackend4.ApiV3EdgeDevSrpQuery(IBackend4.ApiV3EdgeDevSrpName.PeopleCount)
            {
                detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                detection_update_time = o.Event.Time.RFC3339(),
                detection_note = "invalid parameters",
            };
        }
    }

    private static async Task<IBackend4.ApiV3EdgeDevSrpQuery> Detect(IContext o, IPeopleCount.Connection conn)
    {
        try
        {
            // The call goes through the registered IPeopleCount service, not this instance. The
            // Select calls are lazy, so channels and areas are built only when the result is
            // enumerated. Null names and ids become empty strings, but a null detectAreas leaves
            // areas null.
            IPeopleCount.ApiSourceCameraReply rep = await o.Service<IPeopleCount>().Fetch(o, new IPeopleCount.ApiSourceCameraQuery(conn));
            return new IBackend4.ApiV3EdgeDevSrpQuery(IBackend4.ApiV3EdgeDevSrpName.PeopleCount)
            {
                detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionSuccessful,
                detection_update_time = o.Event.Time.RFC3339(),
                detection_note = string.Empty,
                channels = rep.results.Select(source => new IBackend4.ApiV3EdgeDevSrpChannel
                {
                    id = source.objectId ?? string.Empty,
                    name = source.name ?? string.Empty,
                    areas = source.detectAreas?.Select(area => new IBackend4.ApiV3EdgeDevSrpChannelArea
                    {
                        id = area.objectId ?? string.Empty,
                        name = area.name ?? string.Empty,
                        type = area.type ?? string.Empty,
                    }),
                }),
            };
        }
        catch (OperationCanceledException _)
        {
            // Cancellation is not emitted and is recorded with error code 0.
            return new IBackend4.ApiV3EdgeDevSrpQuery(IBackend4.ApiV3EdgeDevSrpName.PeopleCount)
            {
                detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                detection_update_time = o.Event.Time.RFC3339(),
                detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(0, "operation canceled"),
            };
        }
        catch (Unreachable _)
        {
            // An unreachable server is not emitted either; it uses the ConnectException code.
            return new IBackend4.ApiV3EdgeDevSrpQuery(IBackend4.ApiV3EdgeDevSrpName.PeopleCount)
            {
                detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                detection_update_time = o.Event.Time.RFC3339(),
                detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(IBackend4.ApiV3EdgeDevSrpError.ConnectException, "fail to detect"),
            };
        }
        catch (OperationFailed ex)
        {
            // The note carries the HTTP status and the response body, falling back to "fail to
            // detect" when there is no body.
            o.Emit(ex);
            return new IBackend4.ApiV3EdgeDevSrpQuery(IBackend4.ApiV3EdgeDevSrpName.PeopleCount)
            {
                detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                detection_update_time = o.Event.Time.RFC3339(),
                detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(ex.Status, ex.Detail ?? "fail to detect"),
            };
        }
        catch (Exception ex)
        {
            o.Emit(ex);
            return new IBackend4.ApiV3EdgeDevSrpQuery(IBackend4.ApiV3EdgeDevSrpName.PeopleCount)
            {
                detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                detection_update_time = o.Event.Time.RFC3339(),
                detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(IBackend4.ApiV3EdgeDevSrpError.ConnectException, "fail to detect"),
            };
        }
    }

    /// ----------------------------
    public async Task<IPeopleCount.ApiUserWebLoginReply> Fetch(IContext o, IPeopleCount.ApiUserWebLoginQuery query)
    {
        // Setting Path replaces any path in ServerUri, while its scheme, host and port are kept.
        UriBuilder path = new UriBuilder(query.Conn.ServerUri)
        {
            Path = "/user/web/login",
        };

        // The credentials are sent as a JSON body.
        using var req = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = path.Uri,
            Content = JsonContent.Create(new
            {
                username = query.Conn.Username,
                password = query.Conn.Password,
            }),
        };

        HTTP.IFetch http = o.Service<HTTP.IFetch>();
        using HttpResponseMessage rep = await http.Fetch(o, req);

        // The body is read before the status check so that it can be attached to the error.
        string res = await rep.Content.ReadAsStringAsync(o.Cancellation());
        // A 423 Locked answer with SSO configured skips parsing and returns a reply wrapping SSO,
        // whose Token is used later by Token.
        if (rep.StatusCode == System.Net.HttpStatusCode.Locked && !query.Conn.ServerSSO.Blank())
            return new IPeopleCount.ApiUserWebLoginReply(new SSO(query));

        if (!rep.IsSuccessStatusCode)
        {
            // On the login path, a failed status is also emitted as PeopleCountReplied before the
            // throw.
            o.Emit<PeopleCountReplied>(new PeopleCountReplied(new IPeopleCount.Reply
            {
                statusCode = (int)rep.StatusCode,
                message = res,
            }));
            throw new OperationFailed(o, (int)rep.StatusCode, "OperationFailed", null)
            {
                Detail = res,
            };
        }

        // A body that parses to null is reported as InvalidFormat with status 400.
        if (JSON.Into<IPeopleCount.ApiUserWebLoginReply>(res, JSON.HTTP) is not IPeopleCount.ApiUserWebLoginReply ret)
            throw new InvalidFormat(o, 400, null)
            {
                Detail = "fail to parse body",
            };
        return ret;
    }

    public async Task<IPeopleCount.ApiSourceCameraReply> Fetch(IContext o, IPeopleCount.ApiSourceCameraQuery query)
    {
        // Each camera query first runs the full Token sequence, which is a server-info call plus a
        // login.
        string sid = await Token(o, query.Conn);
        // ParseQueryString("") gives an empty collection whose ToString URL-encodes the session
        // id.
        var qs = HttpUtility.ParseQueryString("");
        qs.Add("sessionId", sid);

        UriBuilder path = new UriBuilder(query.Conn.ServerUri)
        {
            Path = "/source/camera",
            Query = qs.ToString(),
        };

        using var req = new HttpRequestMessage
        {
            Method = HttpMethod.Get,
            RequestUri = path.Uri,
        };

        HTTP.IFetch http = o.Service<HTTP.IFetch>();
        using HttpResponseMessage rep = await http.Fetch(o, req);

        string res = await rep.Content.ReadAsStringAsync(o.Cancellation());
        if (!rep.IsSuccessStatusCode)
        {
            throw new OperationFailed(o, (int)rep.StatusCode, "OperationFailed", null)
            {
                Detail = res,
            };
        }

        if (JSON.Into<IPeopleCount.ApiSourceCameraReply>(res, JSON.HTTP) is not IPeopleCount.ApiSourceCameraReply ret)
            throw new InvalidFormat(o, 400, null)
            {
                Detail = "fail to parse body",
            };
        return ret;
    }

    public async Task<IPeopleCount.ApiServerInfoReply> Fetch(IContext o, IPeopleCount.ApiServerInfoQuery query)
    {
        UriBuilder path = new UriBuilder(query.Conn.ServerUri)
        {
            Path = "/server/info",
        };

        using var req = new HttpRequestMessage
        {
            Method = HttpMethod.Get,
            RequestUri = path.Uri,
        };

        HTTP.IFetch http = o.Service<HTTP.IFetch>();
        using HttpResponseMessage rep = await http.Fetch(o, req);

        // A failed status does not throw here. text stays null, which Version turns into "unable
        // to determine" and Token into "unknown".
        var ret = new IPeopleCount.ApiServerInfoReply();

        if (rep.IsSuccessStatusCode)
            ret.text = await rep.Content.ReadAsStringAsync(o.Cancellation());

        return ret;
    }

    public async Task<string> Version(IContext o, IPeopleCount.Connection conn)
        => (await Fetch(o, new IPeopleCount.ApiServerInfoQuery(conn))).text
        ?? "unable to determine";

    public async Task<string> Token(IContext o, IPeopleCount.Connection conn)
    {
        IPeopleCount.ApiServerInfoReply info = await Fetch(o, new IPeopleCount.ApiServerInfoQuery(conn));
        o.Emit(new PeopleCountDiscovered(info.text ?? "unknown"));
        IPeopleCount.ApiUserWebLoginReply reply = await Fetch(o, new IPeopleCount.ApiUserWebLoginQuery(conn));
        // Prefers the SSO token when the login returned one, then sessionId, then an empty string.
        return await (reply.SSO?.Token(o) ?? Task.FromResult(reply.sessionId ?? string.Empty));
    }
    #endregion

    public Task Apply(IContext o, IPeopleCount.Config conf)
    {
        lock (this)
        {
            // The old client is closed before a new one is made. Its Close result is not awaited.
            if (Primary != null)
            {
                Primary.Close(o);
                Primary = null;
            }

            if (conf.Primary != null)
            {
                Primary = new WS.Client(conf.Primary);
            }

            // Connect is started inside the lock, but the returned task is awaited by the caller
            // outside it. When no primary is configured it completes at once.
            return Task.WhenAll(new Task[]
                {
                    Primary?.Connect(o) ?? Task.CompletedTask,
                });
        }
    }

    public Task Close(IContext o)
    {
        lock (this)
        {
            if (Primary != null)
            {
                Primary.Close(o);
                Primary = null;
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Config.Setup runs before the Report middleware and the handlers are registered.
    /// </summary>
    public void Setup(IExpress app)
    {
        Config.Setup(app);

        app.Use(new Report());
        app.On<PeopleCountCounted>(
            (o, e) =>
            {
                // A blocked count becomes PeopleCountThrottled and never reaches Evaluate.
                if (!Throttle.Available(e))
                {
                    app.Context(e).Emit<PeopleCountThrottled>(new PeopleCountThrottled());
                    return;
                }
                IContext<PeopleCountCounted> ctx = app.Context(e);
                // The count is passed as the Traffic output of the people-count sensor type.
                ctx.Get<Interaction.IControl>().Evaluate(
                    ctx,
                    new Sensor.Value(
                        IPeopleCount.Sensor.TypeName,
                        IPeopleCount.Sensor.Traffic.Output,
                        e.Data.Count)
                );
            }
        );

        app.On<PeopleCountReceived>(
            (o, e) =>
            {
                // A payload is first tried as a Reply, and only one with a non-null statusCode
                // counts as one. Anything else is tried as a detection list under the TEXT rules.
                if (JSON.Into<IPeopleCount.Reply>(e.Data.Content, JSON.HTTP) is { statusCode: not null } rep)
                {
                    app.Context(e).Emit<PeopleCountReplied>(new PeopleCountReplied(rep));
                    return;
                }
                if (JSON.Into<IEnumerable<IPeopleCount.ApiDNNDetection>>(e.Data.Content, JSON.TEXT) is IEnumerable<IPeopleCount.ApiDNNDetection> dets)
                {
                    IContext<PeopleCountReceived> ctx = app.Context(e);
                    // Two detections with two areas each, where three of the areas have a traffic
                    // count, emit three PeopleCountCounted events. An area without a name gets an
                    // empty name.
                    foreach (IPeopleCount.ApiDNNDetection det in dets)
                        if (det.areas is not null)
                            foreach (IPeopleCount.ApiDNNDetectionArea area in det.areas)
                                if (area.count?.traffic is not null)
                                {
                                    ctx.Emit<PeopleCountCounted>(new PeopleCountCounted(area.name ?? string.Empty, area.count.traffic.Value));
                                }
                }
            }
        );

        app.On<ConfigUpdated<IPeopleCount.Config>>(
            (o, e) =>
            {
                IContext<ConfigUpdated<IPeopleCount.Config>> ctx = app.Context(e);
                // A null Next means the config was removed, so the client is closed instead of
                // reapplied.
                return e.Data.Next is { } conf ? Apply(ctx, conf) : Close(ctx);
            }
        );

        app.Get<Command.IControl>().Handle(
                IBackend4.ApiV3MQTTDevCommand.DetectSRPs,
                async (o, cmd) =>
                {
                    // Commands without a peoplecount profile are ignored. Otherwise Detect turns
                    // every failure into a report, so the backend always receives one.
                    if (cmd.detect_srps?.peoplecount is { } sensor_profile)
                    {
                        IBackend4 http = o.Service<IBackend4>();
                        IBackend4.ApiV3EdgeDevSrpQuery rep = await Detect(o, sensor_profile);
                        await http.Fetch(o, rep);
                    }
                }
        );
    }
}
#endregion
