using System.Security.Cryptography;
using RallaVia.Stubs;
using RallaVia.Stubs.Cms;

namespace RallaVia.Tests;

/// <summary>
/// The device against the CMS stand-in: lookup, registration, MQTT and the device commands. The
/// settings live under Home(CNF), which these tests point at a folder of their own through
/// XDG_DATA_HOME, so they run in the settings tests' collection, one at a time.
/// </summary>
[Collection("SettingsTests")]
public class BackendTests : IAsyncLifetime
{
    static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);
    readonly string? home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string temp = Directory.CreateTempSubdirectory("backend").FullName;
    readonly Cms cms = new();
    readonly Desktop desktop = new();
    readonly IExpress.App app = new(IExpress.Default);

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        // The protocol keys come from the app's variables; any key of the test's own will do.
        Environment.SetEnvironmentVariable("RALLAVIA_APIV3EDGEREG", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        Environment.SetEnvironmentVariable("RALLAVIA_LOOKUPWHERETOGO", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        // A refused registration is tried again within seconds, not a minute.
        Environment.SetEnvironmentVariable("RALLAVIA_HTTPRETRYDELAY", "0s");
        await cms.Start();
        // The CMS stand-in is the public lookup server too.
        Environment.SetEnvironmentVariable("RALLAVIA_LOOKUPURL", cms.Url.ToString());
        // As 007 App.cs composes it, with the stand-ins of DPAPI and the desktop.
        app.Use(new Foundation.Component());
        app.Service<IPassedKey<MQTTPASSWORD>>(new LocalMachine.Cipher<MQTTPASSWORD>(nameof(MQTTPASSWORD)));
        app.Service<Device.IDesktop>(desktop);
        app.Use(new Backend.Component());
        app.Use(new Generic.Component());
        app.Service<ILookup>(RallaVia.Lookup.Component.V4);
        app.Service(Repository.Component.V4);
    }

    public async Task DisposeAsync()
    {
        Composition.End(app);
        await cms.DisposeAsync();
        Environment.SetEnvironmentVariable("RALLAVIA_HTTPRETRYDELAY", null);
        Environment.SetEnvironmentVariable("RALLAVIA_LOOKUPURL", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try { Directory.Delete(temp, true); } catch (IOException) { } // the stores may still be writing
    }

    Task<T> Next<T>(Func<T, bool>? match = null)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        app.On<T>((_, e) => { if (match?.Invoke(e.Data) ?? true) done.TrySetResult(e.Data); });
        return done.Task.WaitAsync(Bound);
    }

    /// <summary>
    /// What the settings screen does in Private mode (007 App.cs model.Lookup); its page ends the
    /// lookup's context when it closes (model.LookupCancel).
    /// </summary>
    async Task Lookup(Uri? portal = null)
    {
        var ctx = app.Context();
        var lookup = ctx.Get<ILookup>();
        var site = portal ?? cms.Url;
        Assert.StartsWith(site.ToString(), await lookup.LookupCode(ctx, site));
        lookup.Set(ctx, site);
        await lookup.Lookup(ctx).WaitAsync(Bound);
        ctx.Cfg<DeviceSolution>().Save(ctx, new DeviceSolution(IExpress.Private) { PortalUrl = site });
        ctx.Cancel();
    }

    /// <summary>
    /// Looked up, registered, connected and online (the CMS answered 20 once, then 21).
    /// </summary>
    async Task Online()
    {
        var subscribed = Next<MQTTSubscribed>();
        var online = Next<DeviceOnlined>();
        await Lookup();
        await subscribed;
        await online;
    }

    Task Publish(string name) => cms.Publish(new { dev_command_list = new[] { new { name } } });

    [Fact]
    public async Task PrivateDevice_LooksUpRegistersAndConnects()
    {
        var connected = Next<MQTTConnected>();
        await Lookup();
        await connected;
        Assert.Equal(cms.Url, app.Cfg<DeviceConnection>().Find(app)!.RemoteUrl);
        var reg = app.Cfg<IBackend4.ApiV3EdgeRegistration>().Find(app)!;
        Assert.Equal((cms.DeviceId, cms.AccessCode, cms.MqttPassword), (reg.id, reg.access_code, reg.mqtt_password));
        Assert.Contains(cms.Received, r => r.Path == "/api/v3/edge/register");
    }

    [Fact]
    public async Task ReleaseAfterPrivate_LooksUpOnThePublicServer()
    {
        await using var portal = new Cms();
        await portal.Start();
        await Lookup(portal.Url);
        // What the settings screen does in Release mode (007 App.cs model.Lookup).
        var ctx = app.Context();
        var lookup = ctx.Get<ILookup>();
        lookup.Set(ctx, null);
        Assert.StartsWith(cms.Url.ToString(), await lookup.LookupCode(ctx));
        await lookup.Lookup(ctx).WaitAsync(Bound);
        Assert.Equal(cms.Url, app.Cfg<DeviceConnection>().Find(app)!.RemoteUrl);
    }

    [Fact]
    public async Task CloudAddressWithoutScheme_IsLookedUpOverHttps()
    {
        // As 007 App.cs model.Lookup reads the address typed on the lookup page.
        var site = Format.Url($"localhost:{cms.Url.Port}", Uri.UriSchemeHttps);
        Assert.StartsWith($"https://localhost:{cms.Url.Port}/?device_type=1", await app.Get<ILookup>().LookupCode(app, site));
    }

    [Fact]
    public async Task HeartbeatCommand_PatchesTheDeviceState()
    {
        await Online();
        var before = cms.Received.Count(r => r.Method == "PATCH");
        var done = Next<CommandExecuted>(c => c.Name == IBackend4.ApiV3MQTTDevCommand.SendHeartbeat);
        await Publish(IBackend4.ApiV3MQTTDevCommand.SendHeartbeat);
        await done;
        var patch = cms.Received.Where(r => r.Method == "PATCH").ToList();
        Assert.Equal(before + 1, patch.Count);
        Assert.Contains("\"status_id\":21", patch[^1].Body);
    }

    [Fact]
    public async Task RebootCommand_ReachesTheDevice_ButNotByBroadcast()
    {
        await Online();
        var forbidden = Next<CommandForbidden>();
        await cms.Publish($"{cms.TopicRoot}/dev", new { dev_command_list = new[] { new { name = IBackend4.ApiV3MQTTDevCommand.Reboot } } });
        Assert.Equal(IBackend4.ApiV3MQTTDevCommand.Reboot, (await forbidden).Name);
        Assert.DoesNotContain(desktop.List(), a => a.Name == nameof(Desktop.Reboot));
        var done = Next<CommandExecuted>();
        await Publish(IBackend4.ApiV3MQTTDevCommand.Reboot);
        await done;
        Assert.Contains(desktop.List(), a => a.Name == nameof(Desktop.Reboot));
    }

    [Fact]
    public async Task SmallScreenshotCommand_UploadsTheImage()
    {
        await Online();
        var upload = cms.Next(r => r.Method == "PUT" && r.Path == $"/api/v3/edge/dev/{cms.DeviceId}/upload");
        await Publish(IBackend4.ApiV3MQTTDevCommand.UploadSmallScreenshot);
        Assert.Contains("filename=small_screenshot.jpg", (await upload.WaitAsync(Bound)).Query);
    }

    [Fact]
    public async Task SmallScreenshot_RefusedByTheCms_IsReportedAsAFailure()
    {
        await Online();
        var errors = new List<Exception>();
        app.ErrorEmitted += (_, e) => { lock (errors) errors.Add(e); };
        // The CMS no longer knows the device's access code: it refuses the upload with 401.
        cms.AccessCode = "another-access-code";
        var done = Next<CommandExecuted>(c => c.Name == IBackend4.ApiV3MQTTDevCommand.UploadSmallScreenshot);
        await Publish(IBackend4.ApiV3MQTTDevCommand.UploadSmallScreenshot);
        await done;
        Assert.Contains(cms.Received, r => r.Method == "PUT" && r.Path == $"/api/v3/edge/dev/{cms.DeviceId}/upload");
        lock (errors)
            Assert.Contains(errors, e => e is OperationFailed { Status: 401 } f && f.Instance == $"/api/v3/edge/dev/{cms.DeviceId}/upload");
    }

    [Fact]
    public async Task UnknownCommand_IsReportedAndNotRun()
    {
        await Online();
        var patches = cms.Received.Count(r => r.Method == "PATCH");
        var done = Next<CommandExecuted>();
        await Publish("Unknown");
        Assert.Equal("Unknown", (await done).Name);
        Assert.DoesNotContain(desktop.List(), a => a.Name is nameof(Desktop.Reboot) or nameof(Desktop.Shutdown));
        Assert.Equal(patches, cms.Received.Count(r => r.Method == "PATCH"));
    }

    [Fact]
    public async Task OtaTask_ThatFails_IsReportedProcessingThenFailed()
    {
        await Online();
        var failed = cms.Next(r => r.Path == "/api/v3/edge/devtask/7" && r.Query.Contains("status_id=1001"));
        await cms.Publish(new { devtask = new { id = 7, task_type_id = 3, url = new Uri(cms.Url, "/no/patch").ToString() } });
        var report = await failed.WaitAsync(Bound);
        Assert.Contains("\"code\":404", Uri.UnescapeDataString(report.Query));
        var reports = cms.Received.Where(r => r.Path == "/api/v3/edge/devtask/7").Select(r => r.Query).ToList();
        Assert.Contains("status_id=1005", reports.First());
    }

    [Fact]
    public async Task NewTask_WhileTheCmsRefusesReports_ReportsTheRefusalOfBothTasks()
    {
        await Online();
        // No player in this composition takes program tasks, so task 7 stays unfinished.
        var processing = cms.Next(r => r.Path == "/api/v3/edge/devtask/7");
        await cms.Publish(new { devtask = new { id = 7, task_type_id = 1, url = new Uri(cms.Url, "/skd/7").ToString() } });
        await processing.WaitAsync(Bound);
        var paths = new HashSet<string>();
        var refused = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        app.ErrorEmitted += (_, e) =>
        {
            lock (paths)
                if (e is OperationFailed { Status: 401, Instance: { } path } && path.StartsWith("/api/v3/edge/devtask/") && paths.Add(path) && paths.Count == 2)
                    refused.TrySetResult();
        };
        // The CMS no longer knows the device's access code: it refuses the report that task 8 is
        // processing and the one that task 7 failed, superseded.
        cms.AccessCode = "another-access-code";
        await cms.Publish(new { devtask = new { id = 8, task_type_id = 1, url = new Uri(cms.Url, "/skd/8").ToString() } });
        await refused.Task.WaitAsync(Bound);
        Assert.Contains(cms.Received, r => r.Path == "/api/v3/edge/devtask/7" && r.Query.Contains("status_id=1001") && r.Query.Contains("superseded"));
        lock (paths)
            Assert.Equal(["/api/v3/edge/devtask/7", "/api/v3/edge/devtask/8"], paths.Order());
    }

    [Fact]
    public async Task Registration_AnsweredConflict_RaisesOccupied_AndRetriesAfterTheLookupEnds()
    {
        cms.Occupied = true;
        var occupied = Next<RegistrationOccupied>();
        var retrying = Next<RegistrationRetrying>();
        await Lookup();
        await occupied;
        await retrying;
        Assert.Null(app.Cfg<IBackend4.ApiV3EdgeRegistration>().Find(app));
        var connected = Next<MQTTConnected>();
        cms.Occupied = false;
        await connected;
        Assert.Equal(cms.DeviceId, app.Cfg<IBackend4.ApiV3EdgeRegistration>().Find(app)!.id);
    }

    [Fact]
    public async Task BrokerChange_MovesTheOneSession_WhichReconnectsAfterACut()
    {
        await Online();
        await using var other = new Cms();
        await other.Start();
        var left = cms.Next(r => r.Method == "MQTT" && r.Path == $"{cms.TopicRoot}/dev/offline");
        var moved = Next<MQTTSubscribed>();
        // The CMS moves the device to another broker in its heartbeat reply.
        cms.Device["mqtt_conf"] = new System.Text.Json.Nodes.JsonObject { ["host"] = "127.0.0.1", ["port"] = other.MqttPort, ["username"] = other.MqttUsername, ["password"] = other.MqttPassword };
        await Publish(IBackend4.ApiV3MQTTDevCommand.SendHeartbeat);
        await left.WaitAsync(Bound);
        await moved;

        // Another client with the device's id takes its place on the broker: the link is cut.
        var back = Next<MQTTSubscribed>();
        using var cut = new MQTTnet.MqttClientFactory().CreateMqttClient();
        await cut.ConnectAsync(new MQTTnet.MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", other.MqttPort)
            .WithClientId($"{other.DeviceId}").WithCredentials(other.MqttUsername, other.MqttPassword).Build());
        await back;
        Assert.Equal(other.MqttPort, app.Cfg<IBackend4.ApiV3EdgeRegistration>().Find(app)!.mqtt_port);
    }

    [Fact]
    public async Task RefusedBrokerConnection_IsRetried()
    {
        cms.Refuse = true;
        var reconnecting = Next<MQTTReconnecting>();
        await Lookup();
        await reconnecting;
        Assert.DoesNotContain(cms.Received, r => r.Method == "PATCH");
    }
}
