namespace RallaVia.Support;

using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Web;
using Sense = Proto.Scms.V3.Vision.Sense;

/// <summary>
/// The VisionSense client: the login, server-info and camera calls of the video-analytics servers,
/// with replies in the protobuf JSON mapping. A login answered 423 goes on through SSO.
/// </summary>
internal record VisionSenseV1 : VisionSense.IControl
{
  public VisionSense.IClient Client(VisionSense a) => new SimpleClient(a);

  /// <summary>
  /// The session id is the only field read from the login reply. A reply without it makes Token
  /// throw InvalidFormat.
  /// </summary>
  record Session(string? sessionId);

  record SimpleClient(VisionSense Self) : VisionSense.IClient
  {
    async Task<(HttpStatusCode, string)> Send(IContext o, HttpMethod method, string path, string query, HttpContent? content = default)
    {
      using var req = new HttpRequestMessage(method, new UriBuilder(Self.ServerUrl) { Path = path, Query = query }.Uri)
      {
        Content = content
      };
      using var res = await o.Service<HTTP.IFetch>().Fetch(o, req);
      var body = await res.Content.ReadAsStringAsync(o.Cancellation());

      // A failure status throws, except 423 when an SSO server is set. That reply is passed on so
      // that Token can log in through SSO.
      if (!res.IsSuccessStatusCode && !(res.StatusCode == HttpStatusCode.Locked && Self.ServerSSO != default))
        throw new OperationFailed(o, (int)res.StatusCode) { Detail = body };

      return (res.StatusCode, body);
    }

    static T Into<T>(IContext o, string body) where T : Google.Protobuf.IMessage<T>, new() =>
      GRPC.Into(body, GRPC.TYPE, out T reply) ? reply : throw new InvalidFormat(o) { Detail = "fail to parse body" };

    async Task<string> Token(IContext o)
    {
      var (code, body) = await Send(o, HttpMethod.Post, "/user/web/login", string.Empty,
        JsonContent.Create(new { username = Self.Username, password = Self.Password }));

      // 423 can arrive here only when ServerSSO is set, because Send throws on it otherwise. That
      // is what the null-forgiving operator relies on.
      if (code == HttpStatusCode.Locked)
        return await new SSO(Self.ServerSSO!.ToString(), Self.Username ?? string.Empty, Self.Password ?? string.Empty).Token(o);

      return JSON.Into<Session>(body, JSON.HTTP)?.sessionId ?? throw new InvalidFormat(o) { Detail = "fail to parse body" };
    }

    static string Query(string token)
    {
      // ParseQueryString on an empty string gives a collection whose ToString URL-encodes, so the
      // token is escaped in the query.
      var vars = HttpUtility.ParseQueryString(string.Empty);
      vars.Add("sessionId", token);
      return vars.ToString()!;
    }

    /// <summary>
    /// Sent without logging in. The query argument is not used.
    /// </summary>
    public async Task<Sense.ServerInfoReply> ServerInfo(IContext o, Sense.ServerInfoQuery query) =>
      Into<Sense.ServerInfoReply>(o, (await Send(o, HttpMethod.Get, "/server/info", string.Empty)).Item2);

    public async Task<Sense.SourceCameraReply> SourceCamera(IContext o, Sense.SourceCameraQuery query) =>
      Into<Sense.SourceCameraReply>(o, (await Send(o, HttpMethod.Get, "/source/camera", Query(await Token(o)))).Item2);

    public async Task<UriBuilder> WebSocket(IContext o) =>
      new UriBuilder(Self.ServerUrl) { Query = Query(await Token(o)) };
  }
}
