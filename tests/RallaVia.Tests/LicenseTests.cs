using RallaVia;
using RallaVia.Stubs;

namespace RallaVia.Tests;

/// <summary>
/// 015 LicenseV3 as Generic.Component registers it, with the licence-server stand-in (which
/// refuses) at RALLAVIA_LICSRVURL. No licence key is in the tree, so nothing here can activate.
/// </summary>
[Collection(nameof(GenericTests))]
public class LicenseTests : IDisposable
{
    /// <summary>
    /// Restored in Dispose, where the two licence variables are also cleared.
    /// </summary>
    readonly string? home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string temp = Directory.CreateTempSubdirectory("licence").FullName;
    readonly Licence server = new();
    readonly List<IExpress.App> apps = new();

    public LicenseTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        Environment.SetEnvironmentVariable(Variable.RALLAVIA_LICSRVURL.Name, server.Url.ToString());
    }

    public void Dispose()
    {
        // Apps end before the variables and the folder go, so no store still writes into the
        // folder being deleted.
        apps.ForEach(Composition.End);
        Environment.SetEnvironmentVariable(Variable.RALLAVIA_LICSRVURL.Name, null);
        Environment.SetEnvironmentVariable(Variable.RALLAVIA_OFFLINEGRACEPERIOD.Name, null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        server.Dispose();
        Composition.Delete(temp);
    }

    /// <summary>
    /// The upper bound on each wait, so a missing event fails the test instead of hanging it.
    /// </summary>
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The composition, ended with the test.
    /// </summary>
    IExpress.App App()
    {
        var app = Composition.App();
        apps.Add(app);
        return app;
    }

    IExpress.App Release()
    {
        var app = App();
        // Release mode. Premise would keep the MQTT link waiting for a licence, as the Premise
        // test shows.
        app.Cfg<DeviceSolution>().Save(app, new DeviceSolution(IExpress.Release));
        // Drops any stored offline countdown, so the grace period runs from this test's own
        // disconnect.
        app.Get<Config5.IControl>().US4D<object>("OfflineCountdown").Drop(app);
        return app;
    }

    [Fact]
    public async Task KeyInTheWrongForm_Fails400_AndSendsNothing()
    {
        var app = App();
        var lic = app.Get<License.IControl>();
        // A key with only two groups is refused as malformed, with status 400, before any request
        // is made.
        var e = await Assert.ThrowsAsync<InvalidFormat>(() => lic.Activate(app, "ABCD-EFGH"));
        Assert.Equal(400, e.Status);
        Assert.Equal(0, server.Requests);
        Assert.False(lic.Activated);
    }

    [Fact]
    public async Task WellFormedKey_TrialAndFile_AllFail_AndNothingIsActivated()
    {
        var app = App();
        var lic = app.Get<License.IControl>();
        var activated = 0;
        app.On<LicenseActivated>((_, _) => activated++);
        var file = Path.Combine(temp, "x.lic");
        // A licence file. Opening it needs the LICENSEFILE key, which is missing, as the Detail
        // below shows.
        File.WriteAllText(file, "AAAA");

        await Assert.ThrowsAnyAsync<Exception>(() => lic.Activate(app, "ABCD-EFGH-IJKL-MNOP"));
        await Assert.ThrowsAnyAsync<Exception>(() => lic.Activate(app, License.Kind.Trial));
        var nokey = await Assert.ThrowsAsync<NotAvailable>(() => lic.Activate(app, new Uri(file)));
        Assert.Contains(nameof(Crypto.LICENSEFILE), nokey.Detail);
        // Neither the key nor the trial reached the licence server.
        Assert.Equal(0, server.Requests);
        // The licence server, asked for a licence, refuses.
        var refused = await Assert.ThrowsAnyAsync<OperationFailed>(() => app.Get<IBackend4>().Fetch(app, new IBackend4.ApiLicenseGeneratorQuery { serialnumber = "ABCD-EFGH-IJKL-MNOP", credential = "AAAA", name = "ProductID.txt" }));
        Assert.Equal("licence refused", refused.Detail);
        Assert.False(lic.Activated);
        Assert.Equal(0, activated);
    }

    [Fact]
    public async Task Premise_KeepsTheMQTTLinkAndPlaybackWaitingForALicence_ReleaseGoesOn()
    {
        await using var cms = new Stubs.Cms.Cms();
        await cms.Start();
        var reg = new IBackend4.ApiV3EdgeRegistration { id = cms.DeviceId, mqtt_host = "127.0.0.1", mqtt_port = (ushort)cms.MqttPort, mqtt_username = cms.MqttUsername, mqtt_password = cms.MqttPassword, mqtt_topic_root = cms.TopicRoot };
        // An everyday slot from yesterday, running 00:00:00 to 23:59:59, so program 1 is due
        // whenever the test runs.
        var skd = new IProgram.Skd
        {
            prog_list = [new() { id = 1, name = "P1", prog_type_id = (int)Program.Type.Content }],
            skditem_list = [new() { prog_id = 1, skditem_type_id = (int)Program.SkdItem.Everyday, start_date = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), start_time = "00:00:00", end_time = "23:59:59" }],
        };
        async Task<(bool, bool)> Runs(IExpress.Mode mode, TimeSpan within)
        {
            // This app is ended inside Runs, so it is not kept in apps.
            var app = Composition.App();
            app.Use(new Media.Component());
            app.Use<Render.IControl>(new Renderer());
            app.Cfg<DeviceSolution>().Save(app, new DeviceSolution(mode));
            var connected = new TaskCompletionSource();
            var playing = new TaskCompletionSource();
            app.On<MQTTConnected>((_, _) => connected.TrySetResult());
            app.On<ProgramBeginning>((_, _) => playing.TrySetResult());
            // Not awaited: in Premise mode the link waits for a licence that never comes.
            _ = app.Get<MQTT.IClient>().Connect(app.Context(), reg);
            var player = app.Get<Player.IControl>();
            player.Schedule(app, player.Build(app, skd)!);
            // Goes on after both events or after within, whichever comes first.
            await Task.WhenAny(Task.WhenAll(connected.Task, playing.Task), Task.Delay(within));
            // Premise again before the link closes, so that closing it starts no offline countdown.
            app.Cfg<DeviceSolution>().Save(app, new DeviceSolution(IExpress.Premise));
            Composition.End(app);
            return (connected.Task.IsCompleted, playing.Task.IsCompleted);
        }

        // Premise gets only half a second, since neither event is expected. Release has the full
        // bound to reach both.
        Assert.Equal((false, false), await Runs(IExpress.Premise, TimeSpan.FromMilliseconds(500)));
        Assert.Equal((true, true), await Runs(IExpress.Release, Bound));
    }

    [Fact]
    public async Task OfflineGrace_FromTheSetting_EndsInLicenceRequired()
    {
        // A 300 ms grace period, set before the app reads it.
        Environment.SetEnvironmentVariable(Variable.RALLAVIA_OFFLINEGRACEPERIOD.Name, "00:00:00.300");
        var app = Release();
        var postponed = new TaskCompletionSource<LicensePostponed>();
        var required = new TaskCompletionSource();
        app.On<LicensePostponed>((_, e) => postponed.TrySetResult(e.Data));
        app.On<LicenseRequired>((_, _) => required.TrySetResult());

        var at = DateTimeOffset.Now;
        app.Emit(new MQTTDisconnected());
        var deadline = (await postponed.Task.WaitAsync(Bound)).Deadline;
        // 300 ms is expected, with room on either side for a slow machine.
        Assert.InRange(deadline - at, TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(2));
        await required.Task.WaitAsync(Bound);
        app.Emit(new MQTTConnected());
    }

    [Fact]
    public async Task OfflineGrace_FromTheServer_RunsOnce_AndAReconnectCancelsIt()
    {
        var app = Release();
        // A grace period of 5, which the range below reads as minutes.
        app.Cfg<IBackend4.ApiV3EdgeDevProperty>().Save(app, new() { offline_grace_period = 5 });
        var postponed = new List<LicensePostponed>();
        var required = 0;
        app.On<LicensePostponed>((_, e) => postponed.Add(e.Data));
        app.On<LicenseRequired>((_, _) => required++);

        var at = DateTimeOffset.Now;
        app.Emit(new MQTTDisconnected());
        // A second disconnect during the countdown starts no second one. postponed is read
        // straight after Emit.
        app.Emit(new MQTTDisconnected());
        Assert.InRange(Assert.Single(postponed).Deadline - at, TimeSpan.FromMinutes(4.9), TimeSpan.FromMinutes(5.1));

        app.Emit(new MQTTConnected());
        app.Emit(new MQTTDisconnected());
        // After a reconnect, a new disconnect starts a new countdown.
        Assert.Equal(2, postponed.Count);
        app.Emit(new MQTTConnected());
        // A short pause for any late event. With a five-minute grace period, no LicenseRequired
        // should come.
        await Task.Delay(100);
        Assert.Equal(0, required);
    }
}
