using System.Diagnostics;
using System.Management;

using Vanara.PInvoke;

namespace RallaVia.W64;

internal partial record V4
{
    /// <summary>
    ///     SC_MONITORPOWER of WM_SYSCOMMAND; the value 2 powers the display off.
    /// </summary>
    private const int SC_MONITORPOWER = 0xF170;

    /// <summary>
    ///     Where the brightness goes instead of the screen while it is set (an overlay).
    /// </summary>
    private Action<IContext, uint>? Overlay;

    /// <summary>
    ///     The level last set, which is in force; full at start.
    /// </summary>
    private uint Level = 100;

    /// <inheritdoc />
    public ProcessStartInfo Command(string name, params string[] args)
    {
        return Command(new FileInfo(name), args);
    }

    /// <summary>
    ///     The monitor-on event, with the size of the virtual screen and the number of monitors.
    /// </summary>
    private static MonitorOn On()
    {
        return new MonitorOn(
            User32.GetSystemMetrics(User32.SystemMetric.SM_CXVIRTUALSCREEN),
            User32.GetSystemMetrics(User32.SystemMetric.SM_CYVIRTUALSCREEN),
            User32.GetSystemMetrics(User32.SystemMetric.SM_CMONITORS));
    }

    /// <inheritdoc />
    public void ScreenOff(IContext o)
    {
        // Broadcast, so no window of its own is needed.
        if (!User32.PostMessage((IntPtr)0xFFFF, (uint)User32.WindowMessage.WM_SYSCOMMAND, SC_MONITORPOWER, 2))
            Win32Error.ThrowLastError();

        o.Emit(new MonitorOff());
    }

    /// <inheritdoc />
    public void Brightness(IContext o, Action<IContext, uint>? with)
    {
        // The callback that goes is handed full brightness, which closes its overlay; the new one the level in force.
        Overlay?.Invoke(o, 100);
        Overlay = with;
        with?.Invoke(o, Level);
    }

    /// <inheritdoc />
    public void Brightness(IContext o, uint percent)
    {
        var value = Level = Math.Min(percent, 100);
        if (Overlay is { } overlay)
        {
            overlay(o, value);
        }
        else
        {
            using var wmi = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM WmiMonitorBrightnessMethods");
            foreach (ManagementObject monitor in wmi.Get())
                monitor.InvokeMethod("WmiSetBrightness", new object[] { 1u, (byte)value });
        }

        o.Emit(new BrightnessChanged(Overlay is null ? "WmiMonitorBrightness" : nameof(Overlay), value));
    }

    /// <summary>
    ///     The running brightness schedule; a new one replaces it.
    /// </summary>
    private IContext? Dimming;

    /// <summary>
    ///     Follows the brightness schedule: the level of the slot of now, else the day's default, else full,
    ///     until the slot ends or the next one begins, else until midnight.
    /// </summary>
    private void Schedule(IContext o, IBackend4.ApiV3EdgeDevAttributeScheduleCron? cron)
    {
        IContext run;
        lock (this)
        {
            Dimming?.Cancel();
            Dimming = null;
            if (cron is null || cron.Empty) return;
            Dimming = run = o.Context();
        }

        _ = run.Loop(async () =>
        {
            var now = DateTimeOffset.Now;
            var date = cron.Date(now);
            var slot = date?.Time(now);
            try
            {
                Brightness(run, slot?.brightness ?? date?.default_brightness ?? 100);
            }
            catch (Exception e)
            {
                // A screen without a brightness control is reported, and the schedule goes on.
                run.Emit(e);
            }

            var left = (slot ?? date?.Next(now))?.Left(now);
            await run.Wait(left is { } l ? Format.Max(l, TimeSpan.FromSeconds(1)) : now.Date.AddDays(1) - now.DateTime);
        });
    }

    /// <inheritdoc />
    public uint Brightness(IContext o)
    {
        using var wmi = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentBrightness FROM WmiMonitorBrightness");
        // The first monitor that reports a level; with none the screen counts as full.
        foreach (ManagementBaseObject monitor in wmi.Get())
            return Convert.ToUInt32(monitor["CurrentBrightness"]);
        return 100;
    }

    /// <summary>
    ///     The tick count of the last input of the session.
    /// </summary>
    private static uint LastInput()
    {
        var info = new User32.LASTINPUTINFO { cbSize = 8 };
        if (!User32.GetLastInputInfo(ref info)) Win32Error.ThrowLastError();
        return info.dwTime;
    }

    /// <summary>
    ///     Calls back each time input came since the last look, looking every Delay while the context lives.
    /// </summary>
    private record DetectInput(string Name, TimeSpan Delay)
    {
        public void Detect(IContext o, Action cb)
        {
            var last = LastInput();
            _ = o.Loop(Delay, () =>
            {
                var input = LastInput();
                if (input != last)
                {
                    last = input;
                    o.Emit(new DeviceInputted());
                    cb();
                }

                return Task.CompletedTask;
            });
        }
    }

    /// <summary>
    ///     Calls back once each time no input came for Limit, while the context lives.
    /// </summary>
    private record DetectIdle(string Name, TimeSpan Limit)
    {
        public void Detect(IContext o, Action cb)
        {
            var fired = false;
            _ = o.Loop(TimeSpan.FromSeconds(1), () =>
            {
                var idle = (uint)Environment.TickCount - LastInput();
                if (idle < Limit.TotalMilliseconds)
                {
                    fired = false;
                }
                else if (!fired)
                {
                    fired = true;
                    o.Emit(new DeviceIdled(idle));
                    cb();
                }

                return Task.CompletedTask;
            });
        }
    }
}
