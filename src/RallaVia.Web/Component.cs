/*
 * Runs a route-table HTTP server and registers it with the app, along with its config and
 * discovery. Delete, Patch, Post, Put and Get add handlers to Dict, each keyed by a regex of
 * "METHOD pattern". Listen serves requests until cancelled, and each request is matched against
 * Dict by the same key shape. Running holds the one active listening context, guarded by
 * lock(this), so Listen and Final can replace or stop it. Setup connects config updates to Listen
 * and Final, and answers discovery probes from config, DNS and the version value.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace RallaVia.Web {
    public record Component {
        public static readonly IComponent V4 = new V4();
    }

    partial record V4 : IWeb, IComponent, IFinalize {
        public IContext? Running = null;
        /// <summary>
        /// Each Regex is a new object, so registering the same pattern twice gives two distinct
        /// keys, and Add does not reject the second one.
        /// </summary>
        public readonly Dictionary<Regex, IWeb.Handler<Task>> Dict = new();
        public void Delete(string pattern, IWeb.Handler<Task> cb) {
            Dict.Add(new Regex(Key("DELETE", pattern)), cb);
        }
        public void Patch(string pattern, IWeb.Handler<Task> cb) {
            Dict.Add(new Regex(Key("PATCH", pattern)), cb);
        }
        public void Post(string pattern, IWeb.Handler<Task> cb) {
            Dict.Add(new Regex(Key("POST", pattern)), cb);
        }
        public void Put(string pattern, IWeb.Handler<Task> cb) {
            Dict.Add(new Regex(Key("PUT", pattern)), cb);
        }
        public void Get(string pattern, IWeb.Handler<Task> cb) {
            Dict.Add(new Regex(Key("GET", pattern)), cb);
        }
        /// <summary>
        /// Builds the string that both registration and lookup match on. For example,
        /// Get("/items/\\d+") stores "GET /items/\d+", which matches the request key "GET
        /// /items/42".
        /// </summary>
        static string Key(string method, string pattern) {
            return method.ToUpper() + " " + pattern;
        }
        public Task Final(IContext o) {
            // Only emits WebClosed when a listener was actually running, so calling Final twice is
            // harmless.
            lock(this) {
                if(null != Running) {
                    Running.Cancel();
                    Running = null;
                    o.Emit(new WebClosed());
                }
                return Task.CompletedTask;
            }
        }
        public Task Listen(IContext o, IWeb.Config conf) {
            IContext running;
            lock(this) {
                // Cancelling the previous context first means a second Listen replaces the old
                // server instead of running beside it.
                Running?.Cancel();
                running = Running = o.Context();
            }
            return Loop(running, async (o) => {
                ushort port = conf.ListenPort;
                using var listen = new HttpListener();
                listen.Prefixes.Add($"http://+:{port}/");
                listen.Start();
                o.Emit(new WebListening(port));
                // Cancellation also ends the wait for the next request, which frees the port.
                while(!o.Cancelled()) {
                    // When cancellation arrives, WaitAsync throws OperationCanceledException,
                    // which Loop swallows before exiting; the using statement then disposes the
                    // listener.
                    var ctx = await listen.GetContextAsync().WaitAsync(o.Cancellation());
                    var res = ctx.Response;
                    var req = ctx.Request;
                    var method = req.HttpMethod.ToUpper();
                    var path = req.Url ?? new Uri("/", UriKind.Relative);
                    var pattern = V4.Key(method, path.AbsolutePath);
                    // The emitted work context is reused below: its event id becomes the
                    // X-Request-ID header, and its event time is the start point for the elapsed
                    // time in WebReplied.
                    var wrk = IContext.Emit(o, new WebReceived(method, path));
                    res.AddHeader("X-Request-ID", wrk.Event.Id.ToString());
                    try {
                        // IsMatch is unanchored, so a pattern can match only part of the key. The
                        // first matching entry wins, and when none matches, the fallback handler
                        // throws a 404 NotFound that the catch below turns into an error reply.
                        var h = Dict.Where(item => item.Key.IsMatch(pattern)).Select(item => item.Value).FirstOrDefault(
                            (c, _, _) => {
                                throw new NotFound(c, 404, null) { Detail = "Resource not found" };
                            }
                        );
                        await h(wrk, new HTTP.Query(ctx), new HTTP.Reply(ctx));                        
                    } catch(OperationCanceledException) {
                    } catch(Exception err) {
                        wrk.Emit(err);
                        await new HTTP.Reply(ctx).Fail(wrk, err);
                    } finally {
                        // The response is closed on every path, whether the handler succeeded,
                        // failed or was cancelled.
                        res.Close();
                    }
                    wrk.Emit(new WebReplied(res.StatusCode, DateTimeOffset.Now - wrk.Event.Time));
                }
            });
        }        
        /// <summary>
        /// Reruns the callback while the context is live, so a failure restarts the whole listener
        /// rather than ending the server.
        /// </summary>
        static async Task Loop(IContext o, Func<IContext, Task> cb) {
            while(!o.Cancelled()) {
                try {
                    await cb(o);
                } catch(OperationCanceledException) {
                } catch(HttpListenerException e) {
                    // Windows throws this when client closes connection
                    if(OperatingSystem.IsWindows()) {
                        // On Windows, error 995 retries at once, error 5 stops the server, and any
                        // other code is reported and retried after a five-second wait.
                        if(e.ErrorCode == 995)
                            continue;
                        o.Emit(e);
                        if(e.ErrorCode == 5) {
                            o.Cancel();
                        } else {
                            await o.Wait(TimeSpan.FromSeconds(5));
                        }                        
                    } else throw;
                } catch(Exception e) {
                    // Any other exception is reported and the listener restarts immediately.
                    o.Emit(e);
                }
            }
        }
        static async Task<string> FQDN(IContext o) {
            var name = Dns.GetHostName();
            var entry = await Dns.GetHostEntryAsync(name, o.Cancellation());
            return entry.HostName;
        }
        static async Task<string> HOST(IContext o) {
            var name = Dns.GetHostName();
            var entry = await Dns.GetHostEntryAsync(name, o.Cancellation());
            var v4 = entry.AddressList.Where(
                addr => addr.AddressFamily == AddressFamily.InterNetwork
            ).FirstOrDefault();
            // Uses the first IPv4 address, or falls back to the bare host name when none exists.
            return v4?.ToString() ?? name;
        }
        static async Task<ushort> PORT(IContext o) {
            var conf = o.Get<IConfig4<IWeb.Config>>();
            // With no saved config, a default Config supplies the port.
            var val = conf.Find(o) ?? new IWeb.Config();
            await Task.CompletedTask;
            return val.ListenPort;
        }
        static async Task<string> UUID(IContext o) {
            var dev = o.Get<IConfig4<DeviceInformation>>();
            var val = dev.Find(o);
            await Task.CompletedTask;
            // Returns an empty string when no device information is stored.
            return val?.ClientId ?? string.Empty;
        }
        static async Task<string> VER(IContext o) {
            var ver = o.Get(IExpress.RALLAVIA_VERSION);
            await Task.CompletedTask;
            return ver ?? string.Empty;
        }
        public void Setup(IExpress app) {
            app.Service<IWeb>(this);
            var devconf = app.Service<IConfig4>();
            app.Use(devconf.JSON<IWeb.Config>("WebConfig"));
            app.On<ClientInitializing>((_, e) => {
                var o = app.Context(e);
                var conf = o.Service<IConfig4<IWeb.Config>>();
                var val = conf.Find(o);
                // Seeds a default config only once, so later starts keep the user's saved
                // settings.
                if(val == null) {
                    conf.Save(o, new IWeb.Config());
                }
            });
            app.On<Config4Updated<IWeb.Config>>(async (_, e) => {
                // A missing Next config counts as disabled, so it stops the server.
                if(e.Data.Next?.Enable != true) {
                    await Final(app.Context(e));
                } else {
                    await Listen(app.Context(e), e.Data.Next);
                }
            });
            app.Get<IDiscover>().Search("RallaVia3", async (o, probe) => {
                return new IDiscover.Reply() {
                    service_version = await V4.VER(o),
                    service_type = "RallaVia3",
                    service_uuid = await V4.UUID(o),
                    service_fqdn = await V4.FQDN(o),
                    service_host = await V4.HOST(o),
                    service_port = await V4.PORT(o)
                };
            });
        }
    }
}
