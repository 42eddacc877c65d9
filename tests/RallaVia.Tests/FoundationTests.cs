using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

namespace RallaVia.Tests;

/// <summary>
/// Web.Component.V4 and Config.Component.V4 are single instances shared by every app of the
/// process, and the settings live under Home(CNF), which these tests point at a folder of their
/// own through XDG_DATA_HOME: so they run alone.
/// </summary>
[CollectionDefinition(nameof(FoundationTests), DisableParallelization = true)]
public class FoundationCollection { }

[Collection(nameof(FoundationTests))]
public class FoundationTests : IDisposable
{
    /// <summary>
    /// The value from before the tests, null when unset. Dispose puts it back, and setting null
    /// removes the variable again.
    /// </summary>
    readonly string? home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets an empty data folder of its
    /// own.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("foundation").FullName;

    /// <summary>
    /// This is set before any app is built, so the settings each test saves land in its own folder.
    /// </summary>
    public FoundationTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);

    public void Dispose()
    {
        // The variable is restored before the folder is deleted, so nothing afterwards points at a
        // deleted path.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Directory.Delete(temp, true);
    }

    static ushort FreePort() => (ushort)Stubs.Loopback.FreePort();

    static IExpress.App Start()
    {
        var app = new IExpress.App(IExpress.Default);
        app.Use(new Foundation.Component());
        return app;
    }

    /// <summary>
    /// A loopback server of the test's own: answers each request through reply.
    /// </summary>
    static HttpListener Serve(ushort port, Func<HttpListenerContext, Task> reply)
    {
        var l = new HttpListener();
        l.Prefixes.Add($"http://127.0.0.1:{port}/");
        l.Start();
        // The accept loop runs in the background. Once Stop is called, GetContextAsync throws, and
        // that ends the loop along with the listener.
        _ = Task.Run(async () =>
        {
            while (l.IsListening)
            {
                var ctx = await l.GetContextAsync();
                // Each request is answered on its own task, so a reply held open does not stop the
                // next request being served. Closing the response sends it.
                _ = Task.Run(async () => { await reply(ctx); ctx.Response.Close(); });
            }
        });
        return l;
    }

    static async Task Ok(HttpListenerContext ctx)
    {
        // A u8 literal is a span, and a span cannot live across the await, so it is copied into an
        // array.
        var body = "ok"u8.ToArray();
        await ctx.Response.OutputStream.WriteAsync(body);
    }

    [Fact]
    public async Task Fetch_RetriesAFailedRequest_WhenRetrydelayIsSet()
    {
        var app = Start();
        var port = FreePort();
        // The retry handler below sets this. ??= binds one listener only, even if the retry is
        // announced more than once.
        HttpListener? server = null;
        // Nothing listens at first: the server starts when the retry is announced.
        app.On<HTTPRetrying>((_, e) => server ??= Serve(port, Ok));
        var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/a");
        // Without this option, a refused connection fails at once, as the next test shows.
        req.Options.Set(HTTP.IFetch.Retrydelay, TimeSpan.FromMilliseconds(50));
        // Bounded, so a retry that never succeeds fails the test instead of hanging it.
        using var res = await app.Get<HTTP.IFetch>().Fetch(app.Context(), req).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("ok", await res.Content.ReadAsStringAsync());
        // Frees the port for the tests that follow.
        server!.Stop();
    }

    [Fact]
    public async Task Fetch_FailsUnreachable_WithoutRetrydelay()
    {
        var app = Start();
        // Nothing ever listens on this port.
        var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{FreePort()}/a");
        await Assert.ThrowsAsync<Unreachable>(() => app.Get<HTTP.IFetch>().Fetch(app.Context(), req).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Fetch_ASecondRequestWithTheSameJob_CancelsTheFirst()
    {
        var app = Start();
        var port = FreePort();
        var held = new TaskCompletionSource();
        // held tells the test that the first request reached the server. never keeps that reply
        // open, for ten seconds at most.
        var never = new TaskCompletionSource();
        var server = Serve(port, async ctx =>
        {
            if (ctx.Request.Url!.AbsolutePath == "/first") { held.SetResult(); await never.Task.WaitAsync(TimeSpan.FromSeconds(10)); }
            else await Ok(ctx);
        });
        var http = app.Get<HTTP.IFetch>();
        HttpRequestMessage Job(string path)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}{path}");
            req.Options.Set(HTTP.IFetch.Job, "same");
            return req;
        }
        var first = http.Fetch(app.Context(), Job("/first"));
        // The second request goes out only while the first is in flight, so both hold the same job
        // at once.
        await held.Task.WaitAsync(TimeSpan.FromSeconds(10));
        using var second = await http.Fetch(app.Context(), Job("/second")).WaitAsync(TimeSpan.FromSeconds(10));
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("ok", await second.Content.ReadAsStringAsync());
        // Releases the held reply, so its task closes the response before the listener stops.
        never.SetResult();
        server.Stop();
    }

    /// <summary>
    /// The app's web server on a free port, with a route allowed by its IAM rule and one with no rule.
    /// </summary>
    static async Task<(IExpress.App, HttpClient)> Web()
    {
        var app = Start();
        var port = FreePort();
        // Continuations run asynchronously, so the awaiting test does not run inline inside the
        // event handler.
        var listening = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The web server is shared by the whole process, so only the event for this test's port
        // counts. The handler is subscribed before the Save below raises the event.
        app.On<WebListening>((_, e) => { if (e.Data.Port == port) listening.TrySetResult(); });
        var iam = app.Get<Security.IAM>();
        var http = app.Get<Web.IListen>();
        // Only Ping gets a rule. Secret stays without one, for the 403 case.
        iam.Authorize(new WebAPI("Ping", "/ping"));
        http.Get(new WebAPI("Ping", "/ping"), async (o, req, res) =>
        {
            await (await req.Identity(o)).Determine(o, "Ping");
            await res.Json(o, new { pong = req.QueryString("n") });
        });
        http.Delete(new WebAPI("Secret", "/secret"), async (o, req, res) =>
        {
            await (await req.Identity(o)).Determine(o, "Secret");
            res.Status(HttpStatusCode.NoContent);
        });
        // Saving a port is what makes the server listen, so the handler above has to be in place
        // first.
        app.Get<IConfig4<IWeb.Config>>().Save(app.Context(), new IWeb.Config { ListenPort = port });
        await listening.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return (app, new HttpClient { BaseAddress = new($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(10) });
    }

    [Fact]
    public async Task Web_AnswersARegisteredRoute_WithItsJson_UntilDisabled()
    {
        var (app, client) = await Web();
        var res = await client.GetAsync("ping?n=1");
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        // The query value comes back as a string: n=1 gives "1".
        Assert.Equal("{\"pong\":\"1\"}", await res.Content.ReadAsStringAsync());
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before the Save, because the Save closes the server.
        app.On<WebClosed>((_, e) => closed.TrySetResult());
        var conf = app.Get<IConfig4<IWeb.Config>>();
        // The with-expression keeps the saved port and turns only Enable off.
        conf.Save(app.Context(), conf.Find(app.Context())! with { Enable = false });
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Disabled, the server answers no further request.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("ping"));
    }

    [Fact]
    public async Task Web_ReenabledOnTheSamePort_ListensAgain_AndAnswers()
    {
        var (app, client) = await Web();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("ping?n=1")).StatusCode);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        app.On<WebClosed>((_, e) => closed.TrySetResult());
        var conf = app.Get<IConfig4<IWeb.Config>>();
        conf.Save(app.Context(), conf.Find(app.Context())! with { Enable = false });
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var listening = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        app.On<WebListening>((_, e) => listening.TrySetResult());
        conf.Save(app.Context(), conf.Find(app.Context())! with { Enable = true });
        // The stopped listener freed the port while it waited for a request, so the new one binds it.
        await listening.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var res = await client.GetAsync("ping?n=2");
        Assert.Equal("{\"pong\":\"2\"}", await res.Content.ReadAsStringAsync());
        Composition.End(app);
    }

    [Fact]
    public async Task Web_Answers404ForAnUnknownRoute_And403WhereIAMDenies()
    {
        var (app, client) = await Web();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("nothing")).StatusCode);
        // Secret is registered for DELETE only, so a GET finds no route.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("secret")).StatusCode);
        var denied = await client.DeleteAsync("secret");
        // The route exists, but IAM holds no rule for Secret, so Determine refuses it.
        Assert.Equal(HttpStatusCode.Forbidden, denied.StatusCode);
        Assert.Contains("action not supported", await denied.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task LogExport_ZipsTheDaysLog_WithWhatTheAppReported_AndTheEventLogs()
    {
        var app = Start();
        var desktop = new Stubs.Desktop();
        app.Service<Device.IDesktop>(desktop);
        // An error emitted through the app, which the day's log is expected to hold.
        app.Emit(new InvalidOperationException("disk full"));
        using var zip = new ZipArchive(await app.Get<Log.IExport>().Zip(app.Context(), DateTimeOffset.Now));
        // Exactly one entry of the archive is the app's log.
        var log = Assert.Single(zip.Entries, e => e.Name.StartsWith("app."));
        Assert.Contains("disk full", new StreamReader(log.Open()).ReadToEnd());
        Assert.Contains(desktop.List(), a => a.With is string s && s.StartsWith("wevtutil epl System"));
    }

    [Fact]
    public void Software_ListsWhatItsLoadersFind_AndLeavesOutAFailedOne()
    {
        var app = Start();
        var errors = new List<Exception>();
        // Errors may arrive on another thread, hence the lock.
        app.ErrorEmitted += (_, e) => { lock (errors) errors.Add(e); };
        var soft = app.Get<Software.IControl>();
        // A loader that always fails. Search has to go on with the other loaders and report this
        // failure through ErrorEmitted instead of throwing.
        soft.Search(Software.PKG.VLC, o => throw new NotAvailable(o) { Detail = "there is no VideoLAN" });
        var found = soft.Search(app.Context()).ToList();
        Assert.Contains(found, s => s.Name == Software.PKG.DOTNET && s.Version is string v && v.StartsWith(".NET"));
        Assert.DoesNotContain(found, s => s.Name == Software.PKG.VLC);
        Assert.Contains(errors, e => e is NotAvailable { Detail: "there is no VideoLAN" });
    }

    [Fact]
    public void Crypto_RoundTripsOnAProtocolKey_AndTheLicenceSlotRefuses()
    {
        // A fresh random 32-byte key, in base64 as the variable carries it. It is set before the
        // app is built.
        Environment.SetEnvironmentVariable("RALLAVIA_APIV3EDGEREG", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        var app = Start();
        var sym = app.Get<Crypto.ISymmetric<Crypto.APIV3EDGEREG>>();
        var secret = sym.Encrypt("{\"name\":\"dev\"}");
        Assert.NotEqual("{\"name\":\"dev\"}", secret);
        Assert.Equal("{\"name\":\"dev\"}", sym.Decrypt(secret));
        // No key is given for the licence-file slot, so every operation on it, through any of
        // these interfaces, raises NotAvailable.
        Assert.Throws<NotAvailable>(() => app.Get<Crypto.ISymmetric<Crypto.LICENSEFILE>>().Decrypt(secret));
        Assert.Throws<NotAvailable>(() => app.Get<Crypto.ISymmetric<Crypto.LICENSEFILE>>().Encrypt("x"));
        Assert.Throws<NotAvailable>(() => app.Get<Crypto.IKeyedHash<Crypto.LICENSEFILE>>().Sum("x"));
        Assert.Throws<NotAvailable>(() => app.Get<Crypto.ISymmetric>().Symmetric(new Crypto.LICENSEFILE()).Decrypt(secret));
    }
}
