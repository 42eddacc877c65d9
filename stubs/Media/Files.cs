// Stand-in for the CMS's file host: serves, on 127.0.0.1 at a port free at start, the files a
// test or a run puts in (a schedule's JSON, media files), with the byte ranges curl asks for when
// it resumes a download.
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace RallaVia.Stubs;

public class Files : IAsyncDisposable
{
    readonly ConcurrentDictionary<string, byte[]> files = new();
    readonly HttpListener http = new();

    public Uri Url { get; private set; } = null!;

    /// <summary>
    /// Serves content at path from now on; gives its address.
    /// </summary>
    public Uri Put(string path, byte[] content)
    {
        files["/" + path.TrimStart('/')] = content;
        return new Uri(Url, path.TrimStart('/'));
    }

    public Uri Put(string path, string text) => Put(path, Encoding.UTF8.GetBytes(text));

    public void Start()
    {
        Url = Loopback.Listen(http, Answer);
    }

    async Task Answer(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (!files.TryGetValue(path, out var content))
            {
                res.StatusCode = 404;
                return;
            }
            var from = 0;
            if (ctx.Request.Headers["Range"] is { } range && range.StartsWith("bytes=") && int.TryParse(range[6..].TrimEnd('-'), out var at))
            {
                if (at >= content.Length)
                {
                    res.StatusCode = 416;
                    res.AddHeader("Content-Range", $"bytes */{content.Length}");
                    return;
                }
                from = at;
                res.StatusCode = 206;
                res.AddHeader("Content-Range", $"bytes {from}-{content.Length - 1}/{content.Length}");
            }
            res.ContentLength64 = content.Length - from;
            await res.OutputStream.WriteAsync(content.AsMemory(from));
        }
        catch (Exception)
        {
            res.StatusCode = 500;
        }
        finally
        {
            res.Close();
        }
    }

    public ValueTask DisposeAsync()
    {
        http.Close();
        return ValueTask.CompletedTask;
    }
}
