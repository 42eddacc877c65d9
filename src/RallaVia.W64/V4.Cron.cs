using System.Web;

namespace RallaVia.W64;

/// <summary>
///     A scheduled device job.
/// </summary>
internal record CRON(string Name)
{
    public static readonly CRON Reboot = new(nameof(Reboot));
    public static readonly CRON MonitorOff = new(nameof(MonitorOff));
    public static readonly CRON MonitorOn = new(nameof(MonitorOn));
    public static readonly CRON PowerOff = new(nameof(PowerOff));
}

/// <summary>
///     Runs the control query of a job at the times of its schedule: each weekday's time of day, else the time for all days.
/// </summary>
internal record TIMER(CRON Type, string Query)
{
    /// <summary>
    ///     The running schedule of each job; a new schedule replaces the old one.
    /// </summary>
    private static readonly Dictionary<string, IContext> Running = new();

    public Task Remove(IContext o)
    {
        lock (Running)
        {
            if (Running.Remove(Type.Name, out var run)) run.Cancel();
        }

        return Task.CompletedTask;
    }

    public async Task Update(IContext o, IBackend4.ApiV3EdgeDevAttributeSchedule? sche)
    {
        await Remove(o);
        // A null schedule only removes the job.
        if (sche is null) return;

        var run = o.Context();
        lock (Running)
        {
            Running[Type.Name] = run;
        }

        run.Emit(new DeviceScheduled(Type.Name, sche));
        _ = run.Loop(async () =>
        {
            // With no time on any day the job ends.
            if (Next(sche, DateTimeOffset.Now) is not { } wait)
            {
                run.Cancel();
                return;
            }

            await run.Wait(wait);
            await Launch(run);
        });
    }

    /// <summary>
    ///     The time until the schedule's next time, looking a week ahead.
    /// </summary>
    public static TimeSpan? Next(IBackend4.ApiV3EdgeDevAttributeSchedule sche, DateTimeOffset now)
    {
        for (var day = 0; day <= 7; day++)
        {
            var date = now.Date.AddDays(day);
            var time = date.DayOfWeek switch
            {
                DayOfWeek.Sunday => sche.sun,
                DayOfWeek.Monday => sche.mon,
                DayOfWeek.Tuesday => sche.tue,
                DayOfWeek.Wednesday => sche.wed,
                DayOfWeek.Thursday => sche.thu,
                DayOfWeek.Friday => sche.fri,
                _ => sche.sat
            } ?? sche.all;
            if (Format.Timeval(time) is { } at && new DateTimeOffset(date + at, now.Offset) > now)
                return new DateTimeOffset(date + at, now.Offset) - now;
        }

        return null;
    }

    /// <summary>
    ///     Runs the control query on the desktop: reboot, monitor power on or off, shutdown.
    /// </summary>
    private Task Launch(IContext o)
    {
        var desktop = o.Get<Device.IDesktop>();
        var url = new Uri(new Uri("http://localhost"), Query);
        var args = HttpUtility.ParseQueryString(url.Query);
        var reason = args["reason"] ?? "signage-scheduled";
        switch (url.AbsolutePath)
        {
            case "/internal/v1/control/reboot":
                return desktop.Reboot(o, reason);
            case "/internal/v1/control/shutdown":
                return desktop.Shutdown(o, reason);
            default:
                desktop.Screen(o, args["power"] ?? "on");
                return Task.CompletedTask;
        }
    }
}
