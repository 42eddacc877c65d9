// Stand-in for the Windows desktop (Device.IDesktop, 032 W64.V4 on Windows): records what it is
// asked to do (launch, reboot, shutdown, screen, taskbar, volume, brightness, detection) instead
// of doing it, and raises the monitor and idle events the desktop raises. Its commands are W64's
// own (output redirected), for callers that start them themselves. Register it as the app would
// the real one: app.Service<Device.IDesktop>(new Desktop()).
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace RallaVia.Stubs;

public class Desktop : Device.IDesktop
{
    /// <summary>
    /// One thing asked: the member's name and what it was given.
    /// </summary>
    public record Asked(string Name, object? With = null);

    /// <summary>
    /// 032 W64's own desktop, which builds commands alike on every system.
    /// </summary>
    static readonly Device.IDesktop W64 = (Device.IDesktop)RallaVia.W64.Component.V4;

    readonly List<Asked> asked = new();
    Action<IContext, uint>? overlay;
    uint volume = 100;
    uint brightness = 100;

    public IReadOnlyList<Asked> List()
    {
        lock (asked) return asked.ToList();
    }

    void Ask(string name, object? with = null)
    {
        lock (asked) asked.Add(new(name, with));
    }

    record Table(Dictionary<string, string> Values) : Variable.ICache
    {
        public string? Get(string key) => Values.GetValueOrDefault(key);

        public string? Get(Variable key) => Values.GetValueOrDefault(key.Name);
    }

    /// <summary>
    /// An empty table: there is no machine to read here.
    /// </summary>
    public Variable.ICache Query(Variable table) => new Table(new());

    public Device.IDesktop.HookProc ProcHook(IContext o) => (nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) => 0;

    /// <summary>
    /// Nobody touches a screen here, so input is never detected.
    /// </summary>
    public Device.IDesktop.Executable InputDetect(string name, TimeSpan delay) => (o, cb) => Ask(name);

    /// <summary>
    /// With nobody touching it, the device is idle once the limit has passed: it calls back then, once.
    /// </summary>
    public Device.IDesktop.Executable IdleDetect(string name, TimeSpan limit) => (o, cb) =>
    {
        Ask(name);
        _ = o.Then(async () =>
        {
            await o.Wait(limit);
            o.Emit(new DeviceIdled((long)limit.TotalMilliseconds));
            cb();
        });
    };

    public ProcessStartInfo Command(FileInfo file, IEnumerable<string> args) => W64.Command(file, args);

    public ProcessStartInfo Command(string name, IEnumerable<string> args) => Command(new FileInfo(name), args);

    public ProcessStartInfo Command(string name, string args) => W64.Command(name, args);

    public ProcessStartInfo Command(string name, params string[] args) => Command(new FileInfo(name), args);

    public ProcessStartInfo Silent(ProcessStartInfo cmd) => cmd;

    public Task<int> Launch(IContext o, ProcessStartInfo cmd)
    {
        Ask(nameof(Launch), string.Join(' ', cmd.FileName, cmd.Arguments));
        return Task.FromResult(0);
    }

    public Task<int> Launch(IContext o, Device.IDesktop.HTTP cmd)
    {
        Ask(nameof(Launch), cmd);
        return Task.FromResult(0);
    }

    public Task<int> Reboot(IContext o, string reason)
    {
        Ask(nameof(Reboot), reason);
        return Task.FromResult(0);
    }

    public Task<int> Shutdown(IContext o, string reason)
    {
        Ask(nameof(Shutdown), reason);
        return Task.FromResult(0);
    }

    public bool Rebooted(IContext o) => false;

    /// <summary>
    /// A blank image: there is no screen here.
    /// </summary>
    public Task<Stream> Screenshot(IContext o, string mimetype = "image/jpeg", Render.Encode? with = default)
    {
        Ask(nameof(Screenshot), with?.MimeType ?? mimetype);
        return Task.FromResult<Stream>(new MemoryStream());
    }

    public Task<Stream> Favicon(IContext o) => Task.FromResult<Stream>(new MemoryStream());

    public IEnumerable<NetworkInterface> NIC()
        => NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);

    public void Screen(IContext o, string onoff) => Screen(o, onoff is "on" or "1" or "true");

    public void Screen(IContext o, bool on)
    {
        if (on) ScreenOn(o);
        else ScreenOff(o);
    }

    public void ScreenOff(IContext o)
    {
        Ask(nameof(ScreenOff));
        o.Emit(new MonitorOff());
    }

    public void ScreenOn(IContext o)
    {
        Ask(nameof(ScreenOn));
        o.Emit(new MonitorOn(1920, 1080, 1));
    }

    public void Taskbar(IContext o, bool visible) => Ask(nameof(Taskbar), visible);

    public void Volume(IContext o, uint value)
    {
        Ask(nameof(Volume), value);
        volume = Math.Min(value, 100);
    }

    public uint Volume() => volume;

    public void Brightness(IContext o, uint percent)
    {
        Ask(nameof(Brightness), percent);
        brightness = Math.Min(percent, 100);
        overlay?.Invoke(o, brightness);
    }

    public uint Brightness(IContext o) => brightness;

    public void Brightness(IContext o, Action<IContext, uint>? with) => overlay = with;
}
