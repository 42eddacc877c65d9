using System.Diagnostics;
using System.Net.NetworkInformation;

namespace RallaVia;

/// <summary>
/// Represents the physical box, running Windows.
/// </summary>
public record Device {
  #region Cached variables, here for convenience
  /// <summary>Cached variable, stores the results of OSVersion, updated on demand.</summary>
  public static readonly Variable OperatingSystem = new(nameof(OperatingSystem));

  /// <summary>Cached variable, stores ComputerSystem information.</summary>
  public static readonly Variable ComputerSystem = new(nameof(ComputerSystem));

  /// <summary>Cached variable, stores CurrentVersion information.</summary>
  public static readonly Variable CurrentVersion = new(nameof(CurrentVersion));

  /// <summary>Cached variable, stores BaseBoard information.</summary>
  public static readonly Variable BaseBoard = new(nameof(BaseBoard));

  /// <summary>Cached variable, stores BIOS information.</summary>
  public static readonly Variable BIOS = new(nameof(BIOS));

  /// <summary>Cached variable, stores CPU information.</summary>
  public static readonly Variable CPU = new(nameof(CPU));

  /// <summary>
  /// Of the time at which the current system was last activated. The set of activated and deactivated time spans can be used
  /// to determine the amount of time the system has been running.
  /// </summary>
  public static readonly Variable LastBootUpTime = new(nameof(LastBootUpTime));
  #endregion

  /// <summary>
  /// Provides the expected capabilities of a desktop.
  /// </summary>
  public interface IDesktop {
    /// <summary>
    /// Formats a struct into a table variable.
    /// </summary>
    /// <param name="table">The table variable.</param>
    /// <returns>The table.</returns>
    Variable.ICache Query(Variable table);

    /// <summary>
    /// Provides the proc hook.
    /// </summary>
    /// <param name="o">The context.</param>
    /// <returns>The proc hook.</returns>
    HookProc ProcHook(IContext o);

    /// <summary>
    /// Detects input activity.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="delay">The delay.</param>
    /// <returns>Runs a delegate when activity has been detected.</returns>
    Executable InputDetect(string name, TimeSpan delay);

    /// <summary>
    /// Detects screen saver or other full-screen applications.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="limit">The limit.</param>
    /// <returns>Runs a delegate when no activity has been detected.</returns>
    Executable IdleDetect(string name, TimeSpan limit);

    /// <summary>
    /// Provides a process to run, supports arguments.
    /// </summary>
    /// <param name="file">The filename.</param>
    /// <param name="args">The arguments.</param>
    /// <returns>The process template.</returns>
    ProcessStartInfo Command(FileInfo file, IEnumerable<string> args);

    /// <summary>
    /// Provides a process to run, with expanded variables as an argument.
    /// </summary>
    /// <param name="name">The variable name.</param>
    /// <param name="args">The variables.</param>
    /// <returns>The process template.</returns>
    ProcessStartInfo Command(string name, IEnumerable<string> args);

    /// <summary>
    /// Provides a process to run, with an expanded variable as an argument.
    /// </summary>
    /// <param name="name">The variable name.</param>
    /// <param name="args">The variable.</param>
    /// <returns>The process template.</returns>
    ProcessStartInfo Command(string name, string args);

    /// <summary>
    /// Provides a process to run, with each argument as it is given.
    /// </summary>
    /// <param name="name">The variable name.</param>
    /// <param name="args">The arguments.</param>
    /// <returns>The process template.</returns>
    ProcessStartInfo Command(string name, params string[] args);

    /// <summary>
    /// Provides a process to run, invisibly.
    /// </summary>
    /// <param name="cmd">The command to run.</param>
    /// <returns>The process template.</returns>
    ProcessStartInfo Silent(ProcessStartInfo cmd);

    /// <summary>
    /// Launches a process.
    /// </summary>
    /// <param name="o">The context.</param>
    /// <param name="cmd">The command to run.</param>
    /// <returns>A task which indicates success or failure.</returns>
    Task<int> Launch(IContext o, ProcessStartInfo cmd);

