using System.Collections.Specialized;
using System.Net;
using System.Text.Json.Nodes;

namespace RallaVia;

/// <summary>
/// The HTTP parts: IFetch, the client every server call goes through, and Query and Reply, the
/// request and response of the local web API (IWeb).
/// </summary>
public static class HTTP
{
    /// <summary>
    /// Sends a request; the options below, set on the request, change how.
    /// </summary>
    public interface IFetch : IComponent
    {
        /// <summary>
        /// A new request with the same Job cancels the old one.
        /// </summary>
        public static readonly HttpRequestOptionsKey<string> Job = new(nameof(Job));

        /// <summary>
        /// Set, a failed request is sent again after this delay.
        /// </summary>
        public static readonly HttpRequestOptionsKey<TimeSpan> Retrydelay = new(nameof(Retrydelay));

        /// <summary>
        /// Unset, RALLAVIA_HTTPTIMEOUT, else 30 s.
        /// </summary>
        public static readonly HttpRequestOptionsKey<TimeSpan> Timeout = new(nameof(Timeout));

        /// <summary>
        /// False accepts any server certificate (and raises HTTPUntrusted).
        /// </summary>
        public static readonly HttpRequestOptionsKey<bool> TLS = new(nameof(TLS));

        /// <summary>
        /// The body, kept so that a retry sends it again.
        /// </summary>
        public static readonly HttpRequestOptionsKey<byte[]> Clone = new(nameof(Clone));

        Task<HttpResponseMessage> Fetch(IContext o, HttpRequestMessage query);
    }

    /// <summary>
    /// A request to the local web API.
    /// </summary>
    public class Query(HttpListenerContext ctx) : Web.IQuery
    {
        /// <summary>
        /// The caller, identified by Security.IAM from the Authorization header ("type content"),
        /// else as "localhost"; the domain is the caller's address.
        /// </summary>
        public Task<Security.Identity> Identity(IContext o)
        {
            var auth = ctx.Request.Headers["Authorization"]?.Split(' ', 2);
            var cred = new Security.Credential(auth?[0] ?? "localhost", auth?.ElementAtOrDefault(1) ?? string.Empty, ctx.Request.RemoteEndPoint?.ToString());
            return o.Get<Security.IAM>().Identify(o, cred);
        }

        public string? QueryString(string name) => ctx.Request.QueryString[name];

        public NameValueCollection QueryStrings() => ctx.Request.QueryString;

        public async Task<JsonNode> Json(IContext o)
        {
            try { return await JsonNode.ParseAsync(ctx.Request.InputStream, cancellationToken: o.Cancellation()) ?? throw new InvalidFormat(o) { Detail = "empty json body" }; }
            catch (System.Text.Json.JsonException) { throw new InvalidFormat(o) { Detail = "malformed json body" }; }
        }
    }

    /// <summary>
    /// The response of the local web API.
    /// </summary>
    public class Reply(HttpListenerContext ctx) : Web.IReply
    {
        public void Status(HttpStatusCode code) => ctx.Response.StatusCode = (int)code;

        public async Task Json(IContext o, object? body)
        {
            ctx.Response.ContentType = "application/json";
            var bytes = System.Text.Encoding.UTF8.GetBytes(RallaVia.JSON.Into(body, RallaVia.JSON.HTTP));
            await ctx.Response.OutputStream.WriteAsync(bytes, o.Cancellation());
        }

        /// <summary>
        /// Answers a problem-details reply: an OperationFailed with its Status, anything else 500.
        /// </summary>
        public Task Fail(IContext o, Exception e)
        {
            var f = e as OperationFailed;
            ctx.Response.StatusCode = f?.Status ?? 500;
            return Json(o, new { type = f?.Type ?? e.GetType().Name, title = f?.Title, status = ctx.Response.StatusCode, detail = f?.Detail ?? e.Message, instance = f?.Instance });
        }
    }
}
