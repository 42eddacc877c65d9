using System.Reflection;

namespace RallaVia.Watchdog;

internal record V4 : IWatchdog4, IControl, IComponent, IFinalize
{
    static readonly string TaskName = $@"RallaVia\Watchdog";

    public bool? ForceRemovedValue;

    /// <summary>
    /// Every read and write of the flag takes a lock on this instance.
    /// </summary>
    public bool? ForceRemoved { get { lock (this) return ForceRemovedValue; } set { lock (this) ForceRemovedValue = value; } }

    public Task Create(IContext o, IWatchdog4.Every1min type)
    {
        var xml = Script("Component.Every1min.xml");

        return Create<IWatchdog4.Every1min>(o, xml);
    }

    public Task Create(IContext o, IWatchdog4.UserLogon type)
    {
        var xml = Script("Component.UserLogon.xml");

        return Create<IWatchdog4.UserLogon>(o, xml);
    }

    static string Script(string name)
    {
        var raw = Format.Stream(Assembly.GetExecutingAssembly(),
            name)
            ?.let(v => Format.String(v)) ?? string.Empty;

        return raw
            .Replace("{EXE}", Environment.ProcessPath!)
            .Replace("{CWD}", Environment.CurrentDirectory)
            .Replace("{NAME}", TaskName)
            ;
    }

    static async Task Create<V>(IContext o, string xml)
    {
        // Each Create overwrites this same file before schtasks reads it.
        var path = new FileInfo(Path.Combine(o.Home(IExpress.CNF).FullName, "Watchdog.xml"));

        File.WriteAllText(path.FullName, xml);

        var os = o.Service<Device.IDesktop>();
        // One fixed task name with /F, so the logon task replaces the every-minute task.
        await os.Launch(o, os.Command("schtasks", "/Create", "/XML", path.FullName,
            "/TN", TaskName,
            "/F"));

        o.Emit(new Watchdog4Activated(typeof(V).Name));
    }

    public async Task Remove(IContext o, string reason)
    {
        var os = o.Service<Device.IDesktop>();
        ForceRemoved = true;
        await os.Launch(o, os.Command("schtasks", "/Delete",
            "/TN", TaskName,
            "/F"));

        o.Emit(new Watchdog4Deactivated(reason));
    }

    public Task Deactive(IContext o, string reason) => Remove(o, reason);

    public Task Final(IContext o)
    {
        // Only Remove sets this flag, so after a deliberate removal shutdown recreates no task.
        if (ForceRemoved ?? false)
            return Task.CompletedTask;

        return Create(o, new IWatchdog4.UserLogon());
    }

    public void Setup(IExpress app)
    {
        app.On<ClientInitializing>(async (_, e) =>
        {
            var o = app.Context(e);

            await app.Service<IWatchdog4>().Create(o, new IWatchdog4.Every1min());
        });
    }
}
