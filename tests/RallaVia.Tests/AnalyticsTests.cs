using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using RallaVia.Stubs.Cms;
using RallaVia.Stubs;
using RallaVia.Stubs.Analytics;

namespace RallaVia.Tests;

/// <summary>
/// The video-analytics links, composed as 007 App.cs does, against the analytics stand-in. Their
/// settings live under Home(CNF), which these tests point at a folder of their own.
/// </summary>
[CollectionDefinition(nameof(AnalyticsTests), DisableParallelization = true)]
public class AnalyticsCollection { }

/// <summary>
/// XDG_DATA_HOME is process-wide, so this collection never runs in parallel with others and
/// restores the variable in Dispose.
/// </summary>
[Collection(nameof(AnalyticsTests))]
public class AnalyticsTests : IDisposable
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Saved so that Dispose can restore it.
    /// </summary>
    readonly string? home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string temp = Directory.CreateTempSubdirectory("analytics").FullName;
    readonly Server srv = new();
    readonly IExpress.App app = new(IExpress.Default);
    readonly List<Exception> errors = new();

    public AnalyticsTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        app.ErrorEmitted += (_, e) => { lock (errors) errors.Add(e); };
        app.Use(Config.Component.V4);
        app.Use(new Foundation.Component());
        app.Service<Crypto.ISymmetric>(new LocalMachine(app));
        app.Service<IPassedKey<MQTTPASSWORD>>(new LocalMachine.Cipher<MQTTPASSWORD>(nameof(MQTTPASSWORD)));
        app.Use(new Backend.Component());
        app.Use(new Generic.Component());
        app.Use(new Support.Component());
        app.Service<IFacematch>(Facematch.Component.V4);
        app.Service<IObjectVA>(ObjectVA.Component.V4);
        app.Service<IPeopleCount>(PeopleCount.Component.V1);
    }

    public void Dispose()
    {
        // The app ends before the server stops and before its settings folder is deleted.
        Composition.End(app);
        srv.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Composition.Delete(temp);
    }

    Task<T> Next<T>(Func<T, bool>? ok = null)
    {
        // Continuations run asynchronously, so awaiting test code does not run inside the app's
        // event handler.
        var got = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler stays subscribed, and TrySetResult keeps only the first match. Call Next
        // before the action that raises the event, or the event may be missed.
        app.On<T>((_, e) => { if (ok?.Invoke(e.Data) != false) got.TrySetResult(e.Data); });
        // Fails with a TimeoutException after 10 seconds.
        return got.Task.WaitAsync(Wait);
    }

    static async Task Until(Func<bool> ok)
    {
        // Polls every 20 ms for up to about 10 seconds, then asserts once more.
        for (var i = 0; i < 500 && !ok(); i++)
            await Task.Delay(20);
        Assert.True(ok());
    }

    void Heartbeat(IBackend4.ApiV3EdgeDevSrpConf srps) => app.Emit(new HeartbeatReceived(new IBackend4.ApiV3EdgeDevReply { srps = srps }));

    /// <summary>
    /// The constraint also admits the ObjectVA attribute, since that type derives from the
    /// Facematch one.
    /// </summary>
    T Attribute<T>(int port) where T : IBackend4.ApiV3EdgeDevAttributeFacematch, new() =>
        new() { host = "127.0.0.1", port = (ushort)port, username = srv.Username, password = srv.Password };

    /// <summary>
    /// A CMS stand-in that the backend reports the SRP states to.
    /// </summary>
    async Task<Cms> Backend()
    {
        var cms = new Cms();
        await cms.Start();
        // Premise: MQTT waits for an activated licence, so the registration opens no broker link
        // (whose failure would leave an offline countdown in the process-wide isolated storage).
        app.Cfg<DeviceSolution>().Save(app, new DeviceSolution(IExpress.Premise));
        app.Cfg<DeviceConnection>().Save(app, new DeviceConnection(cms.Url));
        app.Cfg<IBackend4.ApiV3EdgeRegistration>().Save(app, new() { id = cms.DeviceId, access_code = cms.AccessCode });
        return cms;
    }

    static async Task<JsonNode> Srp(Cms cms, string name, Func<JsonNode, bool> ok) =>
        JsonNode.Parse((await cms.Next(r => r.Path.EndsWith("/srp/" + name) && ok(JsonNode.Parse(r.Body)!)).WaitAsync(Wait)).Body)!;

    /// <summary>
    /// Compares text, so the number 7 matches a stored value of any type that prints as 7.
    /// </summary>
    bool Sensed(string sensor, string output, object value) =>
        app.Get<Sensor.ICache>().Get().Any(v => v.Sensor == sensor && v.Output == output && v.Data?.ToString() == value.ToString());

    [Fact]
    public async Task Facematch_ConnectsByHeartbeat_AndARecognitionBecomesASensorValue()
    {
        var connecting = Next<FacematchConnecting>();
        var replied = Next<FacematchReplied>();
        var recognized = Next<FacematchRecognized>();
        Heartbeat(new() { facematch = Attribute<IBackend4.ApiV3EdgeDevAttributeFacematch>(srv.Port) });

        Assert.Equal(srv.Port, (await connecting).Uri.Port);
        await srv.Opened(Wait);
        // The reply frame comes before the recognition frame.
        await srv.Send("""{"statusCode":200,"message":"ok"}""");
        Assert.Equal(200, (await replied).Reply.statusCode);

        await srv.Send("""{"mergeStatus":"MergeStarted","isMatch":true,"personId":"p1","ext":{"gender":"female"}}""");
        Assert.Equal("p1", (await recognized).Person.personId);
        await Until(() => Sensed(IFacematch.SensorType, IFacematch.PersonID, "p1") && Sensed(IFacematch.SensorType, IFacematch.Gender, "female"));
    }

    [Fact]
    public async Task Facematch_HeartbeatWithoutTheService_ClosesTheLink()
    {
        Heartbeat(new() { facematch = Attribute<IBackend4.ApiV3EdgeDevAttributeFacematch>(srv.Port) });
        await srv.Opened(Wait);

        // A heartbeat without facematch settings must close the open websocket.
        Heartbeat(new());
        await Until(() => !srv.Sockets.Any());
    }

    [Fact]
    public async Task ObjectVA_DetectionFrames_BecomeObjectVADetected_WithTheirLabels()
    {
        var detected = new List<string[]>();
        app.On<ObjectVADetected>((_, e) => { lock (detected) detected.Add(e.Data.List.Select(x => x.label ?? "").ToArray()); });
        Heartbeat(new() { objectva = Attribute<IBackend4.ApiV3EdgeDevAttributeObjectVA>(srv.Port) });
        await srv.Opened(Wait);

        // An inference without objects is no detection; a camera snapshot counts tags with traffic.
        await srv.Send("""{"inference":{}}""");
        await srv.Send("""[{"sourceId":"1","tags":[{"name":"car","count":{"traffic":2}},{"name":"dog","count":{"traffic":0}}]}]""");
        await srv.Send("""{"inference":{"objects":[{"label":"person","sourceId":"1"},{"label":"bag","sourceId":"2"}]}}""");

        // The empty inference gives no detection, which leaves two frames.
        await Until(() => { lock (detected) return detected.Count == 2; });
        Assert.Equal(["car"], detected[0]);
        Assert.Equal(["person", "bag"], detected[1]);
        lock (errors) Assert.DoesNotContain(errors, e => e is NullReferenceException or ArgumentNullException);
        await Until(() => app.Get<Sensor.ICache>().Get().Any(v => v.Sensor == "ObjectVA" && v.Data is IEnumerable<string?> l && l.SequenceEqual(["person", "bag"])));
    }

    [Fact]
    public async Task PeopleCount_CountsBecomeSensorValues_AndARepeatIsThrottled()
    {
        var counted = new List<(string, uint)>();
        app.On<PeopleCountCounted>((_, e) => { lock (counted) counted.Add((e.Data.Area, e.Data.Count)); });
        var throttled = Next<PeopleCountThrottled>();
        Heartbeat(new() { peoplecount = new() { host = "127.0.0.1", port = (ushort)srv.Port, username = srv.Username, password = srv.Password } });
        await srv.Opened(Wait);

        // Two areas with the same count: both are counted, and PeopleCountThrottled must be raised
        // too.
        await srv.Send("""[{"areas":[{"name":"door","count":{"traffic":7}},{"name":"gate","count":{"traffic":7}}]}]""");

        await throttled;
        await Until(() => { lock (counted) return counted.Count == 2; });
        Assert.Equal([("door", 7u), ("gate", 7u)], counted);
        await Until(() => Sensed(IPeopleCount.Sensor.TypeName, IPeopleCount.Sensor.Traffic.Output, 7));
    }

    [Fact]
    public async Task PeopleCount_UnreachableHost_RaisesUnreachable_AndRetries()
    {
        // Takes a free port and stops listening on it, so connecting there fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        await using var cms = await Backend();
        var unreachable = Next<PeopleCountUnreachable>();
        var retrying = Next<PeopleCountRetrying>();
        Heartbeat(new() { peoplecount = new() { host = "127.0.0.1", port = (ushort)closed } });

        await unreachable;
        // Must be at least WS.Client's 60-second retry delay.
        Assert.True((await retrying).Wait >= TimeSpan.FromSeconds(60));
        // The failure is reported to the CMS as the peoplecount SRP state.
        await Srp(cms, "peoplecount", x => (int?)x["status_id"] == IBackend4.ApiV3EdgeDevSrpState.Failed);
    }

    [Fact]
    public async Task PeopleVision_EntryGroupsOfItsArea_AreSummedIntoSensorValues()
    {
        var found = Next<PeopleVisionFound>();
        var counted = Next<PeopleVisionCounted>();
        Heartbeat(new() { peoplecapacity = new() { host = "127.0.0.1", port = (ushort)srv.Port, username = srv.Username, password = srv.Password, area_group_id = "G" } });

        // The Name and Version from /server/info, joined by a space.
        Assert.Equal("Analytics 1.0", (await found).Version);
        await srv.Opened(Wait);
        var at = Assert.Single(srv.Sockets);
        Assert.Equal("/report/entry-group", at.AbsolutePath);
        Assert.Contains("areaGroupId=G", at.Query);

        // Only group G is summed: in is 2 + 3 = 5 and out is 1 + 0 = 1. Group H is ignored.
        await srv.Send("""[{"areaGroupId":"G","in":2,"out":1},{"areaGroupId":"G","in":3},{"areaGroupId":"H","in":50}]""");
        var sum = (await counted).With;
        Assert.Equal((5, 1), (sum.In, sum.Out));
        await Until(() => Sensed(nameof(PeopleVision), "In", 5));
    }

    [Fact]
    public async Task DetectSRPs_ReportsTheCamerasOfEachServiceNamed_AndAFailedLogin()
    {
        await using var cms = await Backend();
        srv.Cameras.Add(("c1", "lobby", ["door"]));
        // Only reports that carry a detection status are awaited.
        static bool Detection(JsonNode x) => x["detection_status_id"] is not null;
        var facematch = Srp(cms, IBackend4.ApiV3EdgeDevSrpName.Facematch, Detection);
        var peoplecount = Srp(cms, IBackend4.ApiV3EdgeDevSrpName.PeopleCount, Detection);
        var objectva = Srp(cms, IBackend4.ApiV3EdgeDevSrpName.ObjectVA, Detection);

        // The object VA login uses a wrong password, so its detection must fail with the server's
        // 401.
        app.Emit(new CommandReceived(new IBackend4.ApiV3MQTTDevCommand
        {
            name = IBackend4.ApiV3MQTTDevCommand.DetectSRPs,
            detect_srps = new()
            {
                facematch = Attribute<IBackend4.ApiV3EdgeDevAttributeFacematch>(srv.Port),
                peoplecount = new() { host = "127.0.0.1", port = (ushort)srv.Port, username = srv.Username, password = srv.Password },
                objectva = Attribute<IBackend4.ApiV3EdgeDevAttributeObjectVA>(srv.Port) with { password = "wrong" }
            }
        }));

        var fm = await facematch;
        Assert.Equal(IBackend4.ApiV3EdgeDevSrpState.DetectionSuccessful, (int?)fm["detection_status_id"]);
        Assert.Equal("lobby", (string?)fm["channels"]![0]!["name"]);
        Assert.Equal("door", (string?)(await peoplecount)["channels"]![0]!["areas"]![0]!["name"]);
        var va = await objectva;
        Assert.Equal(IBackend4.ApiV3EdgeDevSrpState.DetectionFailed, (int?)va["detection_status_id"]);
        Assert.Contains("401", (string?)va["detection_note"]);
    }
}
