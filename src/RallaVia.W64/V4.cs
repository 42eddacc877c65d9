/*
 * Implements the Windows side of the desktop device: it runs external commands and reports their
 * output, reboots or shuts down through shutdown.exe, takes screenshots, wakes the display, shows
 * or hides the taskbar, sets audio volume and reads system tables from WMI or the registry. Setup
 * wires system and app events to these members, so attribute and preference updates drive the
 * timers, volume, brightness schedule and taskbar. A power-setting registration made at client
 * start sends display on/off/dim messages to the hook that ProcHook returns. Reboot saves the
 * current boot id first, so that after restart Rebooted can tell the new boot from the saved one.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using Microsoft.Win32;

using NAudio.CoreAudioApi;

using Vanara.PInvoke;

using WUApiLib;

namespace RallaVia.W64;

internal partial record V4 : Device.IDesktop, IComponent, IFinalize
{
    /// <summary>
    ///     Defines the power setting to detect the console display is on, off, or dimmed.
    /// </summary>
    public static readonly Guid GUID_CONSOLE_DISPLAY_STATE = new("6FE69556-704A-47A0-8F24-C28D936FDA47");

    /// <summary>
    /// One Windows Update query shared by every instance; it starts as an already completed empty
    /// task so that the first QueryWUA call begins a new search.
    /// </summary>
    private static Task<IEnumerable<object>> QueryingWUA = Task.FromResult(Enumerable.Empty<object>());

    /// <summary>
    /// Held while QueryingWUA is checked and replaced, so calls at the same moment start one search.
    /// </summary>
    private static readonly object QueryingWUALock = new();

    /// <inheritdoc />
    public Task<IEnumerable<object>> QueryWUA(IContext o, string criteria)
    {
        // A new search starts only when the last one has finished. Callers that arrive while it
        // runs get the running task, and their own criteria is not used.
        lock (QueryingWUALock)
        if (QueryingWUA.IsCompleted)
        {
            // The search runs on the thread pool, so the caller gets a task at once and the lock
            // is held only while the task is swapped.
            QueryingWUA = Task.Run<IEnumerable<object>>(() =>
            {
                var ret = new List<object>();
                var session = new UpdateSession();
                var downloader = session.CreateUpdateDownloader();
                var installer = session.CreateUpdateInstaller();
                var searcher = session.CreateUpdateSearcher();

                // Updates held by the downloader and installer are reported with a Status so they
                // can be told apart from search results, which carry only a Title.
                if (downloader.Updates is { } down)
                    foreach (IUpdate update in down)
                        ret.Add(new
                        {
                            Status = "Downloading",
                            update.Title
                        });
                if (installer.Updates is { } inst)
                    foreach (IUpdate update in inst)
                        ret.Add(new
                        {
                            Status = "Installing",
                            update.Title
                        });
                // With no criteria the result holds only the downloading and installing entries,
                // and no search is made or announced.
                if (!string.IsNullOrEmpty(criteria))
                {
                    o.Emit(new DeviceSearching("WU", criteria));

                    // Search blocks until Windows Update answers; the DeviceSearching event above
                    // is emitted before this wait.
                    var search = searcher.Search(criteria);

                    foreach (IUpdate update in search.Updates)
                        ret.Add(new
                        {
                            update.Title
                        });
                }

                return ret;
            });
        }

        return QueryingWUA;
    }

    /// <inheritdoc />
    public Device.IDesktop.HookProc ProcHook(IContext o)
    {
        // The returned delegate captures the context o, so every event it raises goes through the
        // context of the ProcHook call.
        return ProcessWinMsg;

        nint ProcessWinMsg(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // Only WM_POWERBROADCAST is examined. Every message returns 0 and handled is never
            // set, so other handlers still see it.
            if (msg == (int)User32.WindowMessage.WM_POWERBROADCAST)
            {
                var wp = (User32.PowerBroadcastType)wParam.ToInt32();
                o.Emit(new DeviceNotified("WM_POWERBROADCAST", wp.ToString()));

                switch (wp)
                {
                    case User32.PowerBroadcastType.PBT_POWERSETTINGCHANGE /* 0x8013 */:
                        // For PBT_POWERSETTINGCHANGE, lParam points to a POWERBROADCAST_SETTING
                        // that names the setting and carries its data.
                        var p = Marshal.PtrToStructure<User32.POWERBROADCAST_SETTING>(lParam);
                        // The first data byte is read only for the console display setting
                        // registered in Setup, and only when DataLength shows it holds at least
                        // one byte.
                        if (p.PowerSetting == GUID_CONSOLE_DISPLAY_STATE && p.DataLength > 0)
                        {
                            // The byte is the display state: 0 off, 1 on, 2 dimmed, as in
                            // MONITOR_DISPLAY_STATE. Any other value is reported raw as a
                            // MonitorChanged event.
                            switch (p.Data[0])
                            {
                                case (byte)MONITOR_DISPLAY_STATE.PowerMonitorOff:
                                    o.Emit(new MonitorOff());
                                    break;
                                case (byte)MONITOR_DISPLAY_STATE.PowerMonitorOn:
                                    o.Emit(On());
                                    break;
                                case (byte)MONITOR_DISPLAY_STATE.PowerMonitorDim:
                                    o.Emit(new MonitorDim());
                                    break;
                                default:
                                    o.Emit(new MonitorChanged("PowerState", p.Data[0]));
                                    break;
                            }
                        }

                        break;
                }
            }

            return 0;
        }
    }

    /// <inheritdoc />
    public ProcessStartInfo Command(FileInfo file, IEnumerable<string> args)
    {
        // FileName is the full path when the file exists; otherwise only the bare name is kept, so
        // a command such as "curl" is resolved by the system search path.
        return new ProcessStartInfo
        {
            FileName = file.Exists ? file.FullName : file.Name,
            // An argument with a space and no quotes of its own (a path) is quoted.
            Arguments = string.Join(' ', args.Select(a => a.Contains(' ') && !a.Contains('"') ? Quote(a) : a)),
            StandardOutputEncoding = Console.OutputEncoding,
            StandardErrorEncoding = Console.OutputEncoding,

            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            ErrorDialog = false,
            WorkingDirectory = file.Directory is { } dir ? dir.FullName : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };
    }

    /// <inheritdoc />
    public ProcessStartInfo Command(string name, IEnumerable<string> args)
    {
        // The name is wrapped in a FileInfo, so a relative name is resolved against the current
        // directory for the existence check and the working directory.
        return Command(new FileInfo(name), args);
    }

    /// <inheritdoc />
    public ProcessStartInfo Command(string name, string args)
    {
        // The argument string is split on single spaces, so each word becomes its own argument and
        // a null string gives no arguments.
        return Command(name, args?.Split(' ') ?? Enumerable.Empty<string>());
    }

    /// <inheritdoc />
    public ProcessStartInfo Silent(ProcessStartInfo cmd)
    {
        // With redirection off, Launch starts no readers, and the child's output is neither read
        // nor emitted.
        cmd.RedirectStandardOutput = false;
        cmd.RedirectStandardError = false;
        // The encodings are cleared because Process.Start rejects a standard output or error
        // encoding when that stream is not redirected.
        cmd.StandardOutputEncoding = null;
        cmd.StandardErrorEncoding = null;
        return cmd;
    }

    /// <inheritdoc />
    public async Task<int> Launch(IContext o, ProcessStartInfo cmd)
    {
        // When Process.Start returns null, an OperationFailed with code 500 is thrown and carries
        // the start info as its Reason.
        using var process = Process.Start(cmd) ?? throw new OperationFailed(o, 500, "OperationFailed")
        { Detail = "fail to start process", Reason = cmd };
        // Each non-empty line from either stream is emitted as a DeviceNotified event; empty
        // lines, including the null that ends a stream, are skipped.
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data)) o.Emit(new DeviceNotified(e.Data, null));
        };
        process.OutputDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data)) o.Emit(new DeviceNotified(e.Data, null));
        };

        // The async readers start only for redirected streams, because BeginOutputReadLine and
        // BeginErrorReadLine throw when redirection is off.
        if (cmd.RedirectStandardOutput) process.BeginOutputReadLine();
        if (cmd.RedirectStandardError) process.BeginErrorReadLine();

        o.Emit(new DeviceNotified(process.StartInfo.FileName, process.StartInfo.Arguments));
        try
        {
            // Cancelling the context's token ends the wait, and the cancellation is swallowed so
            // the finally block still kills the process and the exit code is returned.
            await process.WaitForExitAsync(o.Cancellation());
        }
        catch (OperationCanceledException)
        {
            //ignored
        }
        catch (Exception e)
        {
            // Any other failure in the wait is emitted to the context rather than thrown, and the
            // method still returns the exit code.
            o.Emit(e);
        }
        finally
        {
            // Kill runs on every path, so a cancelled launch does not leave the child running.
            process.Kill();
            // Kill only asks the process to end; the exit code can be read once it has.
            process.WaitForExit();
        }

        // The exit code is emitted as well as returned, so listeners see the result of every
        // launch.
        o.Emit(new DeviceNotified(process.StartInfo.FileName, new { process.ExitCode }));
        return process.ExitCode;
    }

    /// <inheritdoc />
    public async Task<int> Launch(IContext o, Device.IDesktop.HTTP cmd)
    {
        // curl sends a HEAD-style request (-I) with the given method in silent mode. Output is not
        // redirected, so the caller only gets curl's exit code.
        var http = Silent(Command("curl", new[] { "-X", cmd.Method, "-s", "-I", Quote(cmd.Url) }));
        return await Launch(o, http);
    }

    /// <inheritdoc />
    public async Task<int> Reboot(IContext o, string reason)
    {
        // Both commands go through the registered IDesktop service rather than this instance, so
        // whatever service is registered does the work.
        var dev = o.Service<Device.IDesktop>();
        // The boot id is saved before shutdown.exe runs; after the restart Rebooted compares it
        // with the new id.
        Rebooting(o);
        o.Emit(new DeviceRebooting(reason));

        // shutdown /r restarts after one second (/t 1), forces open applications to close (/f) and
        // records the quoted reason as the comment.
        var shutdown = dev.Command("shutdown", new[] { "/r", "/t", "1", "/c", Quote(reason), "/f", "/d", "p:4:1" });
        var ret = await dev.Launch(o, shutdown);
        // DeviceExiting is handled in Setup by quitting the app, so the app ends once shutdown.exe
        // has returned.
        o.Emit(new DeviceExiting(nameof(Reboot)));

        return ret;
    }

    /// <inheritdoc />
    public async Task<int> Shutdown(IContext o, string reason)
    {
        var dev = o.Service<Device.IDesktop>();
        o.Emit(new DeviceShutdowning(reason));
        // Same as Reboot but with /s to power off, and no boot id is saved.
        var shutdown = dev.Command("shutdown", new[] { "/s", "/t", "1", "/c", Quote(reason), "/f", "/d", "p:4:1" });
        var ret = await dev.Launch(o, shutdown);
        o.Emit(new DeviceExiting(nameof(Shutdown)));

        return ret;
    }

    /// <summary>
    ///     Wrap a value in quotes as a single command line argument
    /// </summary>
    private static string Quote(object value)
    {
        // Embedded quotes are removed and trailing backslashes trimmed, because a backslash before
        // the closing quote would escape it under Windows argument parsing. For example, C:\dir\
        // becomes "C:\dir" and a null value gives "".
        return "\"" + value?.ToString()?.Replace("\"", string.Empty).TrimEnd('\\') + "\"";
    }

    /// <summary>
    ///     Save the boot id before rebooting
    /// </summary>
    private static void Rebooting(IContext o)
    {
        // The record lives in the JSON store "SystemReboot" and is overwritten on each reboot, so
        // only the latest boot id is kept.
        IConfig4<SystemReboot> storage = o.Service<IConfig4>().JSON<SystemReboot>("SystemReboot");
        var bootid = o.Get(IExpress.RALLAVIA_LASTBOOTUP);
        storage.Save(o, new SystemReboot { Key = bootid });
    }

    /// <inheritdoc />
    public bool Rebooted(IContext o)
    {
        IConfig4 conf = o.Service<IConfig4>();
        IConfig4<SystemReboot> store = conf.JSON<SystemReboot>("SystemReboot");

        var bootid = o.Get(IExpress.RALLAVIA_LASTBOOTUP);

        // When a saved record exists, a different boot id means a reboot happened. For example,
        // saved "A" and current "B" gives true.
        if (store.Find(o) is { } y) return y.Key != bootid;

        // Without a saved record, the older "CurrentStatus" record's RebootIdentity is checked
        // instead. The result is false when neither record exists or the older one has no id.
        return conf.JSON<BackwardCompatible>("CurrentStatus").Find(o) is { } x && x.RebootIdentity != null && x.RebootIdentity != bootid;
    }

    /// <inheritdoc />
    public bool RebootRequired(IContext o)
    {
        // Windows keeps this RebootRequired key while an update is waiting for a restart, so any
        // entry listed under it means a reboot is needed.
        return new HKLM(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired").List().Any();
    }

    /// <inheritdoc />
    public Device.IDesktop.Executable InputDetect(string name, TimeSpan delay)
    {
        // Each call builds a new detector and returns its Detect method, so every returned
        // delegate keeps its own state.
        return new DetectInput(name, delay).Detect;
    }

    /// <inheritdoc />
    public Device.IDesktop.Executable IdleDetect(string name, TimeSpan limit)
    {
        return new DetectIdle(name, limit).Detect;
    }

    /// <summary>
    ///     Image format used for screenshots
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static ImageFormat ImageFormat(string mime)
    {
        // JPEG is returned for every mime, so the encoder lookup with quality in Screenshot always
        // looks for the JPEG codec.
        return System.Drawing.Imaging.ImageFormat.Jpeg;
    }

    [SupportedOSPlatform("windows")]
    private static Bitmap Screenshot()
    {
        // The virtual screen spans all monitors. Left and top can be negative when a monitor sits
        // left of or above the primary one.
        var width = User32.GetSystemMetrics(User32.SystemMetric.SM_CXVIRTUALSCREEN);
        var height = User32.GetSystemMetrics(User32.SystemMetric.SM_CYVIRTUALSCREEN);
        var left = User32.GetSystemMetrics(User32.SystemMetric.SM_XVIRTUALSCREEN);
        var top = User32.GetSystemMetrics(User32.SystemMetric.SM_YVIRTUALSCREEN);

        // The desktop DC is taken only to check that a desktop can be captured, and it is released
        // at once. A null DC means no capture is possible, so a NotSupportedException is thrown.
        using (var dc = User32.GetDC(IntPtr.Zero))
        {
            if (dc.IsNull) throw new NotSupportedException("unable to do screenshot in current desktop");
        }

        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
#pragma warning disable CA1416
        using (Graphics graph = Graphics.FromImage(bitmap))
        {
            // Copies from the virtual screen's top-left corner to the bitmap origin, so a negative
            // screen origin maps to pixel 0,0.
            graph.CopyFromScreen(left, top, 0, 0, bitmap.Size);
        }
#pragma warning restore CA1416

        return bitmap;
    }

    [SupportedOSPlatform("windows")]
    private static Stream Screenshot(string mime, Render.Encode? with)
    {
        Bitmap screenshot = Screenshot();
        // MaxSide caps the longer side, keeping the aspect ratio.
        if (with?.MaxSide is int max and > 0 && Math.Max(screenshot.Width, screenshot.Height) > max)
        {
            // The full-size bitmap is disposed at the end of this block, after the scaled copy has
            // been made from it.
            using var full = screenshot;
            // For example, 3840x1080 with MaxSide 1920 gives scale 0.5 and a 1920x540 image. Sizes
            // are truncated to whole pixels.
            var scale = (double)max / Math.Max(full.Width, full.Height);
            screenshot = new Bitmap(full, (int)(full.Width * scale), (int)(full.Height * scale));
        }
        var stream = new MemoryStream();
#pragma warning disable CA1416
        // Quality needs an explicit encoder and EncoderParameters. First throws if no installed
        // encoder matches the format.
        if (with?.Quality is int quality and > 0)
        {
            using var args = new EncoderParameters(1);
            args.Param[0] = new EncoderParameter(Encoder.Quality, quality);
            screenshot.Save(stream, ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat(mime).Guid), args);
        }
        else screenshot.Save(stream, ImageFormat(mime));
        // The encoded image is in the stream, so the bitmap is released here.
        screenshot.Dispose();
#pragma warning restore CA1416
        // The stream is rewound so the reader starts at the first encoded byte.
        stream.Seek(0, SeekOrigin.Begin);

        return stream;
    }

    /// <inheritdoc />
    public Task<Stream> Screenshot(IContext o, string mimetype = "image/jpeg", Render.Encode? with = default)
    {
        // A MimeType in the options overrides the mimetype argument.
        Stream ms = Screenshot(with?.MimeType ?? mimetype, with);

        // The same stream is emitted and returned, so both the listeners and the caller get one
        // stream object.
        o.Emit(new DeviceScreenshotted(ms));
        return Task.FromResult(ms);
    }

    /// <inheritdoc />
    public void Screen(IContext o, string onoff)
    {
        // Words match without regard to case. Otherwise a number above zero turns the screen on,
        // and zero, a negative number or any other text turns it off; for example "2" is on and
        // "off" or "0" is off.
        if (new[] { "on", "y", "t", "yes", "true" }.Contains(onoff.ToLower()))
        {
            ScreenOn(o);
        }
        else
        {
            if (!int.TryParse(onoff, out var i))
            {
                ScreenOff(o);
            }
            else
            {
                if (i > 0) ScreenOn(o);
                else ScreenOff(o);
            }
        }
    }

    /// <inheritdoc />
    public void Screen(IContext o, bool on)
    {
        if (on) ScreenOn(o);
        else ScreenOff(o);
    }

    /// <inheritdoc />
    public void ScreenOn(IContext o)
    {
        // A mouse move of zero pixels counts as user input, which wakes the display without moving
        // the pointer.
        var inputs = new[]
        {
            new User32.INPUT
            {
                // mouse move relative
                type = User32.INPUTTYPE.INPUT_MOUSE,
                mi = new User32.MOUSEINPUT { dx = 0, dy = 0, time = 0, mouseData = 0, dwFlags = User32.MOUSEEVENTF.MOUSEEVENTF_MOVE, dwExtraInfo = IntPtr.Zero }
            }
        };

        // SendInput returns how many inputs it inserted, so 0 means the input was blocked and the
        // last Win32 error is thrown.
        var num = User32.SendInput(1, inputs, Marshal.SizeOf<User32.INPUT>());
        if (num == 0) Win32Error.ThrowLastError();

        o.Emit(On());
    }

    /// <inheritdoc />
    [SupportedOSPlatform("windows")]
    public async Task<Stream> Favicon(IContext o)
    {
        // The icon comes from the running executable's file.
        var path = Process.GetCurrentProcess().MainModule?.FileName;
        using Icon ico = Icon.ExtractAssociatedIcon(path ?? string.Empty);

        var stream = new MemoryStream();
        await Task.CompletedTask;
#pragma warning disable CA1416
        ico?.Save(stream);
#pragma warning restore CA1416
        // The stream is rewound so it can be read from the start.
        stream.Seek(0, SeekOrigin.Begin);
        return stream;
    }

    /// <inheritdoc />
    public IEnumerable<NetworkInterface> NIC()
    {
        // Loopback adapters are dropped; every other interface is returned whatever its status.
        return NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);
    }

    /// <summary>
    ///     Show or hide the taskbar
    /// </summary>
    private static void Taskbar(ShowWindowCommand show)
    {
        // Shell_TrayWnd is the window class of the taskbar, so only the window found for that
        // class is shown or hidden.
        HWND taskbar = User32.FindWindow("Shell_TrayWnd");
        User32.ShowWindow(taskbar, show);
    }

    /// <inheritdoc />
    public void Taskbar(IContext o, bool visible)
    {
        Taskbar(visible ? ShowWindowCommand.SW_SHOW : ShowWindowCommand.SW_HIDE);
    }

    /// <summary>
    ///     Find the default audio output
    /// </summary>
    private static MMDevice Audio()
    {
        // The device is its own COM object, so the enumerator is released at once.
        using var enumerator = new MMDeviceEnumerator();
        // The default output endpoint for the multimedia role is returned; callers dispose it.
        return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
    }

    /// <inheritdoc />
    public void Volume(IContext o, uint value)
    {
        using MMDevice dev = Audio();
        // Values above 100 are capped, so 150 sets full volume (1.0). The scalar is a fraction
        // from 0 to 1.
        var percent = Math.Min(Math.Max(value, (uint)0), 100);
        dev.AudioEndpointVolume.MasterVolumeLevelScalar = percent / 100f;
    }

    /// <inheritdoc />
    public uint Volume()
    {
        using MMDevice dev = Audio();
        // The 0..1 scalar is scaled to a percent and rounded to the nearest whole number by
        // Convert.ToUInt32, then capped at 100.
        return Math.Min(Math.Max(Convert.ToUInt32(dev.AudioEndpointVolume.MasterVolumeLevelScalar * 100), (uint)0), 100);
    }

    /// <inheritdoc />
    public TIMER Find(CRON type)
    {
        // Each schedule type maps to the internal control URL its timer calls. Any other type
        // makes the dictionary indexer throw KeyNotFoundException.
        var queries = new Dictionary<string, string>
        {
            { CRON.Reboot.Name, "/internal/v1/control/reboot?reason=signage-scheduled" },
            { CRON.MonitorOff.Name, "/internal/v1/control/monitor?power=off" },
            { CRON.MonitorOn.Name, "/internal/v1/control/monitor?power=on" },
            { CRON.PowerOff.Name, "/internal/v1/control/shutdown" }
        };

        return new TIMER(type, queries[type.Name]);
    }

    /// <summary>
    ///     The WMI class of each table; CurrentVersion is read from the registry.
    /// </summary>
    private static readonly Dictionary<Variable, string> Tables = new()
    {
        { Device.OperatingSystem, "Win32_OperatingSystem" },
        { Device.ComputerSystem, "Win32_ComputerSystem" },
        { Device.BaseBoard, "Win32_BaseBoard" },
        { Device.BIOS, "Win32_BIOS" },
        { Device.CPU, "Win32_Processor" }
    };

    /// <inheritdoc />
    public Variable.ICache Query(Variable table)
    {
        // CurrentVersion is read from the registry. Every other table is looked up in Tables, and
        // an unlisted one throws KeyNotFoundException.
        if (table == Device.CurrentVersion) return new HKLM(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        return new WMIC(Tables[table]);
    }

    /// <inheritdoc />
    public Task Final(IContext o)
    {
        // On finalize the taskbar is shown again, so a preference that hid it does not outlast the
        // app.
        o.Service<Device.IDesktop>().Taskbar(o, true);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Setup(IExpress app)
    {
        // The system event handlers emit on the default scheduler, so each event is raised off the
        // thread that delivered it.
        SystemEvents.DisplaySettingsChanged += (_, _) =>
        {
            var width = User32.GetSystemMetrics(User32.SystemMetric.SM_CXVIRTUALSCREEN);
            var height = User32.GetSystemMetrics(User32.SystemMetric.SM_CYVIRTUALSCREEN);
            app.Emit(TaskScheduler.Default, CloudEvent.New(new DisplayChanged(width, height)));
        };
        SystemEvents.SessionSwitch += (_, _) =>
        {
            app.Emit(TaskScheduler.Default, CloudEvent.New(new DeviceNotified("SessionSwitch", null)));
        };
        SystemEvents.SessionEnding += (_, _) =>
        {
            app.Emit(TaskScheduler.Default, CloudEvent.New(new DeviceNotified("SessionEnding", null)));
        };
        SystemEvents.TimeChanged += (_, _) =>
        {
            // The cached time zone data is cleared so TimeZoneInfo.Local reflects any new zone
            // before it is reported.
            TimeZoneInfo.ClearCachedData();
            app.Emit(TaskScheduler.Default, CloudEvent.New(new TimeChanged(TimeZoneInfo.Local.ToString())));
        };
        app.On<ClientInitializing>((_, e) =>
        {
            // A non-zero SM_REMOTESESSION means the app runs in a remote desktop session, which is
            // reported once at client start.
            if (User32.GetSystemMetrics(User32.SystemMetric.SM_REMOTESESSION) > 0)
            {
                app.Emit(TaskScheduler.Default, CloudEvent.New(new DeviceNotified("RemoteSession", null)));
            }
        });
        app.On<ClientInitializing>((_, e) =>
        {
            // Registering with the main window handle makes Windows send WM_POWERBROADCAST
            // display-state changes to that window, where the ProcHook handler reads them.
            var handle = User32.RegisterPowerSettingNotification(Process.GetCurrentProcess().MainWindowHandle, GUID_CONSOLE_DISPLAY_STATE, User32.DEVICE_NOTIFY.DEVICE_NOTIFY_WINDOW_HANDLE);
            if (handle == IntPtr.Zero)
            {
                Win32Error.ThrowLastError();
            }
            else
            {
                //IDisposable Ownership
                var ctx = app.Context(e);

                // Ownership is released so that disposing the wrapper does not unregister the
                // notification; the registration lasts as long as the process.
                handle.ReleaseOwnership();
                ctx.Emit(new DeviceNotified("RegisterPowerSettingNotification", null));
            }
        });
        app.On<DeviceTerminated>(async (_, e) =>
        {
            var ctx = app.Context(e);
            // When the device is terminated, all four scheduled timers are removed.
            await Find(CRON.MonitorOff).Remove(ctx);
            await Find(CRON.MonitorOn).Remove(ctx);
            await Find(CRON.Reboot).Remove(ctx);
            await Find(CRON.PowerOff).Remove(ctx);
        });
        app.On<Config4Updated<IBackend4.ApiV3EdgeDevAttribute>>(async (_, e) =>
        {
            var ctx = app.Context(e);
            var attr = e.Data.Next;
            // Each timer is updated from the new attributes. When the attributes are null, every
            // Update receives null.
            await Find(CRON.MonitorOff).Update(ctx, attr?.monitor_off_schedule);
            await Find(CRON.MonitorOn).Update(ctx, attr?.monitor_on_schedule);
            await Find(CRON.Reboot).Update(ctx, attr?.reboot_schedule);
            await Find(CRON.PowerOff).Update(ctx, attr?.power_off_schedule);
        });
        app.On<Config4Updated<IBackend4.ApiV3EdgeDevAttribute>>((_, e) =>
        {
            var prev = e.Data.Prev;
            var next = e.Data.Next;

            // The volume is applied only when it changed and the new value is present, so
            // unrelated attribute updates leave a manual volume alone.
            if (next?.volume == prev?.volume) return;
            if (next == null || next.volume == null) return;

            var ctx = app.Context(e);
            var dev = ctx.Service<Device.IDesktop>();
            // Convert.ToUInt32 converts the configured value, and Volume caps it at 100.
            var level = Convert.ToUInt32(next.volume);

            dev.Volume(ctx, level);
        });
        app.On<Config4Updated<IBackend4.ApiV3EdgeDevAttribute>>((_, e) =>
        {
            // The brightness follows the schedule of the latest attributes.
            Schedule(app.Context(e), e.Data.Next?.monitor_brightness_schedule);
        });
        app.On<Config4Updated<DevicePreference>>((_, e) =>
        {
            var prev = e.Data.Prev;
            var next = e.Data.Next;

            // Only a change to HideTaskbar acts. A null preference or null flag leaves the taskbar
            // visible.
            if (next?.HideTaskbar == prev?.HideTaskbar) return;

            var ctx = app.Context(e);
            var dev = ctx.Service<Device.IDesktop>();
            var visible = !(next?.HideTaskbar ?? false);

            dev.Taskbar(ctx, visible);
        });
        app.On<DeviceExiting>((_, _) =>
        {
            // Any DeviceExiting event, such as the one Reboot and Shutdown emit after launching
            // shutdown.exe, ends the app.
            app.Quit();
        });
    }

    /// <summary>
    ///     Reboot record, It is a KV(Reboot-ID), if any reboot, it replaces the Reboot-ID with the latest one.
    /// </summary>
    private record SystemReboot
    {
        /// <summary>
        ///     Boot id
        /// </summary>
        public string Key { get; init; }
    }

    /// <summary>
    ///     An updated reboot record suite, which removes the enumerated KV(ID, ID) records
    /// </summary>
    private record BackwardCompatible : SystemReboot
    {
        /// <summary>
        ///     Boot id
        /// </summary>
        public string RebootIdentity { get; init; }
    }

    /// <summary>
    ///     The state of the primary display monitor.
    /// </summary>
    public enum MONITOR_DISPLAY_STATE
    {
        /// <summary>
        ///     The monitor is off.
        /// </summary>
        PowerMonitorOff = 0,

        /// <summary>
        ///     The monitor is on.
        /// </summary>
        PowerMonitorOn = 1,

        /// <summary>
        ///     The monitor is dimmed.
        /// </summary>
        PowerMonitorDim = 2
    }
}
