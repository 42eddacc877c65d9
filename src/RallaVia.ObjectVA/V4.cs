/*
 * Connects the app to an ObjectVA server over HTTP and wires ObjectVA events into the rest of the
 * app. Login posts the credentials, and an HTTP 423 reply hands off to an SSO object when an SSO
 * server is set. Listing sources first calls Token, which fetches the server info, emits a
 * discovery event and then logs in for a session id. Setup registers handlers that replace or
 * close the one WS client held in Primary, sort incoming payloads into replies or detections, and
 * pass detected labels to the control evaluator. It also handles the DetectSRPs command by listing
 * sources and posting the result to the backend, turning failures into DetectionFailed records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Web;

namespace RallaVia.ObjectVA
{
    internal record V4 : IObjectVA
    {
        /// <summary>
        /// The only live WS client. Apply replaces it and Close clears it, both inside a lock on
        /// this record.
        /// </summary>
        WS.Client? Primary = null;

        public V4() { }

        ///<returns cref="IObjectVA.ApiUserWebLoginReply">ApiUserWebLoginReply</returns>
        public async Task<IObjectVA.ApiUserWebLoginReply> Fetch(IContext o, IObjectVA.ApiUserWebLoginQuery query)
        {
            var http = o.Service<HTTP.IFetch>();
            // Setting Path keeps the scheme, host and port of ServerUri but drops any path it
            // already had.
            var uri = new UriBuilder(query.Conn.ServerUri) { Path = "/user/web/login" };

            using var req = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = uri.Uri,
                Content = JsonContent.Create(new
                {
                    username = query.Conn.Username,
                    password = query.Conn.Password
                })
            };

            using var res = await http.Fetch(o, req);
            // The body is read before the status check so the same text can serve as error detail
            // or as JSON to parse.
            var body = await res.Content.ReadAsStringAsync(o.Cancellation());

            // A 423 reply counts as an SSO hand-off only when ServerSSO is not blank. Otherwise it
            // is not a success status, so it reaches the failure branch and throws with status
            // 423.
            if (res.StatusCode == HttpStatusCode.Locked && !Format.Blank(query.Conn.ServerSSO))
                return new IObjectVA.ApiUserWebLoginReply(new SSO(query));

            if (!res.IsSuccessStatusCode)
            {
                // The reply event is emitted before the throw, so listeners still see the status
                // code and body of a failed login.
                o.Emit(new ObjectVAReplied(new() { statusCode = (int?)res.StatusCode, message = body }));
                throw new OperationFailed(o, statusCode: (int)res.StatusCode)
                {
                    Detail = body
                };
            }

            return JSON.Into<IObjectVA.ApiUserWebLoginReply>(body, JSON.HTTP) ?? throw new InvalidFormat(o)
            {
                Detail = "fail to parse body"
            };
        }

        ///<returns cref="IObjectVA.ApiServerInfoReply">ApiServerInfoReply</returns>
        public async Task<IObjectVA.ApiServerInfoReply> Fetch(IContext o, IObjectVA.ApiServerInfoQuery query)
        {
            var http = o.Service<HTTP.IFetch>();
            var uri = new UriBuilder(query.Conn.ServerUri) { Path = "/server/info" };

            using var req = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = uri.Uri
            };

            using var res = await http.Fetch(o, req);

            var reply = new IObjectVA.ApiServerInfoReply();

            // A non-success status does not throw here; text is just null. Version turns that into
            // "unable to determine" and Token reports it as "unknown".
            reply.text = res.IsSuccessStatusCode ? await res.Content.ReadAsStringAsync(o.Cancellation()) : null;
            return reply;
        }

        ///<returns cref="IObjectVA.ApiSourceAllReply">ApiSourceAllReply</returns>
        public async Task<IObjectVA.ApiSourceAllReply> Fetch(IContext o, IObjectVA.ApiSourceAllQuery query)
        {
            // Each source listing runs a fresh server-info request and login, because the session
            // id is not kept between calls.
            var sessionId = await Token(o, query.Conn);
            var http = o.Service<HTTP.IFetch>();
            // Parsing an empty string gives an empty collection whose ToString URL-encodes its
            // entries. A session id of abc becomes the query sessionId=abc.
            var vars = System.Web.HttpUtility.ParseQueryString("");

            vars.Add("sessionId", sessionId);

            var uri = new UriBuilder(query.Conn.ServerUri)
            {
                Path = "/source/all",
                Query = vars.ToString()
            };

            using var req = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = uri.Uri
            };

            using var res = await http.Fetch(o, req);
            var body = await res.Content.ReadAsStringAsync(o.Cancellation());

            if (!res.IsSuccessStatusCode)
            {
                throw new OperationFailed(o, statusCode: (int)res.StatusCode)
                {
                    Detail = body
                };
            }

            var content = JSON.Into<IObjectVA.ApiSourceAllReply>(body, JSON.HTTP) ?? throw new InvalidFormat(o)
            {
                Detail = "fail to parse body"
            };

            // GetValueOrDefault treats a missing result as false. An HTTP 200 whose result is
            // absent or false still becomes OperationFailed with status 500.
            if (!content.result.GetValueOrDefault())
                throw new OperationFailed(o, statusCode: 500)
                {
                    Detail = content.message ?? "fail to query all source"
                };

            return content;
        }

        public async Task<string> Version(IContext o, IObjectVA.Connection conn)
        {
            var reply = await Fetch(o, new IObjectVA.ApiServerInfoQuery(conn));

            return reply.text ?? "unable to determine";
        }

        public async Task<string> Token(IContext o, IObjectVA.Connection conn)
        {
            var info = await Fetch(o, new IObjectVA.ApiServerInfoQuery(conn));

            o.Emit(new ObjectVADiscovered(info.text ?? "unknown"));

            var reply = await Fetch(o, new IObjectVA.ApiUserWebLoginQuery(conn));

            // An SSO reply takes its token from the SSO object. Otherwise the login's sessionId is
            // used, or an empty string when the reply has none.
            return await (reply.SSO?.Token(o) ?? Task.FromResult<string>(reply.sessionId ?? string.Empty));
        }

        public Task Notify(IContext o, IEnumerable<IObjectVA.Object> detected)
        {
            var control = o.Get<Interaction.IControl>();

            // Each label is passed once, however many objects or sources carry it. The sequence is
            // passed as a deferred query.
            control.Evaluate(o, new Sensor.Value("ObjectVA", "ObjectsDetected", detected.Select(detobj => detobj.label).Distinct()));

            return Task.CompletedTask;
        }

        public Task Apply(IContext o, IObjectVA.Config conf)
        {
            // The old client is always closed before a new one is built, even when the new config
            // holds the same connection.
            lock (this)
            {
                if (Primary != null)
                {
                    Primary.Close(o);
                    Primary = null;
                }

                if (conf.Primary != null)
                {
                    Primary = new(conf.Primary);
                }

                // The connect task is started inside the lock but is awaited by the caller after
                // the lock is released.
                return Task.WhenAll(new Task[] { Primary?.Connect(o) ?? Task.CompletedTask });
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

        public void Setup(IExpress app)
        {
            // Config.Setup runs before the handlers below, which react to ConfigUpdated for this
            // config type.
            Config.Setup(app);

            app.Use(new Report());

            app.On<ConfigUpdated<IObjectVA.Config>>(async (_, e) =>
            {
                var o = app.Context(e);
                var ObjectVA = o.Service<IObjectVA>();
                // A null Next means the config was removed.
                var conf = e.Data.Next;

                // dispose service if config is removed
                if (conf == null) await ObjectVA.Close(o);// dispose all existed service

                // create service and replace the old service if the config is overwritten
                else await ObjectVA.Apply(o, conf);
            });

            app.On<DeviceTerminated>(async (_, e) =>
            {
                var o = app.Context(e);
                var ObjectVA = o.Service<IObjectVA>();

                await ObjectVA.Close(o);
            });

            // Keeps only tags with a traffic count above zero, then the first tag of each name.
            // Tags car(2), car(0) and person(1) yield car and person. A camera with null tags
            // yields nothing.
            static IEnumerable<IObjectVA.Object> Objects(IObjectVA.Camera cam) =>
                cam.tags?
                    .Where(tag => (tag.count?.traffic ?? 0) > 0)
                    .DistinctBy(tag => tag.name)
                    .Select(tag => new IObjectVA.Object
                    {
                        label = tag.name,
                        sourceId = cam.sourceId
                    }) ?? Enumerable.Empty<IObjectVA.Object>();

            app.On<ObjectVAReceived>((_, e) =>
            {
                // The order of the checks matters: a status code marks a reply, a non-empty
                // objects list marks a detection, and only then is the content re-parsed as a
                // camera array. A payload with an empty objects list falls through to the camera
                // parse.
                var detect = JSON.Into<IObjectVA.Detection>(e.Data.Content, JSON.HTTP);

                var o = app.Context(e);

                // echo reply from ObjectVA inference EP
                if (detect?.statusCode.HasValue == true)
                {
                    o.Emit(new ObjectVAReplied(detect));
                    return;
                }

                // analytic data from ObjectVA camera EP
                if (detect?.inference?.objects != null && detect.inference.objects.Any())
                {
                    o.Emit(new ObjectVADetected(detect.inference.objects));
                    return;
                }

                // snapshot from ObjectVA camera EP without inference EP
                if (JSON.Into<IEnumerable<IObjectVA.Camera>>(e.Data.Content, JSON.TEXT, out var cams))
                {
                    // Objects from all cameras are merged into one detection event. Labels that
                    // repeat across cameras are removed later by Notify.
                    o.Emit(new ObjectVADetected(cams.SelectMany(Objects)));
                }
            });

            app.On<ObjectVADetected>(async (_, e) =>
            {
                var o = app.Context(e);
                var ObjectVA = o.Service<IObjectVA>();

                await ObjectVA.Notify(o, e.Data.List);
            });

            // A command without an objectva property is ignored, and nothing is posted to the
            // backend.
            app.Get<Command.IControl>().Handle(IBackend4.ApiV3MQTTDevCommand.DetectSRPs, async (o, cmd) =>
            {
                if (cmd.detect_srps?.objectva != null)
                {
                    var http = o.Service<IBackend4>();
                    var api = await Detect(o, cmd.detect_srps.objectva);

                    await http.Fetch(o, api);
                }
            });
        }

        /// <summary>
        /// The inner Detect catches every exception itself, so this catch handles failures from
        /// WS.Connection while it builds the connection from the property. Those are reported as
        /// "invalid parameters".
        /// </summary>
        static async Task<IBackend4.ApiV3EdgeDevSrpQuery> Detect(IContext o, IBackend4.ApiV3EdgeDevAttributeObjectVA prop)
        {
            try
            {
                return await Detect(o, WS.Connection(prop));
            }
            catch (Exception e)
            {
                o.Emit(e);

                return new(IBackend4.ApiV3EdgeDevSrpName.ObjectVA)
                {
                    detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                    detection_update_time = Format.RFC3339(o.Event.Time),
                    detection_note = "invalid parameters"
                };
            }
        }

        static async Task<IBackend4.ApiV3EdgeDevSrpQuery> Detect(IContext o, IObjectVA.Connection conn)
        {
            try
            {
                // The service is resolved from the context, so the registered IObjectVA instance
                // does the fetch.
                var sources = await o.Service<IObjectVA>().Fetch(o, new IObjectVA.ApiSourceAllQuery(conn));

                return new(IBackend4.ApiV3EdgeDevSrpName.ObjectVA)
                {
                    detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionSuccessful,
                    detection_update_time = Format.RFC3339(o.Event.Time),
                    detection_note = string.Empty,
                    channels = sources.content.Select(source => new IBackend4.ApiV3EdgeDevSrpChannel()
                    {
                        id = source.objectId ?? string.Empty,
                        name = source.name ?? string.Empty
                    })
                };
            }
            catch (OperationCanceledException)
            {
                // A cancellation is not emitted as an error and is reported with code 0.
                return new(IBackend4.ApiV3EdgeDevSrpName.ObjectVA)
                {
                    detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                    detection_update_time = Format.RFC3339(o.Event.Time),
                    detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(0, "operation canceled")
                };
            }
            catch (Unreachable)
            {
                // Unreachable is not emitted either and is reported under the ConnectException
                // code.
                return new(IBackend4.ApiV3EdgeDevSrpName.ObjectVA)
                {
                    detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                    detection_update_time = Format.RFC3339(o.Event.Time),
                    detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(IBackend4.ApiV3EdgeDevSrpError.ConnectException, "fail to detect")
                };
            }
            catch (OperationFailed e)
            {
                // The status and detail of a failed request are carried into the note, for example
                // status 500 with the server's message from a false result.
                o.Emit(e);

                return new(IBackend4.ApiV3EdgeDevSrpName.ObjectVA)
                {
                    detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                    detection_update_time = Format.RFC3339(o.Event.Time),
                    detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(e.Status, e.Detail ?? "fail to detect")
                };
            }
            catch (Exception e)
            {
                // Any other exception is emitted and then reported under the same ConnectException
                // note as an unreachable server.
                o.Emit(e);

                return new(IBackend4.ApiV3EdgeDevSrpName.ObjectVA)
                {
                    detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                    detection_update_time = Format.RFC3339(o.Event.Time),
                    detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(IBackend4.ApiV3EdgeDevSrpError.ConnectException, "fail to detect")
                };
            }
        }
    }
}