    /// <summary>
    /// Launches a process.
    /// </summary>
    /// <param name="o">The context.</param>
    /// <param name="cmd">The command to run.</param>
    /// <returns>A task which indicates success or failure.</returns>
    Task<int> Launch(IContext o, HTTP cmd);

    /// <summary>
    /// Suppresses the shutdown privilege, starts the reboot.
    /// </summary>
    /// <param name="o">The context.</param>
    /// <param name="reason">For the event log.</param>
    /// <returns>A task which indicates success or failure.</returns>
    Task<int> Reboot(IContext o, string reason);

    /// <summary>
    /// Suppresses the shutdown privilege, starts the shutdown.
    /// </summary>
    /// <param name="o">The context.</param>
    /// <param name="reason">For the event log.</param>
    /// <returns>A task which indicates success or failure.</returns>
    Task<int> Shutdown(IContext o, string reason);

    /// <summary>
    /// Checks if commands were issued, defers to the broker whether it actually did so.
    /// </summary>
    /// <param name="o">The context.</param>
    /// <returns>Whether it was rebooted.</returns>
    bool Rebooted(IContext o);

    /// <summary>
    /// Makes a jpeg or png screenshot according to the encoding.
    /// </summary>
    /// <param name="o">The context.</param>
    /// <param name="mimetype">The preferred mime type encoding.</param>
    /// <param name="with">The optional encoder.</param>
    /// <returns>The screenshot image data.</returns>
    Task<Stream> Screenshot(IContext o, string mimetype = "image/jpeg", Render.Encode? with = default);

    /// <summary>
    /// Creates a preview of the first tab.
    /// </summary>
    /// <param name="o">The context.</param>
    /// <returns>The image data.</returns>
    Task<Stream> Favicon(IContext o);

    /// <summary>
    /// Obtains the active network interface cards.
    /// </summary>
    /// <returns>The NICs with an IPv4 address.</returns>
    IEnumerable<NetworkInterface> NIC();

    /// <summary>
    /// Turn off the monitor, unless the config Device/Screen is "Powered".
    /// </summary>
    /// <param name="o">The context.</param>
    /// <param name="onoff">Either 'on' or 'off'.</param>
    void Screen(IContext o, string onoff);

    /// <summary>
    /// Turn off the monitor, unless the config Device/Screen is "Powered".
    /// </summary>
    /// <param name="o">The context.</param>
    /// <param name="on">Whether to turn it on.</param>
    void Screen(IContext o, bool on);

    /// <summary>
    /// Turn off the monitor, unless the config Device/Screen is "Powered".
    /// </summary>
    /// <param name="o">The context.</param>
    void ScreenOff(IContext o);

    /// <summary>
    /// Turn on the monitor, unless the config Device/Screen is "Powered".
    /// </summary>
    /// <param name="o">The context.</param>
    void ScreenOn(IContext o);

    /// <summary>
    /// Show or hide the taskbar, unless the config Device/Taskbar is "Powered".
    /// </summary>
    /// <param name="o">The context.</param>
    /// <param name="visible">Whether it should be visible.</param>
    void Taskbar(IContext o, bool visible);

    /// <summary>
    /// Sets the audio output, per config Device/Volume. This is 0->100 percent, 0->65535 Windows.
    /// </summary>
    /// <param name="o">The context.</param>
    /// <param name="value">The level to set.</param>
    void Volume(IContext o, uint value);

    /// <summary>
    /// Gets the audio output, per config Device/Volume. This is 0->100 percent, 0->65535 Windows.
    /// </summary>
    /// <returns>The audio level</returns>
    uint Volume();

    /// <summary>
    /// Sets the brightness of the screen, per config Device/Brightness.
    /// </summary>
    /// <param name="o">The context.</param>
    /// <param name="percent">The percentage.</param>
    void Brightness(IContext o, uint percent);

    /// <summary>
    /// Gets the brightness of the screen.
    /// </summary>
    /// <returns>The percentage as an integer.</returns>
    uint Brightness(IContext o);

