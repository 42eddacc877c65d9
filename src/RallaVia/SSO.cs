using System.Net.Http.Json;

namespace RallaVia;

/// <summary>
/// The single-sign-on login a video-analytics server asks for when its own login answers 423:
/// the same credentials go to the SSO server, and the session it gives is the token.
/// </summary>
public record SSO(string Server, string Username, string Password)
{
    public SSO(IFacematch.ApiUserWebLoginQuery q) : this(q.Conn.ServerSSO!, q.Conn.Username, q.Conn.Password) { }
    public SSO(IObjectVA.ApiUserWebLoginQuery q) : this(q.Conn.ServerSSO!, q.Conn.Username, q.Conn.Password) { }
    public SSO(IPeopleCount.ApiUserWebLoginQuery q) : this(q.Conn.ServerSSO!, q.Conn.Username, q.Conn.Password) { }

    record Session(string? sessionId);

    public async Task<string> Token(IContext o)
    {
        var http = o.Service<HTTP.IFetch>();
        using var req = new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            RequestUri = new UriBuilder(Server) { Path = "/user/web/login" }.Uri,
            Content = JsonContent.Create(new { username = Username, password = Password })
        };
        using var res = await http.Fetch(o, req);
        var body = await res.Content.ReadAsStringAsync(o.Cancellation());
        if (!res.IsSuccessStatusCode)
            throw new OperationFailed(o, (int)res.StatusCode) { Detail = body };
        return JSON.Into<Session>(body, JSON.HTTP)?.sessionId ?? throw new InvalidFormat(o) { Detail = "fail to parse body" };
    }
}
