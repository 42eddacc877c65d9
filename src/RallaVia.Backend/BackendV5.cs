/*
 * Keeps the device's stored configuration in step with backend traffic. The static Setup registers
 * JSON-backed stores under fixed keys, and some of them have hooks that build values from an older
 * ClientSetting record. The instance Setup then subscribes handlers that save, merge or drop those
 * stores as heartbeats, MQTT messages, registration queries and termination events arrive. Several
 * events have two handlers. DevicePreference is written by three of them, so the values set on a
 * registration query carry into later attribute updates only through the merge that falls back to
 * stored fields.
 */
using static RallaVia.Config5;

namespace RallaVia.Backend;

internal record BackendV5 : IComponent
{
    static void Setup(IExpress app, Config5.IControl conf)
    {
        app.Use(conf.JSON<IBackend4.ApiV3EdgeDevOrganization>("DeviceOrg"));
        app.Use(conf.JSON<IBackend4.ApiV3EdgeDevProperty>("DeviceProperty"));
        app.Use(conf.JSON<IBackend4.ApiV3EdgeDevAttribute>("DeviceAttribute"));

        app.Use(conf.JSON<DeviceConnection>("DeviceConnection"));

        // The hook also writes DeviceConnection as a side effect when the older record holds a
        // server address. Only a stored record whose SolutionType is Private yields Premise; no
        // record, or a SolutionType of null, Unknown or Public, yields Release.
        app.Use(conf.JSON<DeviceSolution>("DeviceSolution", new Hook<DeviceSolution>(o =>
        {
            var prev = conf.JSON<PreviousVersion>("ClientSetting").Find(o);
            if (prev?.ServerHTTP != null)
                conf.JSON<DeviceConnection>("DeviceConnection").Save(o, new DeviceConnection(prev.ServerHTTP));

            return prev is not null && prev.SolutionType == PreviousVersion.Solution.Private
                                ? new DeviceSolution(IExpress.Premise)
                                : new DeviceSolution(IExpress.Release);
        })));

        app.Use(conf.JSON<DeviceInformation>("DeviceInformation", new Hook<DeviceInformation>(o =>
        {
            var prev = conf.JSON<PreviousVersion>("ClientSetting").Find(o);
            // Each field falls back on its own, so without a stored ClientSetting record the
            // result gets a newly generated id, the machine name and the fixed serial.
            return new DeviceInformation
            {
                ClientId = prev?.ClientId ?? Nanoid.Hex(32),
                ClientName = prev?.ClientName ?? Environment.MachineName,
                SerialNumber = prev?.SerialNumber ?? "W00A00CF0001",
            };
        })));

        app.Use(conf.JSON<DevicePreference>("DevicePreference", new Hook<DevicePreference>(o =>
        {
            return new();
        })));
    }

