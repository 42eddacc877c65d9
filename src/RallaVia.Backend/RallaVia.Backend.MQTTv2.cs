/*
 * Keeps one MQTT connection to the broker named by the edge registration and reconnects in a loop
 * after a jittered delay. Connecting with a registration either leaves a matching running session
 * alone or closes the old session and starts a new one. Each attempt validates the license and
 * builds TLS and last-will options. It connects, subscribes to the device topic and the shared
 * topic, and emits received notifications as cloud events. It then waits until its context ends,
 * publishes the will payload itself and disconnects. Configuration updates reconnect or close the
 * session, and app quit closes it.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;

namespace RallaVia.Backend;

record MQTTv2 : IComponent, MQTT.IClient
{
    /// <summary>
    /// Current session, or null; it is replaced and closed only under the lock on this instance.
    /// </summary>
    private Session? session;

    /// <summary>
    /// Running is the context of the active connect loop: null before the first Connect and after
    /// Close, which Connected treats as "not connected".
    /// </summary>
    private record Session(IBackend4.ApiV3EdgeRegistration Conn)
    {
        public IContext? Running;

        /// <summary>
        /// Both filters use QoS 2. With root "r" and id 7 they are "r/dev/7" for this device and
        /// "r/dev" for messages shared by all devices.
        /// </summary>
        private MqttClientSubscribeOptions Subscription(IContext a, MqttClientFactory mqtt)
        {
            MqttClientSubscribeOptionsBuilder b = mqtt.CreateSubscribeOptionsBuilder();
            string root = Conn.mqtt_topic_root;
            return b.WithTopicFilter(new MqttTopicFilter()
            {
                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                Topic = $"{root}/dev/{Conn.id}",
            }).WithTopicFilter(new MqttTopicFilter()
            {
                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                Topic = $"{root}/dev",
            }).Build();
        }
        
        private MqttClientOptions Connection(IContext o, MqttClientFactory mqtt)
        {
            // Device and connection settings may be absent, leaving the will name null and no host
            // fallback.
            DeviceInformation? device = o.Cfg<DeviceInformation>().Find(o);
            DeviceConnection? cloud = o.Cfg<DeviceConnection>().Find(o);
            ushort port = Conn.mqtt_port;
            // An empty or null mqtt_host falls back to the host of the configured remote URL.
            string? host = !String.IsNullOrEmpty(Conn.mqtt_host) ? Conn.mqtt_host : cloud?.RemoteUrl.Host;
            return mqtt.CreateClientOptionsBuilder()
                       .WithTcpServer(host, port)
                       .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V311)
                       .WithKeepAlivePeriod(TimeSpan.FromMinutes(1))
                       .WithCredentials(Conn.mqtt_username, Conn.mqtt_password)
                       .WithClientId($"{Conn.id}")
                       .WithCleanStart()
                       .WithWillTopic($"{Conn.mqtt_topic_root}/dev/offline")
                       .WithWillQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                       .WithWillRetain(false)
                       .WithWillPayload(JsonSerializer.Serialize(new
                       {
                           DeviceId = Conn.id,
                           Name = device?.ClientName,
                           Secret = Conn.access_code,
                       }))
                       .WithTlsOptions(new MqttClientTlsOptions()
                       {
                           UseTls = Conn.mqtt_secure,
                           CertificateValidationHandler = (e) =>
                           {
                               // Any policy error emits MQTTUntrusted with the chain statuses and
                               // rejects the certificate; only an error-free chain is accepted.
                               if (e.SslPolicyErrors != SslPolicyErrors.None)
                               {
                                   o.Emit(new MQTTUntrusted(e.SslPolicyErrors.ToString(), new
                                   {
                                       Status = e.Chain.ChainStatus.Select(static s => s.Status.ToString()),
                                   }));
                                   return false;
                               }
                               return true;
                           },
                       }).Build();
        }
        
        private IMqttClient Client(IContext o, MqttClientFactory mqtt)
        {
            MqttClientSubscribeOptions subs = Subscription(o, mqtt);
            IMqttClient conn = mqtt.CreateMqttClient();
            // Handlers are attached before connecting so the connecting and connected events are
            // not missed.
            conn.ApplicationMessageReceivedAsync += Handle<MqttApplicationMessageReceivedEventArgs>(o, e =>
            {
                // The payload is read as UTF-8 JSON, and a payload that does not parse into a
                // notification is dropped.
                IBackend4.ApiV3MQTTNotify? msg = JSON.Into<IBackend4.ApiV3MQTTNotify>(Format.UTF8(e.ApplicationMessage.Payload));
                if (msg != null)
                    o.Emit(CloudEvent.New(new MQTTReceived(msg) { Broadcast = !e.ApplicationMessage.Topic.Contains("/dev/") ? true : null })); // may or may not be for this device
            });
            conn.DisconnectedAsync += Handle<MqttClientDisconnectedEventArgs>(o, e =>
            {
                // The exception is reported only if the client had been connected before.
                if (e.Exception != null && e.ClientWasConnected)
                    o.Emit(e.Exception);
                o.Emit(new MQTTDisconnected());
                // An uncancelled context means nobody asked to close, so cancelling it with a 500
                // failure ends Wait and lets the loop's error handler schedule a retry.
                if (!o.Cancelled())
                    o.Cancel(new OperationFailed(o, 500) { Detail = "unexpected disconnect" });
            });
            conn.ConnectingAsync += Handle<MqttClientConnectingEventArgs>(o, e =>
            {
                if (conn.Options.ChannelOptions is MqttClientTcpOptions opts)
                    if (opts?.RemoteEndpoint is System.Net.DnsEndPoint dns)
                    {
                        UriBuilder url = new(opts?.TlsOptions.UseTls == true ? "mqtts" : "mqtt", dns?.Host, dns?.Port ?? 1883);
                        o.Emit(new MQTTConnecting(url.Uri.ToString()));
                    }
            });
            conn.ConnectedAsync += Handle<MqttClientConnectedEventArgs>(o, async e =>
            {
                o.Emit(new MQTTConnected());
                // No subscription is made if the attempt was cancelled while connecting.
                if (o.Cancelled())
                    return; //canceled while connecting
                await conn.SubscribeAsync(subs, o.Cancellation());
                o.Emit(new MQTTSubscribed(subs.TopicFilters.Select(static (filter) => filter.Topic)));
            });
            return conn;
        }

        /// <summary>
        /// Wraps event callbacks so no exception escapes into the MQTT client. Cancellation is
        /// ignored and other exceptions are emitted on the context.
        /// </summary>
        private static Func<V, Task> Handle<V>(IContext o, Func<V, Task> cb)
        {
            return async (V a) =>
            {
                try
                {
                    await cb(a);
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    o.Emit(e);
                }
            };
        }

        /// <summary>
        /// Adapts a synchronous callback to the asynchronous wrapper.
        /// </summary>
        private static Func<V, Task> Handle<V>(IContext o, Action<V> cb)
        {
            return Handle<V>(o, (V e) =>
            {
                cb(e);
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Blocks until the attempt context ends. Failures are emitted instead of thrown so that
        /// the caller still runs Close afterwards.
        /// </summary>
        private static async Task Wait(IContext o)
        {
            try
            {
                await o.Wait();
            }
            catch (OperationCanceledException) { }
            catch (OperationFailed e)
            {
                o.Emit(e);
            }
            catch (Exception e)
            {
                o.Emit(e);
            }
        }
        
        /// <summary>
        /// The broker sends the will only on an abnormal loss, so a deliberate close publishes the
        /// same topic and payload itself before disconnecting.
        /// </summary>
        private static async Task Close(IContext o, IMqttClient conn)
        {
            if (!conn.IsConnected)
                return; // no reason to say goodbye
            o.Emit(new MQTTPublished(conn.Options.WillTopic));
            await conn.PublishBinaryAsync(
            topic: conn.Options.WillTopic,
            payload: conn.Options.WillPayload,
            qualityOfServiceLevel: conn.Options.WillQualityOfServiceLevel,
            retain: conn.Options.WillRetain
            );
            o.Emit(new MQTTDisconnecting());
            await conn.TryDisconnectAsync();
        }

        /// <summary>
        /// True only for a running session whose id, host, port, username, password and topic root
        /// all match. Changes to access_code or mqtt_secure alone keep the existing connection.
        /// </summary>
        public bool Connected(IBackend4.ApiV3EdgeRegistration conn)
        {
            lock (this)
            {
                if (Running == null) // new session
                    return false;
                if (Conn.id !=  conn.id)
                    return false;
                if (Conn.mqtt_host != conn.mqtt_host)
                    return false;
                if (Conn.mqtt_port != conn.mqtt_port)
                    return false;
                if (Conn.mqtt_username != conn.mqtt_username)
                    return false;
                if (Conn.mqtt_password != conn.mqtt_password)
                    return false;
                if (Conn.mqtt_topic_root != conn.mqtt_topic_root)
                    return false;
                return true;
            }            
        }
        
        /// <summary>
        /// Each loop iteration uses a fresh child context, so an unexpected disconnect cancels only
        /// that attempt. Any exception goes to the handler, which emits it and waits a jittered
        /// delay before the next iteration.
        /// </summary>
        public Task Connect(IContext a, TimeSpan delay)
        {
            return a.Loop(async () =>
            {
                IContext o = a.Context();
                await o.Get<License.IControl>().Validate(o);
                var mqtt = new MqttClientFactory();
                MqttClientOptions opts = Connection(o, mqtt);
                IMqttClient conn = Client(o, mqtt);
                try
                {
                    MqttClientConnectResult res = await conn.ConnectAsync(opts, o.Cancellation());
                    // A refused connection fails the attempt, so that the loop retries.
                    if (res.ResultCode != MqttClientConnectResultCode.Success)
                        throw new OperationFailed(o, 502) { Detail = $"broker refused: {res.ResultCode} {res.ReasonString}" };
                    await Wait(o);
                    // Close only runs after Wait returns, meaning the attempt context has ended.
                    await Close(o, conn);
                }
                finally
                {
                    // Disposal runs even when the connect or license check throws.
                    conn?.Dispose();
                }
            }, async (Exception ex) =>
            {
                a.Emit(ex);
                TimeSpan jdelay = Format.Jitter(delay, TimeSpan.FromMinutes(1));
                a.Emit(new MQTTReconnecting(jdelay));
                await a.Wait(jdelay);
            });            
        }

        /// <summary>
        /// Cancels any previous loop and starts a new one on a fresh context. The retry delay comes
        /// from RALLAVIA_MQTTRETRYDELAY and is one minute when the variable is unset or does not
        /// parse.
        /// </summary>
        public Task Connect(IContext o)
        {
            lock (this)
            {
                Running?.Cancel();
                Running = o = o.Next();
                string? value = o.Get(Variable.RALLAVIA_MQTTRETRYDELAY);
                TimeSpan delay = (value == null ? null : Format.Timeval(value)) ?? TimeSpan.FromMinutes(1);
                return Connect(o, delay);
            }
        }

        /// <summary>
        /// Cancelling Running ends the loop's current wait, which leads to the goodbye and
        /// disconnect.
        /// </summary>
        public void Close()
        {
            lock (this)
            {
                Running?.Cancel();
                Running = null;
            }
        }
    }

    public Task Connect(IContext o, IBackend4.ApiV3EdgeRegistration a)
    {
        lock (this)
        {
            // An identical running registration is a no-op, so repeated config events do not drop
            // the connection.
            if (session?.Connected(a) ?? false)
                return Task.CompletedTask; // no change
            // The old session is closed before replacement so two loops never run for one
            // component.
            Close(o); //kick any previous connection ompletely
            session = new Session(a);
            return session.Connect(o);
        }
    }

    /// <summary>
    /// Uses the stored registration. It fails with 409 when none is configured.
    /// </summary>
    public Task Connect(IContext o)
    {
        IBackend4.ApiV3EdgeRegistration? a = o.Cfg<IBackend4.ApiV3EdgeRegistration>().Find(o);
        if (a == null)
            throw new NotAvailable(o, 409) { Detail = "there is no connection settings" };
        return Connect(o, a);
    }

    public void Close(IContext o)
    {
        lock (this)
        {
            session?.Close();
            session = null;
        }
    }

    /// <summary>
    /// App quit closes the session. A registration update with no new value closes it, and any
    /// other value reconnects unless the registration is unchanged.
    /// </summary>
    public void Setup(IExpress app)
    {
        app.Quit(Close);
        app.On<ConfigUpdated<IBackend4.ApiV3EdgeRegistration>>(async (object _, CloudEvent<ConfigUpdated<IBackend4.ApiV3EdgeRegistration>> e) =>
        {
            IContext<ConfigUpdated<IBackend4.ApiV3EdgeRegistration>> o = app.Context(e);
            IBackend4.ApiV3EdgeRegistration? a = e.Data.Next;
            if (a == null)
                Close(o);
            else
                await Connect(o, a);
        });
    }
}
