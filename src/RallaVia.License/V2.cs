/*
 * Handles license keys and certificates, and holds the activation state that Validate waits on.
 * Keys are parsed into four parts, fetched as certificate bytes, extracted, signed and checked.
 * The signature is then saved to config, and LicenseActivated2 is emitted. Setup wires the event
 * handlers that drive that state: activation at client start, writing retrieved license files,
 * trial expiry countdowns, and an offline countdown while MQTT is disconnected. The Activation,
 * Expiration and Offline fields are shared across handlers, so a later event can resolve or cancel
 * what an earlier one started.
 */
using System.Text.Json;
using RallaVia.Native;

namespace RallaVia.License;

internal record V2 : ILicense2, IComponent
{
    private readonly IContext.Awaitable Activation = new();
    private IContext? Expiration;
    private IContext? Offline;
    private readonly ILicense2.Kind z = new Trial();

    public ILicense2.Kind Trial
    {
        get => z;
        init => z = value;
    }

    public ILicense2.Code Build(IContext o, string code)
    {
        // Hyphenated form, for example "AB12-CD34-EF56-GH78"; the slices skip the hyphens at
        // indices 4, 9 and 14.
        var x = @"^[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}-[a-zA-Z0-9]{4}$";
        if (System.Text.RegularExpressions.Regex.IsMatch(code, x))
            return new ILicense2.Code
            {
                Part1 = code[..4],
                Part2 = code[5..9],
                Part3 = code[10..14],
                Part4 = code[15..19]
            };

        // Unhyphenated form: "AB12CD34EF56GH78" splits into "AB12", "CD34", "EF56" and "GH78".
        if (code.Length == 16)
            return new ILicense2.Code
            {
                Part1 = code[..4],
                Part2 = code[4..8],
                Part3 = code[8..12],
                Part4 = code[12..]
            };

        throw new InvalidFormat(o)
        {
            Detail = "unable to parse license key"
        };
    }

    public ILicense2.Cert Build(IContext o, byte[] data)
    {
        return Cert.Extract(data, o);
    }

    public bool Activated(IContext o)
    {
        // Resolved by the LicenseActivated2 handler in Setup and reset by LicenseExpired2.
        return Activation.Resolved();
    }

    public async Task Activate(IContext o, ILicense2.Code code)
    {
        // Full chain: key, then fetched bytes, then certificate, then signature, then check and
        // save.
        var a = await Cert.Fetch(code, o);
        var b = Cert.Extract(a, o);
        await Activate(o, b);
    }

    public async Task Activate(IContext o, ILicense2.Cert cert)
    {
        var a = Cert.Sign(cert, o);
        await Activate(o, a);
    }

    public async Task Activate(IContext o, ILicense2.Sign sign)
    {
        // The check comes before the save and the event, so neither happens until the signature
        // has been checked.
        Cert.Check(sign, o);
        o.Cfg<ILicense2.Sign>().Save(o, sign);
        o.Emit(new LicenseActivated2(sign.Certificate));
        await Task.CompletedTask;
    }

    public async Task Activate(IContext o)
    {
        var a = o.Cfg<ILicense2.Sign>().Find(o);
        // Nothing is stored, so nothing is activated or emitted.
        if (a is null) return;
        await Activate(o, a);
    }

    public async Task Validate(IContext o)
    {
        var a = o.Cfg<DeviceSolution>().Find(o);
        // A missing device, or a null or empty Type, counts as Premise.
        var r = a?.Type is null || a.Type == ""
            ? IExpress.Premise
            : new IExpress.Mode(a.Type);
        await Validate(o, r);
    }

    public async Task Validate(IContext o, IExpress.Mode mode)
    {
        // Only Premise mode blocks until activation resolves; other modes return at once.
        if (mode != IExpress.Premise)
            return;

        await Activation.Wait(o);
    }

    public void Setup(IExpress app)
    {
        var config = app.Get<IConfig4>();

        app.Use(config.JSON<ILicense2.Sign>("LicenseFile"));
        app.Use(config.US4D<OfflineCountdown>("OfflineCountdown"));
        app.On<ClientInitializing>(async (_, e) =>
        {
            var context = app.Context(e);
            await Activate(context);
        });
        app.On<LicenseRetrieved2>((_, e) =>
        {
            var properties = app.Context(e).Home(IExpress.VAR);
            var filename = string.Join(string.Empty, e.Data.Code.Part3,
                e.Data.Code.Part4);
            // Part3 "EF56" and Part4 "GH78" give the file "LEF56GH78" in the VAR home directory.
            var path = Path.Combine(properties.FullName, $"L{filename}");
            File.WriteAllBytes(path, e.Data.Content);
        });
        app.On<LicenseActivated2>((_, _) =>
        {
            // Activation stops any pending offline or trial-expiry wait.
            Offline?.Cancel();
            Expiration?.Cancel();
            Activation.Resolve();
        });
        app.On<LicenseExpired2>((_, _) => { Activation.Reset(); });
        app.On<LicenseActivated2>((_, e) =>
        {
            if (!e.Data.Cert.Trial) return;
            var context = app.Context(e);
            // A null ValidEnd gives a zero wait, so expiry follows at once.
            var left = e.Data.Cert.ValidEnd - DateTimeOffset.Now ?? TimeSpan.Zero;

            context.Emit(new LicenseExpiring2(e.Data.Cert, left));
        });
        app.On<LicenseExpiring2>(async (_, e) =>
        {
            var context = app.Context(e);

            Expiration?.Cancel();
            // Stored so that a later activation can cancel this wait.
            Expiration = context;

            await context.Wait(e.Data.Left);

            Expiration?.Cancel();
            Expiration = null;

            context.Emit(new LicenseExpired2());
        });
        app.On<MQTTDisconnected>(async (_, e) =>
        {
            var context = app.Context(e);
            var device = context.Cfg<DeviceSolution>().Find(context);

            if (device?.Use(IExpress.Premise) ?? false) return;

            var license = context.Cfg<ILicense2.Sign>().Find(context);

            if (license is not null && Cert.Valid(license, context)) return;

            var properties = context.Cfg<IBackend4.ApiV3EdgeDevProperty>().Find(context);
            // Minutes; the default 21600 is 15 days.
            var maximum = TimeSpan.FromMinutes(properties?.offline_grace_period ?? 21600);

            var config = context.Cfg<OfflineCountdown>();
            // A saved countdown is reused, so repeated disconnects keep the first start time until
            // MQTTConnected drops it.
            var countdown = config.Find(context) ?? new OfflineCountdown(e.Time, maximum);
            var deadline = countdown.At + countdown.Max;
            var estimate = DateTimeOffset.Now;
            var left = deadline - estimate;

            config.Save(context, countdown);
            Offline?.Cancel();
            // Kept in a field so that reconnection or activation can cancel this wait.
            Offline = context.Next();

            context.Emit(new LicensePostponed2(deadline));

            await Offline.Wait(left);

            context.Emit(new LicenseRequired2());
        });
        app.On<MQTTConnected>((_, e) =>
        {
            var context = app.Context(e);
            var config = context.Cfg<OfflineCountdown>();

            Offline?.Cancel();
            // Dropping the saved countdown makes the next disconnect start from its own time.
            config.Drop(context);
        });
        app.Use(Trial);
    }

    #region Nested type: OfflineCountdown

    private record OfflineCountdown(DateTimeOffset At, TimeSpan Max);

    #endregion
}
