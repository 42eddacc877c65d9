/*
 * Runs remote device commands by name. Setup registers handlers for each command name and wires
 * the message flow: MQTT messages carrying a command list become CommandReceived or
 * CommandForbidden events, and CommandReceived events reach Invoke. Invoke runs every handler for
 * a name in registration order on a background task. While such a run is pending, further
 * invocations with the same name share its task. Handler errors are emitted through the context
 * instead of thrown, and each finished run emits CommandExecuted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RallaVia.Backend {
    record Command : IComponent, RallaVia.Command.IControl {
        /// <summary>
        /// Handlers per command name, in the order Handle added them; one name may carry several.
        /// </summary>
        readonly Dictionary<string, List<RallaVia.Command.IControl.Callback<Task>>> Dict = new();
        /// <summary>
        /// Pending run per command name; an entry exists from the start of a run until its handlers
        /// finish, and its task completes then.
        /// </summary>
        readonly Dictionary<string, TaskCompletionSource> Jobs = new();

        /// <summary>
        /// Returns an empty list for a name with no handlers, so such a command runs nothing but
        /// still emits CommandExecuted.
        /// </summary>
        List<RallaVia.Command.IControl.Callback<Task>> List(IBackend4.ApiV3MQTTDevCommand cmd)
            => Dict.TryGetValue(cmd.name, out var it)
                ? it
                : new();

        // For operations, can only served one by one, so must be sync.
        public Task Invoke(IContext o, IBackend4.ApiV3MQTTDevCommand cmd) {
            // Lookup and insert happen under one lock so two concurrent calls with the same name
            // cannot both start a run; the second gets the first's task, and its own command data
            // is not used.
            lock (this) {
                if (!Jobs.TryGetValue(cmd.name, out var tcs)) {
                    tcs = new();
                    Jobs.TryAdd(cmd.name, tcs);
                    _ = Task.Run(async () => {
                        foreach (var cb in List(cmd)) {
                            // Cancellation is checked only between handlers; a handler already
                            // running is not interrupted here.
                            if (o.Cancelled()) break;
                            try {
                                await cb(o, cmd);
                            } catch (OperationCanceledException) {
                                // ignored.
                            } catch (OperationFailed e) {
                                // Errors become context events so one failing handler does not
                                // stop the rest, and the returned task never faults.
                                o.Emit(e);
                            } catch (Exception e) {
                                o.Emit(e);
                            }
                        }
                        // clear cache.
                        lock (this) {
                            // Removal and completion share the lock with Invoke, so a call
                            // arriving after this point starts a fresh run rather than joining a
                            // finished one.
                            Jobs.Remove(cmd.name, out var k);
                            k?.TrySetResult(); // notify done.
                        }
                        o.Emit(new CommandExecuted(cmd.name));
                    });
                }
                return tcs.Task;
            }
        }

        /// <summary>
        /// Appends rather than replaces, so registering the same name twice runs both callbacks.
        /// </summary>
        public void Handle(string action, RallaVia.Command.IControl.Callback<Task> cb) {
            if (Dict.TryGetValue(action, out var it)) it.Add(cb);
            else Dict.Add(action, new() { cb });
        }

        /// <summary>
        /// Adapts a synchronous callback to the task form; if it throws, the exception is raised
        /// inside the run's try block and emitted like any other.
        /// </summary>
        public void Handle(string action, RallaVia.Command.IControl.Callback cb) => Handle(action, (o, a) => {
            cb(o, a);
            return Task.CompletedTask;
        });

        public void Setup(IExpress app) {
            app.On<CommandReceived>(async (_, e) =>
            {
                var o = app.Context(e);
                // Awaiting means this listener completes only when the whole run for that command
                // name has finished.
                await Invoke(o, e.Data.Cmd);
            });
            app.On<MQTTReceived>((_, e) => {
                if (e.Data.Got.dev_command_list?.Count() > 0)
                {
                    var o = app.Context(e);
                    // for cannot cancelled op, so restrict it during broadcast.
                    string[] mustDirect = { IBackend4.ApiV3MQTTDevCommand.SendStatus };
                    foreach (var i in e.Data.Got.dev_command_list) {
                        // Broadcast is nullable, so only an explicit true counts; during broadcast
                        // only SendStatus passes, and every other command gets CommandForbidden.
                        if (e.Data.Broadcast == true && !mustDirect.Contains(i.name))
                            o.Emit<CommandForbidden>(new(i.name, "cannot executed via broadcast"));
                        else o.Emit<CommandReceived>(new(i));
                    }
                }
            });
            Handle(IBackend4.ApiV3MQTTDevCommand.SendHeartbeat, (o, cmd) =>
                o.Get<Heartbeat.IControl>().Reply(o));

            Handle(IBackend4.ApiV3MQTTDevCommand.SendStatus, (o, cmd) =>
                o.Get<Heartbeat.IControl>().Reply(o, Heartbeat.Status.All));

            Handle(IBackend4.ApiV3MQTTDevCommand.UploadLog, async (o, cmd) => {
                // upload log.
                var day = (cmd.log_date is { } date ? Format.RFC3339(date) : null) ?? DateTimeOffset.Now;
                using var zip = await o.Get<Log.IExport>().Zip(o, day);
                await o.Get<IBackend4>().Fetch(o, new IBackend4.ApiV3EdgeDevUploadQuery(zip) {
                    type = "application/zip",
                    filename = $"log.{day.Date:yyyy-MM-dd}.zip",
                });
            });

            Handle(IBackend4.ApiV3MQTTDevCommand.UploadSmallScreenshot, async (o, cmd) => {
                var http = o.Get<IBackend4>();
                var desktop = o.Get<Device.IDesktop>();
                // Small variant: JPEG at quality 50 with MaxSide 400, while the full screenshot
                // below keeps the encoder's defaults.
                var codec = new Render.Encode("image/jpeg") {
                    Quality = 50,
                    MaxSide = 400
                };
                using var jpg = await desktop.Screenshot(o, codec.MimeType, codec);
                await http.Fetch(o, new IBackend4.ApiV3EdgeDevUploadQuery(jpg) {
                    type = codec.MimeType,
                    filename = "small_screenshot.jpg",
                });
            });

            Handle(IBackend4.ApiV3MQTTDevCommand.UploadScreenshot, async (o, cmd) => {
                var http = o.Get<IBackend4>();
                var desktop = o.Get<Device.IDesktop>();
                var codec = new Render.Encode("image/jpeg");
                using var jpg = await desktop.Screenshot(o, codec.MimeType, codec);
                await http.Fetch(o, new IBackend4.ApiV3EdgeDevUploadQuery(jpg) {
                    type = codec.MimeType,
                    filename = "screenshot.jpg",
                });
            });

            Handle(IBackend4.ApiV3MQTTDevCommand.MonitorOff, (o, cmd) => o.Get<Device.IDesktop>().ScreenOff(o));

            Handle(IBackend4.ApiV3MQTTDevCommand.MonitorOn, (o, cmd) => o.Get<Device.IDesktop>().ScreenOn(o));

            Handle(IBackend4.ApiV3MQTTDevCommand.PowerOff, (o, cmd) => o.Get<Device.IDesktop>().Shutdown(o, "remote command from scms server"));

            Handle(IBackend4.ApiV3MQTTDevCommand.Reboot, (o, cmd) => o.Get<Device.IDesktop>().Reboot(o, "remote command from scms server"));

            Handle(IBackend4.ApiV3MQTTDevCommand.SyncConfig, (o, cmd) => o.Get<Heartbeat.IControl>().Query(o));

            Handle(IBackend4.ApiV3MQTTDevCommand.ClearSchedule, (o, cmd) => o.Get<Player.IControl>().Clear(o));
        }
    }
}
