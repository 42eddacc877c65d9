using System.Reflection;
using RallaVia;

namespace RallaVia.Tests;

/// <summary>
/// The program's own composition for the licence and Generic tests.
/// </summary>
static class Composition
{
    /// <summary>
    /// The parts Generic.Component rests on, registered in the order of 007 App.cs, with the
    /// device stand-in in place of Windows.
    /// </summary>
    public static IExpress.App App()
    {
        var app = new IExpress.App(IExpress.Default);
        app.Use(new Foundation.Component());
        app.Service<Device.IDesktop>(new Stubs.Desktop());
        app.Use(new Backend.Component());
        app.Use(new Generic.Component());
        // The local web API and discovery stay off when the client starts: nothing here uses them.
        // Updates are handled on the thread pool, so the web one is awaited: handled late, it would
        // stop a server that the test starts.
        var off = new TaskCompletionSource();
        app.On<Config4Updated<IWeb.Config>>((_, e) => off.TrySetResult());
        app.Get<IConfig4<IWeb.Config>>().Save(app, new() { Enable = false });
        off.Task.Wait(TimeSpan.FromSeconds(15));
        app.Get<IConfig4<IDiscover.Model>>().Save(app, new() { Enable = false });
        app.Service<IFinalize>(new Ended());
        return app;
    }

    /// <summary>
    /// Registered last, so its Final runs after every part's: the app has ended.
    /// </summary>
    record Ended : IFinalize
    {
        public readonly TaskCompletionSource Done = new();

