using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace RallaVia.Tests;

public class FoundationTests
{
    static ushort FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return (ushort)port;
    }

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
        _ = Task.Run(async () =>
        {
            while (l.IsListening)
            {
                var ctx = await l.GetContextAsync();
                _ = Task.Run(async () => { await reply(ctx); ctx.Response.Close(); });
            }
        });
        return l;
    }

    static async Task Ok(HttpListenerContext ctx)
    {
        var body = "ok"u8.ToArray();
        await ctx.Response.OutputStream.WriteAsync(body);
    }

    [Fact]
    public async Task Fetch_RetriesAFailedRequest_WhenRetrydelayIsSet()
    {
        var app = Start();
        var port = FreePort();
        HttpListener? server = null;
        // Nothing listens at first: the server starts when the retry is announced.
        app.On<HTTPRetrying>((_, e) => server ??= Serve(port, Ok));
        var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/a");
        req.Options.Set(HTTP.IFetch.Retrydelay, TimeSpan.FromMilliseconds(50));
        using var res = await app.Get<HTTP.IFetch>().Fetch(app.Context(), req).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("ok", await res.Content.ReadAsStringAsync());
        server!.Stop();
    }

    [Fact]
    public async Task Fetch_FailsUnreachable_WithoutRetrydelay()
    {
        var app = Start();
        var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{FreePort()}/a");
        await Assert.ThrowsAsync<Unreachable>(() => app.Get<HTTP.IFetch>().Fetch(app.Context(), req).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Fetch_ASecondRequestWithTheSameJob_CancelsTheFirst()
    {
        var app = Start();
        var port = FreePort();
        var held = new TaskCompletionSource();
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
        await held.Task.WaitAsync(TimeSpan.FromSeconds(10));
        using var second = await http.Fetch(app.Context(), Job("/second")).WaitAsync(TimeSpan.FromSeconds(10));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("ok", await second.Content.ReadAsStringAsync());
        never.SetResult();
        server.Stop();
    }

    [Fact]
    public void Crypto_RoundTripsOnAProtocolKey_AndTheLicenceSlotRefuses()
    {
        Environment.SetEnvironmentVariable("RALLAVIA_APIV3EDGEREG", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        var app = Start();
        var sym = app.Get<Crypto.ISymmetric<Crypto.APIV3EDGEREG>>();
        var secret = sym.Encrypt("{\"name\":\"dev\"}");
        Assert.NotEqual("{\"name\":\"dev\"}", secret);
        Assert.Equal("{\"name\":\"dev\"}", sym.Decrypt(secret));
        Assert.Throws<NotAvailable>(() => app.Get<Crypto.ISymmetric<Crypto.LICENSEFILE>>().Decrypt(secret));
        Assert.Throws<NotAvailable>(() => app.Get<Crypto.ISymmetric<Crypto.LICENSEFILE>>().Encrypt("x"));
        Assert.Throws<NotAvailable>(() => app.Get<Crypto.IKeyedHash<Crypto.LICENSEFILE>>().Sum("x"));
        Assert.Throws<NotAvailable>(() => app.Get<Crypto.ISymmetric>().Symmetric(new Crypto.LICENSEFILE()).Decrypt(secret));
    }
}