    public void Setup(IExpress app)
    {
        Setup(app, app.Get<Config5.IControl>());

        #region Events relating to product configuration being deleted and recreated

        // Removes backend-supplied configuration on every termination, whether or not Deleted is
        // set.
        app.On<DeviceTerminated>((_, e) =>
        {
            var ctx = app.Context(e);

            ctx.Cfg<IBackend4.ApiV3EdgeDevOrganization>().Drop(ctx);
            ctx.Cfg<IBackend4.ApiV3EdgeDevAttribute>().Drop(ctx);
            ctx.Cfg<IBackend4.ApiV3EdgeDevProperty>().Drop(ctx);
        });

        app.On<MQTTReceived>((_, e) =>
        {
            // Only non-broadcast messages that carry dev.org update the stored organisation.
            if (e.Data.Got.dev?.org is not null && e.Data.Broadcast is not true)
            {
                var ctx = app.Context(e);

                ctx.Cfg<IBackend4.ApiV3EdgeDevOrganization>().Save(ctx, e.Data.Got.dev.org);
            }
        });

        app.On<HeartbeatReceived>((_, e) =>
        {
            if (e.Data.Reply.org is not null)
            {
                var ctx = app.Context(e);

                ctx.Cfg<IBackend4.ApiV3EdgeDevOrganization>().Save(ctx, e.Data.Reply.org);
            }

            if (e.Data.Reply.conf is not null)
            {
                var ctx = app.Context(e);

                // disable_rendering is taken from the reply's srps.bi.background_pattern rather
                // than from conf, and it becomes false when srps or bi is missing.
                ctx.Cfg<IBackend4.ApiV3EdgeDevAttribute>().Save(ctx, e.Data.Reply.conf with
                {
                    disable_rendering = e.Data.Reply.srps?.bi?.background_pattern ?? false
                });
            }

            if (e.Data.Reply.id is not null)
            {
                var ctx = app.Context(e);

                ctx.Cfg<IBackend4.ApiV3EdgeDevProperty>().Save(ctx, e.Data.Reply);
            }
        });

        app.On<MQTTReceived>((_, e) =>
        {
            if (e.Data.Got.dev?.status_id == 20)
            {
                if (e.Data.Broadcast is not true)
                {
                    var ctx = app.Context(e);

                    ctx.Emit(new DeviceActivated());
                }
            }
        });

        app.On<DeviceTerminated>((_, e) =>
        {
            var ctx = app.Context(e);

            // Preferences are dropped on every termination. Connection, solution, identity and the
            // ClientSetting record are dropped only when Deleted is true, so a termination without
            // deletion keeps the device identity.
            ctx.Cfg<DevicePreference>().Drop(ctx);

            if (e.Data.Deleted is not true)
                return;

            ctx.Cfg<DeviceConnection>().Drop(ctx);
            ctx.Cfg<DeviceSolution>().Drop(ctx);
            ctx.Cfg<DeviceInformation>().Drop(ctx);

            ctx.Get<Config5.IControl>().JSON<PreviousVersion>("ClientSetting").Drop(ctx);
        });

        #endregion

        #region Events relating to Registration

        app.On<RegistrationQueried>((_, e) =>
        {
            var ctx = app.Context(e);

            // Sets a fixed preference set when registration is queried. AllowScreenTouch keeps its
            // default, and this is the only place that sets EnableWatchdog to true.
            ctx.Cfg<DevicePreference>().Save(ctx, new DevicePreference
            {
                HideCursor = true,
                HideTaskbar = true,
                ShowTopmost = true,
                EnableWatchdog = true,

                AllowWebInput = true,
            });
        });

        app.On<HeartbeatReceived>((_, e) =>
        {
            var ctx = app.Context(e);
            var cfginfo = ctx.Cfg<DeviceInformation>();
            // When no DeviceInformation is stored, the update starts from a default record, and a
            // null display_name keeps the current name.
            var prev = cfginfo.Find(ctx) ?? new();

            cfginfo.Save(ctx, prev with { ClientName = e.Data.Reply.display_name ?? prev.ClientName });
        });

        app.On<ConfigUpdated<IBackend4.ApiV3EdgeDevAttribute>>((_, e) =>
        {
            var ctx = app.Context(e);
            var next = e.Data.Next;

            var cfgpref = ctx.Cfg<DevicePreference>();
            // Each field takes the attribute value when it is present, and otherwise the stored
            // preference. For example, web_browser_readonly true gives AllowWebInput false, while
            // a missing allow_touchscreen keeps the stored AllowScreenTouch.
            var prev = cfgpref.Find(ctx) is var p && p is null ? new DevicePreference() : p;

            cfgpref.Save(ctx, new DevicePreference
            {
                ShowTopmost = next?.topmost ?? prev.ShowTopmost,
                HideCursor = next?.hide_cursor ?? prev.HideCursor,
                HideTaskbar = next?.hide_taskbar ?? prev.HideTaskbar,
                AllowWebInput = next?.web_browser_readonly is { } v ? !v : prev.AllowWebInput,
                AllowScreenTouch = next?.allow_touchscreen ?? prev.AllowScreenTouch,

                // Refer to RegistrationQueried
                EnableWatchdog = prev.EnableWatchdog,
            });
        });
        #endregion
    }

    /// <summary>
    /// Shape of the older ClientSetting record that the hooks read and that deletion drops; its
    /// string properties start out empty rather than null.
    /// </summary>
    private record PreviousVersion
    {
        public string ClientId { get; init; } = string.Empty;
        public string ClientName { get; init; } = string.Empty;
        public string SerialNumber { get; init; } = string.Empty;
        public Uri? ServerHTTP { get; init; }
        public Solution? SolutionType { get; init; }

        public enum Solution
        {
            Unknown,
            Private,
            Public,
        }
    }
}
