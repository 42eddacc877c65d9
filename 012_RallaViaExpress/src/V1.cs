using Microsoft.Extensions.Configuration;

namespace RallaVia.Express;

public record Component
{
    public static readonly IComponent V1 = new V1();
}

internal record V1 : IComponent
{
    public record PreviousVersion
    {
        public enum Solution
        {
            Unknown = 0,
            Private = 1,
            Public = 2,
        }

        public string ClientId
        {
            get;
            init;
        } = string.Empty;

        public string ClientName
        {
            get;
            init;
        } = string.Empty;

        public string SerialNumber
        {
            get;
            init;
        } = string.Empty;

        public Uri? ServerHTTP
        {
            get;
            init;
        }

        public Solution? SolutionType
        {
            get;
            init;
        }
    }

    public void Setup(IExpress app)
    {
        Variable.Read(app);

        var conf = app.Get<IConfig4>();

        app.On<ClientInitializing>((o, e) =>
        {
            var x = app.Context(e);

            x.Emit(new ClientSettled("MACHINE", Environment.MachineName));
            x.Emit(new ClientSettled("DOMAIN", Environment.UserDomainName));
            x.Emit(new ClientSettled("USER", Environment.UserName));
            x.Emit(new ClientSettled("PID", Environment.ProcessId));
            x.Emit(new ClientSettled("CWD", Environment.CurrentDirectory));
            x.Emit(new ClientSettled("VER", app.Get(IExpress.RALLAVIA_VERSION)));
            x.Emit(new ClientSettled("MODE", app.Get(IExpress.RALLAVIA_APPMODE)));
            x.Emit(new ClientSettled("FLAVOR", app.Get(IExpress.RALLAVIA_APPFLAVOR)));
        });

        app.On<DeviceTerminated>((o, e) =>
        {
            var x = app.Context(e);

            // Preferences are dropped on every termination; the remaining settings are dropped
            // only when Deleted is exactly true, so a null or false value returns here.
            x.Cfg<DevicePreference>().Drop(x);

            if (e.Data.Deleted is not true)
            {
                return;
            }

            x.Cfg<DeviceConnection>().Drop(x);
            x.Cfg<DeviceSolution>().Drop(x);
            x.Cfg<DeviceInformation>().Drop(x);
            // The older ClientSetting is dropped too, so the factories below find no previous
            // values for this device.
            conf.JSON<PreviousVersion>("ClientSetting").Drop(x);
        });

        app.On<RegistrationQueried>((o, e) =>
        {
            var x = app.Context(e);

            // Overwrites all preferences; AllowScreenTouch is left at its type default.
            x.Cfg<DevicePreference>().Save(x, new DevicePreference
            {
                HideCursor = true,
                HideTaskbar = true,
                ShowTopmost = true,
                EnableWatchdog = true,
                AllowWebInput = true,
            });
        });

        app.On<HeartbeatReceived>((o, e) =>
        {
            var x = app.Context(e);
            var y = x.Service<IConfig4<DeviceInformation>>();
            var z = y.Find(x) ?? new DeviceInformation();

            // A null display_name keeps the current name. Reply is assumed non-null here.
            y.Save(x, z with
            {
                ClientName = e.Data.Reply!.display_name ?? z.ClientName,
            });
        });

        app.On<Config4Updated<IBackend4.ApiV3EdgeDevAttribute>>((o, e) =>
        {
            var x = app.Context(e);
            var y = e.Data.Next;
            var z = x.Cfg<DevicePreference>();
            var w = z.Find(x) ?? new DevicePreference();

            // A null field from the server keeps the stored value. web_browser_readonly is
            // inverted: true gives AllowWebInput false. EnableWatchdog is never taken from the
            // server and always keeps the stored value.
            z.Save(x, new DevicePreference
            {
                ShowTopmost = y?.topmost ?? w.ShowTopmost,
                HideCursor = y?.hide_cursor ?? w.HideCursor,
                HideTaskbar = y?.hide_taskbar ?? w.HideTaskbar,
                AllowWebInput = y?.web_browser_readonly is bool v ? (v is false) : w.AllowWebInput,
                AllowScreenTouch = y?.allow_touchscreen ?? w.AllowScreenTouch,

                EnableWatchdog = w.EnableWatchdog,
            });
        });

        app.Use(conf.JSON<DeviceSolution>("DeviceSolution", ctx =>
        {
            // Settings carried over from the older version. A connection is saved only when the
            // old server address is present.
            var prev = conf.JSON<PreviousVersion>("ClientSetting").Find(ctx);

            if (prev?.ServerHTTP is not null)
            {
                conf.JSON<DeviceConnection>("DeviceConnection").Save(ctx, new DeviceConnection(prev.ServerHTTP));
            }

            // Only Private maps to Premise; any other type, or no older setting at all, gives
            // Release.
            return prev switch
            {
                { SolutionType: PreviousVersion.Solution.Private } => new DeviceSolution(IExpress.Premise),

                _ => new DeviceSolution(IExpress.Release),
            };
        }));

        app.Use(conf.JSON<DeviceInformation>("DeviceInformation", ctx =>
        {
            var prev = conf.JSON<PreviousVersion>("ClientSetting").Find(ctx);

            // Each field falls back on its own, when there is no older setting or that field is
            // null.
            return new DeviceInformation
            {
                ClientId = prev?.ClientId ??
                    Nanoid.Hex(32),

                ClientName = prev?.ClientName ??
                    Environment.MachineName,

                SerialNumber = prev?.SerialNumber ??
                    "W00A00CF0001",
            };
        }));

        app.Use(conf.JSON<DevicePreference>("DevicePreference", ctx => new DevicePreference()));

        app.Use(conf.JSON<DeviceConnection>("DeviceConnection"));
    }
}