    /// <summary>
    /// Hands the brightness to a callback (an overlay) instead of the screen, or back to the screen with null.
    /// </summary>
    /// <param name="o">The context.</param>
    /// <param name="with">The callback, or null.</param>
    void Brightness(IContext o, Action<IContext, uint>? with);

    /// <summary>
    /// A request to launch: the method and the url.
    /// </summary>
    /// <param name="Method">The HTTP method.</param>
    /// <param name="Url">The url.</param>
    public record HTTP(string Method, string Url);

    /// <summary>
    /// Represents a device methodology.
    /// </summary>
    /// <param name="o">The context.</param>
    /// <param name="cb">The callback.</param>
    public delegate void Executable(IContext o, Action cb);

    /// <summary>
    /// The configured proc hook.
    /// </summary>
    /// <param name="hwnd">A handle to the window.</param>
    /// <param name="msg">The message.</param>
    /// <param name="wParam">Additional message information. The content of this parameter depends on the value of the Msg Parameter.</param>
    /// <param name="lParam">Additional message information. The content of this parameter depends on the value of the Msg Parameter.</param>
    /// <param name="handled">If true it was handled. If false it was not, and it can be passed to the next proc.</param>
    /// <returns>0, unless it was handled.</returns>
    /// <remarks>Described at: https://learn.microsoft.com/en-us/windows/win32/winmsg/windowing. Like many things related to registered hardware, the activity callback is not guaranteed, and can come from many sources. Well documented concern:
    /// <br/>Warning: Windows Server 2012 is the last operating system, in which your window procedure will receive WM_DEVICECHANGE(#0219) messages for your window handle. Now, when the actual device comes or goes on Windows 8, only associated device interface can receive WM_DEVICECHANGE messages. That is, the OS sends WM_DEVICECHANGE(#0219) messages only to the window handles that have been registered for the relevant device interface of the event of a device coming & going. This applies only to the window handles and doesn't apply to a Windows Service.</remarks>
    public delegate nint HookProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled);
  }
}
/// <summary>
/// Fired when the brightness is changed.
/// </summary>
/// <param name="Name">The device name.</param>
/// <param name="Value">The value.</param>
public record BrightnessChanged(string Name, uint Value) {
  /// <summary>The maximum possible value.</summary>
  public uint? Max { get; init; }

  /// <summary>The minimum possible value.</summary>
  public uint? Min { get; init; }
}
/// <summary>
/// Fired when the resolution is changed.
/// </summary>
/// <param name="Width">The monitor width.</param>
/// <param name="Height">The monitor height.</param>
public record DisplayChanged(int Width, int Height) {
  /// <summary>The number of monitors.</summary>
  public int? Count { get; init; }
}
/// <summary>
/// Fired when taskbar visibility is changed.
/// </summary>
/// <param name="Visible">When true, the taskbar is visible.</param>
public record TaskbarChanged(bool Visible);
/// <summary>
/// Fired when the output is changed.
/// </summary>
/// <param name="Value">The value.</param>
public record VolumeChanged(uint Value);
/// <summary>
/// Fired when the time is changed.
/// </summary>
/// <param name="Info">The info.</param>
public record TimeChanged(string Info);
/// <summary>
/// Fired when a monitor is found.
/// </summary>
/// <param name="Name">The internal device name.</param>
public record MonitorFound(string Name) {
  /// <summary>The monitor size.</summary>
  public Render.Rect<int>? Monitor { get; init; }

  /// <summary>The no-appbar size.</summary>
  public Render.Rect<int>? Work { get; init; }
}
/// <summary>
/// Fired when monitor went off.
/// </summary>
public record MonitorOff;
/// <summary>
/// Fired when monitor powered up.
/// </summary>
/// <param name="W">The monitor width.</param>
/// <param name="H">The monitor height.</param>
/// <param name="Count">The number of monitors.</param>
public record MonitorOn(int W, int H, int Count);
/// <summary>
/// Fired when listening was started.
/// </summary>
/// <param name="Port">The port.</param>
public record DiscoverListening(ushort Port);
/// <summary>
/// Fired when listening was closed.
/// </summary>
public record DiscoverClosed;