        public Task Final(IContext o)
        {
            Done.TrySetResult();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Quits the app and waits until every part has ended, so that nothing writes to its folders
    /// afterwards, and no late Final stops the next test's parts that are one per process (the web
    /// server).
    /// </summary>
    public static void End(IExpress.App app)
    {
        // An app that has not quit yet gets one now, last (one of App() that quit has its own).
        if (!app.Exiting())
            app.Service<IFinalize>(new Ended());
        app.Quit();
        app.Get<Ended>().Done.Task.Wait(TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// The app's local web API on a free port, and a client of it.
    /// </summary>
    public static async Task<HttpClient> Web(IExpress app, TimeSpan bound)
    {
        var port = (ushort)Stubs.Loopback.FreePort();
        var listening = new TaskCompletionSource();
        app.On<WebListening>((_, e) => listening.TrySetResult());
        app.Get<IConfig4<IWeb.Config>>().Save(app, new() { ListenPort = port });
        await listening.Task.WaitAsync(bound);
        return new HttpClient { BaseAddress = new($"http://127.0.0.1:{port}/"), Timeout = bound };
    }

    /// <summary>
    /// Deletes a test's home, again for a while if a handler that ran before the end still writes
    /// into it.
    /// </summary>
    public static void Delete(string dir)
    {
        for (var i = 0; ; i++)
        {
            try
            {
                Directory.Delete(dir, true);
                return;
            }
            catch (IOException) when (i < 50)
            {
                Thread.Sleep(20);
            }
        }
    }
}

/// <summary>
/// The parts of 015 Generic behind the licence: playlog, play statistics, health, watchdog. Home
/// points at a folder of their own through XDG_DATA_HOME, so they run alone.
/// </summary>
[CollectionDefinition(nameof(GenericTests), DisableParallelization = true)]
public class GenericCollection { }

[Collection(nameof(GenericTests))]
public class GenericTests : IDisposable
{
    readonly string? home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string temp = Directory.CreateTempSubdirectory("generic").FullName;
    readonly IExpress.App app;

    public GenericTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        app = Composition.App();
    }

    public void Dispose()
    {
        Composition.End(app);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Composition.Delete(temp);
    }

    static readonly TimeSpan Bound = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A media element of the schedule model with only the members the playlog reads.
    /// </summary>
    public class Fake : DispatchProxy
    {
        readonly Dictionary<string, object?> props = new();

        public static T Of<T>(params (string, object?)[] values)
        {
            var f = Create<T, Fake>();
            foreach (var (k, v) in values)
                ((Fake)(object)f!).props[k] = v;
            return f;
        }

        protected override object? Invoke(MethodInfo? m, object?[]? args)
        {
            if (m!.Name.StartsWith("set_"))
                return props[m.Name[4..]] = args![0];
            if (m.Name.StartsWith("get_") && props.TryGetValue(m.Name[4..], out var v))
                return v;
            return m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
        }
    }

    static Program.IElement Prog(ulong id) => Fake.Of<Program.IElement>(("Schema", new IProgram.Skd.Program { id = id, name = $"p{id}" }));

    static CloudEvent At<T>(T data, DateTimeOffset at) => new CloudEvent<T>(data) { Time = at };

    [Fact]
    public async Task PlayedProgram_IsRecordedAndCounted_AndADisabledPlaylogRecordsNothing()
    {
        var recorded = new TaskCompletionSource<Playlog.Record>();
        var counted = new TaskCompletionSource<Playlog.Count>();
        app.On<PlaylogRecorded>((_, e) => recorded.TrySetResult(e.Data.Record));
        app.On<PlaylogCounted>((_, e) => counted.TrySetResult(e.Data.Db));

        var prog = Prog(7);
        app.Emit(new ProgramPlayed(null!, prog, null));
        var rec = await recorded.Task.WaitAsync(Bound);
        Assert.Equal(Playlog.Reason.BySchedule, rec.start_reason.trigger_by);
        Assert.Equal(1ul, (await counted.Task.WaitAsync(Bound)).play_logs);

        app.Cfg<Playlog>().Save(app, new Playlog { Enabled = false });
        app.Emit(new ProgramPlayed(null!, Prog(8), null));
        var now = DateTimeOffset.Now;
        var rows = await app.Get<Playlog4.IControl>().Where(now.AddHours(-1), now.AddHours(1)).Record(app);
        Assert.Equal(7ul, Assert.Single(rows).prog_id);
    }

    [Fact]
    public async Task ProgramEnd_ClosesItsRecord_AndAtShutdownAsAForcedEnd()
    {
        var ended = new List<Playlog.Record>();
        var done = new SemaphoreSlim(0);
        app.On<PlaylogRecorded>((_, e) => { if (e.Data.Record.end_reason is not null) { lock (ended) ended.Add(e.Data.Record); done.Release(); } });
        var recorded = new TaskCompletionSource();
        app.On<PlaylogRecorded>((_, e) => recorded.TrySetResult());

        var (a, b) = (Prog(1), Prog(2));
        app.Emit(new ProgramPlayed(null!, a, null));
        await recorded.Task.WaitAsync(Bound);
        app.Emit(new ProgramPlayed(null!, b, null));
        app.Emit(new ProgramEnded(null!, a, null));
        Assert.True(await done.WaitAsync(Bound));
        app.Quit();
        app.Emit(new ProgramEnded(null!, b, null));
        Assert.True(await done.WaitAsync(Bound));

        Assert.Equal([Playlog.Reason.ByEnd, Playlog.Reason.ByForceEnd], ended.Select(r => r.end_reason!.trigger_by));
    }

    [Fact]
    public async Task Export_WritesYesterdaysPlaysClippedToTheDay_ThenWaitsForTheUploadTime()
    {
        var day = DateTimeOffset.Now.Date.AddDays(-1);
        app.Get<IConfig4<IBackend4.ApiV3EdgeDevAttribute>>().Save(app, new() { playstats_upload_time = "02:30:00" });
        var recorded = new SemaphoreSlim(0);
        app.On<PlaylogRecorded>((_, e) => recorded.Release());
        var prog = Prog(5);
        app.Emit(At(new ProgramPlayed(null!, prog, null), day.AddMinutes(-10)));
        Assert.True(await recorded.WaitAsync(Bound));
        app.Emit(At(new ProgramEnded(null!, prog, null), day.AddMinutes(20)));
        Assert.True(await recorded.WaitAsync(Bound));

        var exported = new TaskCompletionSource<PlaystatsExported>();
        var waiting = new TaskCompletionSource<PlaystatsWaiting>();
        app.On<PlaystatsExported>((_, e) => exported.TrySetResult(e.Data));
        app.On<PlaystatsWaiting>((_, e) => waiting.TrySetResult(e.Data));
        app.Emit(new ClientInitializing());

        var file = await exported.Task.WaitAsync(Bound);
        Assert.Equal(day, file.Day);
        var text = File.ReadAllText(file.File);
        Assert.Contains("\"prog_id\":5", text);
        Assert.Contains("\"duration\":1200", text);
        var wait = (await waiting.Task.WaitAsync(Bound)).Wait;
        var due = DateTimeOffset.Now.Date.AddDays(1).AddHours(2.5) - DateTimeOffset.Now;
        Assert.InRange(wait, due - TimeSpan.FromSeconds(30), due + TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task Health_IsReportedWhenTheClientStarts()
    {
        var got = new List<string>();
        var three = new TaskCompletionSource();
        app.On<HealthReported>((_, e) => { lock (got) { got.Add(e.Data.Value.ToString()!); if (got.Count == 3) three.TrySetResult(); } });
        app.Emit(new ClientInitializing());
        await three.Task.WaitAsync(Bound);
        // The log writes this text: it holds the sizes, not the collection's type name.
        Assert.Matches(@"""[\d.]+ [KMGTPE]?B""", Assert.Single(got, s => s.Contains("Top5/PrivateMemorySize")));
    }

    [Fact]
    public async Task SensorRoute_RefusesAMalformedBody_With400()
    {
        using var http = await Composition.Web(app, Bound);

        var res = await http.PostAsync(Sensor.UpdateSensors.Path, new StringContent("{oops"));

        Assert.Equal(System.Net.HttpStatusCode.BadRequest, res.StatusCode);
        Assert.Contains("malformed json body", await res.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Watchdog_IsCreatedWhenTheClientStarts_AndRemovedWhenDeactivated()
    {
        var desk = (Stubs.Desktop)app.Get<Device.IDesktop>();
        var on = new TaskCompletionSource<Watchdog4Activated>();
        var off = new TaskCompletionSource<Watchdog4Deactivated>();
        app.On<Watchdog4Activated>((_, e) => on.TrySetResult(e.Data));
        app.On<Watchdog4Deactivated>((_, e) => off.TrySetResult(e.Data));

        app.Emit(new ClientInitializing());
        Assert.Equal(nameof(IWatchdog4.Every1min), (await on.Task.WaitAsync(Bound)).Type);
        var task = File.ReadAllText(Path.Combine(app.Home(IExpress.CNF).FullName, "Watchdog.xml"));
        Assert.Contains("<Interval>PT1M</Interval>", task);
        Assert.Contains($"<Command>{Environment.ProcessPath}</Command>", task);

        await app.Get<Watchdog.IControl>().Deactive(app, "for ota");
        Assert.Equal("for ota", (await off.Task.WaitAsync(Bound)).Reason);
        var launched = desk.List().Select(a => a.With as string ?? "").Where(s => s.StartsWith("schtasks")).ToList();
        Assert.StartsWith(@"schtasks /Create /XML", launched[0]);
        Assert.StartsWith(@"schtasks /Delete /TN RallaVia\Watchdog /F", launched[1]);
    }
}
