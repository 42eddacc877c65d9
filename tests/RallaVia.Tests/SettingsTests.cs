using Google.Protobuf.WellKnownTypes;
using RallaVia;

namespace RallaVia.Tests;

/// <summary>
/// The settings stores live under Home(CNF), which these tests point at a folder of their own
/// through XDG_DATA_HOME, so they run alone.
/// </summary>
[CollectionDefinition(nameof(SettingsTests), DisableParallelization = true)]
public class SettingsCollection { }

[Collection(nameof(SettingsTests))]
public class SettingsTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can put the variable back, including null when it was unset.
    /// </summary>
    readonly string? home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a folder of its own.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("settings").FullName;

    public SettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try { Directory.Delete(temp, true); } catch (IOException) { } // the stores may still be writing
    }

    static IExpress.App App()
    {
        var app = new IExpress.App(IExpress.Default);
        app.Use(Config.Component.V4);
        return app;
    }

    static async Task Until(Func<bool> ok)
    {
        // Polls for up to 500 × 10 ms, about five seconds. The final check turns a timeout into a
        // failed assertion instead of a silent return.
        for (var i = 0; i < 500 && !ok(); i++)
            await Task.Delay(10);
        Assert.True(ok());
    }

    [Fact]
    public void SavedValue_IsFoundByANewApp_OnTheSameFolder()
    {
        var url = new Uri("http://127.0.0.1:8080/");
        var first = App();
        first.Get<IConfig4>().JSON<DeviceConnection>("DeviceConnection").Save(first, new DeviceConnection(url));
        first.Get<Config5.IControl>().GRPC<StringValue>("PatchScript").Save(first, new StringValue { Value = "patch" });
        first.Get<IConfig4>().US4D<int>("SettingsTests").Save(first, 3);

        var next = App();
        // The store is reached through Config5.IControl but names the same file, so a value saved
        // through IConfig4 is read back here.
        next.Use(next.Get<Config5.IControl>().JSON<DeviceConnection>("DeviceConnection"));
        Assert.Equal(url, next.Cfg<DeviceConnection>().Find(next)?.RemoteUrl);
        Assert.Equal("patch", next.Get<Config5.IControl>().GRPC<StringValue>("PatchScript").Find(next)?.Value);
        // Drop hands back the stored 3 while it removes it.
        Assert.Equal(3, next.Get<Config5.IControl>().US4D<int>("SettingsTests").Drop(next));
    }

    [Fact]
    public async Task Save_ReturnsThePrevious_AndRaisesBothEventsOnce_NotForAnEqualValue()
    {
        var app = App();
        var updated = new List<(string?, string?)>();
        var updated4 = new List<(string?, string?)>();
        app.On<ConfigUpdated<DeviceInformation>>((_, e) => { lock (updated) updated.Add((e.Data.Prev?.ClientName, e.Data.Next?.ClientName)); });
        app.On<Config4Updated<DeviceInformation>>((_, e) => { lock (updated4) updated4.Add((e.Data.Prev?.ClientName, e.Data.Next?.ClientName)); });
        var store = app.Get<IConfig4>().JSON<DeviceInformation>("DeviceInformation");

        var a = new DeviceInformation { ClientName = "a" };
        Assert.Null(store.Save(app, a));
        // Saving an equal copy returns null instead of the stored value and raises no event.
        Assert.Null(store.Save(app, new DeviceInformation(a)));
        Assert.Equal(a, store.Save(app, new DeviceInformation { ClientName = "b" }));

        // Events arrive on other threads, hence the locks. Four is the expected total: two per
        // event type.
        await Until(() => { lock (updated) lock (updated4) return updated.Count + updated4.Count >= 4; });
        // The extra wait gives a stray third event, such as one for the equal value, time to show
        // up before the exact lists are compared.
        await Task.Delay(100);
        // Sorted because delivery order is not fixed. The tuple with null sorts first.
        Assert.Equal([(null, "a"), ("a", "b")], updated.Order());
        Assert.Equal([(null, "a"), ("a", "b")], updated4.Order());
    }

    [Fact]
    public async Task Drop_RemovesTheFile_EvenWhenNothingWasLoaded()
    {
        var url = new Uri("http://127.0.0.1:8080/");
        var first = App();
        first.Get<IConfig4>().JSON<DeviceConnection>("DeviceConnection").Save(first, new DeviceConnection(url));

        var next = App();
        // Asynchronous continuations keep the awaiting test from resuming inside the event
        // handler.
        var dropped = new TaskCompletionSource<ConfigUpdated<DeviceConnection>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the drop, whose Next is null, completes the task.
        next.On<ConfigUpdated<DeviceConnection>>((_, e) => { if (e.Data.Next is null) dropped.TrySetResult(e.Data); });
        // Nothing was loaded by next, yet Drop still reads the file to return the old value.
        Assert.Equal(url, next.Get<IConfig4>().JSON<DeviceConnection>("DeviceConnection").Drop(next)?.RemoteUrl);
        Assert.False(File.Exists(Path.Combine(next.Home(IExpress.CNF).FullName, "DeviceConnection")));
        Assert.Equal(url, (await dropped.Task.WaitAsync(TimeSpan.FromSeconds(5))).Prev?.RemoteUrl);
        var last = App();
        Assert.Null(last.Get<IConfig4>().JSON<DeviceConnection>("DeviceConnection").Find(last));
    }

    [Fact]
    public void Save_OverACorruptFile_WritesTheNewValue()
    {
        var url = new Uri("http://127.0.0.1:8080/");
        var app = App();
        var cnf = app.Home(IExpress.CNF).FullName;
        File.WriteAllText(Path.Combine(cnf, "DeviceConnection"), "{\"RemoteUrl\": \"http:");
        File.WriteAllBytes(Path.Combine(cnf, "PatchScript"), [0x12, 0xff]);

        // The unreadable previous contents count as no previous value.
        Assert.Null(app.Get<IConfig4>().JSON<DeviceConnection>("DeviceConnection").Save(app, new DeviceConnection(url)));
        Assert.Null(app.Get<Config5.IControl>().GRPC<StringValue>("PatchScript").Save(app, new StringValue { Value = "patch" }));

        var next = App();
        Assert.Equal(url, next.Get<IConfig4>().JSON<DeviceConnection>("DeviceConnection").Find(next)?.RemoteUrl);
        Assert.Equal("patch", next.Get<Config5.IControl>().GRPC<StringValue>("PatchScript").Find(next)?.Value);
    }

    [Fact]
    public void ClientSettingMigration_RunsOnlyWhenNoFileExists_AndGivesPremiseOnlyFromPrivate()
    {
        var url = new Uri("http://127.0.0.1:8080/");
        IExpress.App Start(int type)
        {
            var app = new IExpress.App(IExpress.Default);
            File.WriteAllText(Path.Combine(app.Home(IExpress.CNF).FullName, "ClientSetting"), $$"""{"SolutionType":{{type}},"ServerHTTP":"{{url}}"}""");
            app.Use(new Foundation.Component());
            app.Use(new Backend.Component());
            return app;
        }

        var app = Start(1);
        Assert.Equal(IExpress.Premise.Type, app.Cfg<DeviceSolution>().Find(app)?.Type);
        Assert.Equal(url, app.Cfg<DeviceConnection>().Find(app)?.RemoteUrl);
        // DeviceSolution already exists from the first start, so the migration is skipped and the
        // type stays Premise.
        app = Start(2);
        Assert.Equal(IExpress.Premise.Type, app.Cfg<DeviceSolution>().Find(app)?.Type);
        // Without this file the migration runs again, now with type 2.
        File.Delete(Path.Combine(app.Home(IExpress.CNF).FullName, "DeviceSolution"));
        app = Start(2);
        Assert.Equal(IExpress.Release.Type, app.Cfg<DeviceSolution>().Find(app)?.Type);
    }

    [Fact]
    public async Task PremiseDevice_HasAnEmptyLookupCode_WhereNoLookupServerIsKnown()
    {
        // What 007 App.cs asks on every start, before it shows the stored solution.
        var app = Composition.App();
        app.Service<ILookup>(Lookup.Component.V4);
        app.Cfg<DeviceSolution>().Save(app, new DeviceSolution(IExpress.Premise));
        Assert.Equal(string.Empty, await app.Get<ILookup>().LookupCode(app));
        Composition.End(app);
    }

    [Fact]
    public void Variable_SetInTheEnvironment_IsWhatGetReturns_AndWhatStartSettles()
    {
        var version = Environment.GetEnvironmentVariable("RALLAVIA_VERSION");
        Environment.SetEnvironmentVariable("RALLAVIA_VERSION", "9.8.7");
        try
        {
            var app = new IExpress.App(IExpress.Default);
            app.Use(Express.Component.V1);
            var settled = new Dictionary<string, object?>();
            app.On<ClientSettled>((_, e) => settled[e.Data.Key] = e.Data.Value);
            // The handler is registered first so the settled values are caught. A repeated key
            // keeps its last value.
            app.Emit(new ClientInitializing());

            Assert.Equal("9.8.7", app.Get(Variable.RALLAVIA_VERSION));
            Assert.Equal("9.8.7", app.Get<Variable.ICache>().Get(IExpress.RALLAVIA_VERSION));
            Assert.Equal("9.8.7", settled["VER"]);
            Assert.Equal(Environment.ProcessId, settled["PID"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RALLAVIA_VERSION", version);
        }
    }
}
