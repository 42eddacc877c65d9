/*
 * Logs in to a face-matching server over HTTP, lists its sources, and turns the person and match
 * events it reports into sensor values. Token chains a server-info request and a login request;
 * the login reply carries either a session id or an SSO object that supplies the token.
 * FacematchReceived payloads are parsed and re-emitted as narrower events, and the Detected and
 * Recognized ones are built into Sensor.Value sequences for Interaction.IControl.Evaluate. Config
 * updates replace or clear the single Primary client under a lock. A DetectSRPs command lists the
 * sources and posts the outcome to IBackend4, failures included.
 */
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Json;
using System.Web;
using System;
using System.Text.Json;

namespace RallaVia.Facematch
{
    record V4 : IFacematch
    {
        /// <summary>
        /// Assigned or cleared only inside lock(this) in Apply and Close, and null whenever the
        /// current config has no Primary.
        /// </summary>
        WS.Client? Primary;

        public V4() { }

        /// <summary>
        /// Posts the connection's username and password as JSON. A 423 Locked reply combined with a
        /// non-blank ServerSSO yields a reply wrapping an SSO object instead of a parsed body.
        /// </summary>
        public async Task<IFacematch.ApiUserWebLoginReply> Fetch(IContext o, IFacematch.ApiUserWebLoginQuery query)
        {
            HTTP.IFetch http = o.Service<HTTP.IFetch>();
            // Setting Path replaces whatever path ServerUri had, keeping its scheme, host and
            // port.
            UriBuilder uri = new(query.Conn.ServerUri) { Path = "/user/web/login" };

            using var request = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = uri.Uri, 
                Content = JsonContent.Create(new { username = query.Conn.Username, password = query.Conn.Password })
            };
            
            using var response = await http.Fetch(o,request);

            // The body is read before any status check so it can serve as the error detail or the
            // parsed reply.
            string body = await response.Content.ReadAsStringAsync(o.Cancellation());

            // This must come before the success check because 423 is not a success code; with a
            // blank ServerSSO a 423 falls through to the failure path below.
            if (response.StatusCode == HttpStatusCode.Locked && !Format.Blank(query.Conn.ServerSSO))
            {
                return new(new SSO(query));
            }

            if (!response.IsSuccessStatusCode)
            {
                // The failure is emitted as a FacematchReplied event before throwing, so listeners
                // see the server's status and body even if the caller catches the exception.
                o.Emit(new FacematchReplied(new()
                {
                    statusCode = (int)response.StatusCode,
                    message = body
                }));

                throw new OperationFailed(o, (int)response.StatusCode, nameof(OperationFailed)) 
                { 
                    Detail = body
                };
            }

            // A body that parses to null is reported as InvalidFormat with status 400, even though
            // the HTTP call itself succeeded.
            return JSON.Into<IFacematch.ApiUserWebLoginReply>(body, JSON.HTTP) ?? throw new InvalidFormat(o, 400) 
            { 
                Detail = "fail to parse body" 
            };
        }

        /// <summary>
        /// Never throws on an HTTP error status; text stays null on failure so callers can fall
        /// back to their own wording.
        /// </summary>
        public async Task<IFacematch.ApiServerInfoReply> Fetch(IContext o, IFacematch.ApiServerInfoQuery query)
        {
            HTTP.IFetch http = o.Service<HTTP.IFetch>();
            UriBuilder uri = new(query.Conn.ServerUri) { Path = "/server/info" };

            using var request = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = uri.Uri
            };

            using var response = await http.Fetch(o, request);

            var reply = new IFacematch.ApiServerInfoReply();

            if (response.IsSuccessStatusCode) {
                reply.text = await response.Content.ReadAsStringAsync(o.Cancellation());
            } else {
                reply.text = null;
            };

