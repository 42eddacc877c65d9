// Stands in for the licence server (RALLAVIA_LICSRVURL, POST /license/generator?serialnumber=..&product=..
// with the machine credential as the multipart field "file"). It refuses every request with the JSON error
// body the player reads (application/json, "description"), so no licence is ever issued here.
using System.Net;
using System.Text;

namespace RallaVia.Stubs;

public sealed class Licence : IDisposable
{
    readonly HttpListener listener = new();
    int requests;

    /// <summary>
    /// Listens on 127.0.0.1 at a free port.
    /// </summary>
    public Licence()
    {
        Url = Loopback.Listen(listener, Refuse);
    }

    /// <summary>
    /// The value for RALLAVIA_LICSRVURL.
    /// </summary>
    public Uri Url { get; }

    /// <summary>
    /// The requests refused so far.
    /// </summary>
    public int Requests => Volatile.Read(ref requests);

    async Task Refuse(HttpListenerContext ctx)
    {
        using (var body = new StreamReader(ctx.Request.InputStream))
            await body.ReadToEndAsync();
        Interlocked.Increment(ref requests);
        var reply = Encoding.UTF8.GetBytes("{\"result\":0,\"description\":\"licence refused\"}");
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(reply);
        ctx.Response.Close();
    }

    public void Dispose() => listener.Close();
}