            return reply;
        }

        public async Task<IFacematch.ApiSourceAllReply> Fetch(IContext o, IFacematch.ApiSourceAllQuery query)
        {
            // Token performs its own server-info and login requests, so one source listing costs
            // at least three HTTP requests.
            string sessionId = await Token(o, query.Conn);

            HTTP.IFetch http = o.Service<HTTP.IFetch>();

            // An empty parsed collection is used so that ToString URL-encodes the pair, e.g. a
            // session id "a b" becomes "sessionId=a+b".
            System.Collections.Specialized.NameValueCollection param = HttpUtility.ParseQueryString("");
            param.Add("sessionId", sessionId);

            UriBuilder uri = new(query.Conn.ServerUri) { Path = "/source/all", Query = param.ToString() };

            using var request = new HttpRequestMessage
            {
                Method = HttpMethod.Get,
                RequestUri = uri.Uri
            };

            using var response = await http.Fetch(o, request);

            string body = await response.Content.ReadAsStringAsync(o.Cancellation());

            if (!response.IsSuccessStatusCode)
            {
                throw new OperationFailed(o, (int)response.StatusCode, nameof(OperationFailed))
                {
                    Detail = body
                };
            }

            IFacematch.ApiSourceAllReply result = JSON.Into<IFacematch.ApiSourceAllReply>(body, JSON.HTTP) ?? throw new InvalidFormat(o, 400) 
            { 
                Detail = "fail to parse body" 
            };

            // A successful HTTP status is not enough: a missing result flag counts as false and is
            // raised as a 500 with the server's message.
            if (!result.result.GetValueOrDefault())
            {
                throw new OperationFailed(o, 500, nameof(OperationFailed)) 
                { 
                    Detail = result.message ?? "fail to query all source" 
                };
            }

            return result;
        }

        public async Task<string> Version(IContext o, IFacematch.Connection conn)
        {
            // Reuses the server-info request; a failed request yields the fixed text instead of an
            // exception.
            return (await Fetch(o, new IFacematch.ApiServerInfoQuery(conn))).text ?? "unable to determine";
        }

        /// <summary>
        /// Server info is fetched first only to emit FacematchDiscovered, and its failure does not
        /// stop the login.
        /// </summary>
        public async Task<string> Token(IContext o, IFacematch.Connection conn)
        {
            IFacematch.ApiServerInfoReply info = await Fetch(o, new IFacematch.ApiServerInfoQuery(conn));

            o.Emit(new FacematchDiscovered(info.text ?? "unknown"));

            IFacematch.ApiUserWebLoginReply reply = await Fetch(o, new IFacematch.ApiUserWebLoginQuery(conn));
            
            var sso = reply.SSO;

            if (sso is not null)
            {
                return await sso.Token(o);
            }
            else
            {
                // A login reply without a session id gives an empty string rather than an error,
                // so the source listing then sends an empty sessionId.
                return reply.sessionId ?? String.Empty;
            }
        }

        /// <summary>
        /// Each helper returns null when its field is missing; those entries are filtered out and
        /// Cast drops the nullable type. For a Person the tags value is always present and always
        /// empty.
        /// </summary>
        public IEnumerable<Sensor.Value> Build(IFacematch.Person person)
        {
            return (from data in new[] { 
                Emotion(person), Gender(person),
                StayTime(person), StayAt(person), 
                Age(person), PersonId(person), new Sensor.Value(IFacematch.SensorType, IFacematch.PersonTags, Array.Empty<string>()) 
            }
            where data is not null select data).Cast<Sensor.Value>();
        }

        /// <summary>
        /// The Person helpers also accept a Match here. Tags come from personTags and are left out
        /// entirely when that list is null.
        /// </summary>
        public IEnumerable<Sensor.Value> Build(IFacematch.Match person)
        {
            return (from data in new[] 
            { 
                Emotion(person), Gender(person),
                StayTime(person), StayAt(person),
                Age(person), PersonId(person), PersonTags(person) 
            }
            where data is not null select data).Cast<Sensor.Value>();
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; any exception from Evaluate surfaces
        /// directly to the caller.
        /// </summary>
        public Task Update(IContext o, IFacematch.Person person)
        {
            Interaction.IControl ctrl = o.Get<Interaction.IControl>();
            var values = Build(person);

            ctrl.Evaluate(o, values);

            return Task.CompletedTask;
        }

        public Task Update(IContext o, IFacematch.Match person)
        {
            Interaction.IControl ctrl = o.Get<Interaction.IControl>();
            var values = Build(person);

            ctrl.Evaluate(o, values);

            return Task.CompletedTask;
        }

        /// <summary>
        /// The old client is closed and dropped before the new one is created, so at most one
        /// client is held at a time. The Connect task is started inside the lock, but the caller
        /// awaits it after the lock is released.
        /// </summary>
        public Task Apply(IContext o, IFacematch.Config conf)
        {
            lock (this) {
                if (Primary != null) {
                    Primary.Close(o);
                    Primary = null;
                }

                if (conf.Primary != null)
                {
                    Primary = new WS.Client(conf.Primary);
                }

                // With no Primary configured, a completed task is returned, so applying an empty
                // config only closes the old client.
                return Task.WhenAll(Primary?.Connect(o) ?? Task.CompletedTask);
            }
        }

        /// <summary>
        /// Shares the clearing steps with Apply; calling it when nothing is open is a no-op.
        /// </summary>
        public Task Close(IContext o)
        {
            lock (this) {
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
            Config.Setup(app);

            app.Use(new Report());

            // The handler resolves IFacematch from the event's context rather than using this
            // instance.
            app.On<FacematchDetected>(async (object? o, CloudEvent<FacematchDetected> e) =>
            {
                var ctx = app.Context(e);

                await ctx.Service<IFacematch>().Update(ctx, e.Data.Person);
            });

            app.On<FacematchRecognized>(async (object? o, CloudEvent<FacematchRecognized> e) =>
            {
                var ctx = app.Context(e);

                await ctx.Service<IFacematch>().Update(ctx, e.Data.Person);
            });

            // The checks are ordered: any statusCode marks an error reply first, then an ended
            // merge settles. A started merge becomes Detected when isMatch is false, or Recognized
            // when isMatch is not false and a personId is present. Anything else, including an
            // unparsable payload, is dropped without an event.
            app.On<FacematchReceived>((object? o, CloudEvent<FacematchReceived> e) =>
            {
                IFacematch.Match? data = JSON.Into<IFacematch.Match>(e.Data.Content, JSON.HTTP);

                if (data is not null)
                {
                    if (data.statusCode is not null)
                    {
                        app.Context(e).Emit(new FacematchReplied(data));
                    }
                    else if (data.mergeStatus == IFacematch.MergeEnded)
                    {
                        app.Context(e).Emit(new FacematchSettled(data));
                    }
                    else if (data.mergeStatus == IFacematch.MergeStarted)
                    {
                        if (data.isMatch == false)
                        {
                            app.Context(e).Emit(new FacematchDetected(data));
                        }
                        else if (data.personId is not null)
                        {
                            app.Context(e).Emit(new FacematchRecognized(data));
                        }
                    }
                }
            });

            // A null Next config means the configuration was removed, so the client is closed
            // instead of replaced.
            app.On<ConfigUpdated<IFacematch.Config>>(async (object? o, CloudEvent<ConfigUpdated<IFacematch.Config>> e) =>
            {
                var ctx = app.Context(e);
                IFacematch.Config? next = e.Data.Next;

                if (next is not null)
                {
                    await Apply(ctx, next);
                }
                else
                {
                    await Close(ctx);
                }
            });

            app.On<ProgramScheduled>((object? o, CloudEvent<ProgramScheduled> e) =>
            {
                var ctx = app.Context(e);

                // Asks the config service to locate the current config on every scheduled program
                // tick.
                ctx.Cfg<IFacematch.Config>().Find(ctx);
            });

            app.Get<Command.IControl>().Handle(IBackend4.ApiV3MQTTDevCommand.DetectSRPs, async delegate (IContext o, IBackend4.ApiV3MQTTDevCommand cmd)
            {
                // Commands without facematch attributes are ignored. Otherwise a detection result
                // is always posted to the backend, because Detect turns failures into a
                // failed-state query instead of throwing.
                if (cmd.detect_srps?.facematch is not null)
                {
                    IBackend4 http = o.Service<IBackend4>();
                    IBackend4.ApiV3EdgeDevSrpQuery query = await Detect(o, cmd.detect_srps.facematch);

                    await http.Fetch(o, query);
                }

                return;
            });
        }

        static Sensor.Value? Emotion(IFacematch.Person data)
        {
            // Null or empty emotion produces no value, so Build leaves it out.
            if (String.IsNullOrEmpty(data.ext?.emotion))
            {
                return null;
            }

            return new Sensor.Value(IFacematch.SensorType, IFacematch.Emotion, data.ext?.emotion!);
        }

        static Sensor.Value? Gender(IFacematch.Person data)
        {
            if (String.IsNullOrEmpty(data.ext?.gender))
            {
                return null;
            }

            return new Sensor.Value(IFacematch.SensorType, IFacematch.Gender, data.ext?.gender!);
        }

        static Sensor.Value? Age(IFacematch.Person data)
        {
            // The check runs on the string form of age, but the value passed on is the age object
            // itself, not its string.
            if (String.IsNullOrEmpty(data.ext?.age?.ToString()))
            {
                return null;
            }

            return new Sensor.Value(IFacematch.SensorType, IFacematch.Age, data.ext?.age!);
        }

        static Sensor.Value? StayTime(IFacematch.Person data)
        {
            // Stay time is reported only once the merge has ended; a started merge yields no stay
            // time even if the field is set.
            if (data.mergeStatus == IFacematch.MergeEnded && data.stayTimeMillisecond is not null)
            {
                return new Sensor.Value(IFacematch.SensorType, IFacematch.StayTime, data.stayTimeMillisecond!);
            }

            return null;
        }

        static Sensor.Value? StayAt(IFacematch.Person data)
        {
            // The merge start date is reported whenever present, regardless of merge status.
            if (data.mergeStartDate is not null)
            {
                return new Sensor.Value(IFacematch.SensorType, IFacematch.StayAt, data.mergeStartDate!);
            }

            return null;
        }

        static Sensor.Value? PersonId(IFacematch.Person data)
        {
            if (String.IsNullOrEmpty(data.personId))
            {
                return null;
            }

            return new Sensor.Value(IFacematch.SensorType, IFacematch.PersonID, data.personId);
        }

        static Sensor.Value? PersonTags(IFacematch.Match data)
        {
            if (data.personTags is not null)
            {
                // Only tag names are forwarded, and an empty tag list still produces a value with
                // no entries.
                return new Sensor.Value(IFacematch.SensorType, IFacematch.PersonTags, data.personTags.Select(tag => tag.name));
            }

            return null;
        }

        /// <summary>
        /// The inner Detect catches every exception itself, so this catch mainly covers failures in
        /// WS.Connection for the given attributes, reported as "invalid parameters".
        /// </summary>
        static async Task<IBackend4.ApiV3EdgeDevSrpQuery> Detect(IContext o, IBackend4.ApiV3EdgeDevAttributeFacematch prop)    
        {
            try {
                return await Detect(o, WS.Connection(prop));
            } 
            
            catch (Exception ex)
            {
                o.Emit(ex);

                return new(IBackend4.ApiV3EdgeDevSrpName.Facematch)
                {
                    detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                    detection_update_time = o.Event.Time.RFC3339(),
                    detection_note = "invalid parameters"
                };
            }
        }

        /// <summary>
        /// Maps each outcome to a Facematch SRP query stamped with the triggering event's time. The
        /// catch clauses run from most to least specific, so reordering them would route everything
        /// to the generic branch.
        /// </summary>
        static async Task<IBackend4.ApiV3EdgeDevSrpQuery> Detect(IContext o, IFacematch.Connection conn)
        {
            try {
                IFacematch.ApiSourceAllReply sources = await o.Service<IFacematch>().Fetch(o, new IFacematch.ApiSourceAllQuery(conn));

                return new(IBackend4.ApiV3EdgeDevSrpName.Facematch)
                {
                    detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionSuccessful,
                    detection_update_time = o.Event.Time.RFC3339(),
                    detection_note = String.Empty,
                    channels = from source in sources.content
                               select new IBackend4.ApiV3EdgeDevSrpChannel
                               {
                                   // Missing source ids or names become empty strings rather than
                                   // dropping the channel.
                                   id = source.objectId ?? String.Empty,
                                   name = source.name ?? String.Empty
                               }
                };
            }

            catch (OperationCanceledException)
            {
                // Cancellation is not emitted as an error and is noted with code 0.
                return new(IBackend4.ApiV3EdgeDevSrpName.Facematch)
                {
                    detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                    detection_update_time = o.Event.Time.RFC3339(),
                    detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(0, "operation canceled")
                };
            }

            catch (Unreachable)
            {
                // An unreachable server is reported as a connect failure without emitting the
                // exception.
                return new(IBackend4.ApiV3EdgeDevSrpName.Facematch)
                {
                    detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                    detection_update_time = o.Event.Time.RFC3339(),
                    detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(IBackend4.ApiV3EdgeDevSrpError.ConnectException, "fail to detect")
                };
            }

            catch (OperationFailed ex)
            {
                // The HTTP status and server detail carry into the note, e.g. a 401 with body
                // "denied" gives Note(401, "denied").
                o.Emit(ex);

                return new(IBackend4.ApiV3EdgeDevSrpName.Facematch)
                {
                    detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                    detection_update_time = o.Event.Time.RFC3339(),
                    detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(ex.Status, ex.Detail ?? "fail to detect")
                };
            }

            catch (Exception ex) 
            {
                // Any other failure, including a body that cannot be parsed, is emitted and then
                // reported as a connect failure.
                o.Emit(ex);

                return new(IBackend4.ApiV3EdgeDevSrpName.Facematch)
                {
                    detection_status_id = IBackend4.ApiV3EdgeDevSrpState.DetectionFailed,
                    detection_update_time = o.Event.Time.RFC3339(),
                    detection_note = IBackend4.ApiV3EdgeDevSrpError.Note(IBackend4.ApiV3EdgeDevSrpError.ConnectException, "fail to detect")
                };
            }
        }
    }
}
