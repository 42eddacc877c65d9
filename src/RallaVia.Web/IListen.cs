using System.Collections.Specialized;
using System.Net;
using System.Text.Json.Nodes;

namespace RallaVia.Web {
    /// <summary>
    /// The routes of the local web API as the parts add them (service Web.IListen): a path
    /// pattern, or a WebAPI/WebRPC whose Path is the pattern.
    /// </summary>
    public interface IListen {
        public delegate Task Handler(IContext o, IQuery req, IReply res);
        void Get(string route, Handler cb);
        void Get(WebAPI route, Handler cb);
        void Get(WebRPC route, Handler cb);
        void Post(string route, Handler cb);
        void Post(WebAPI route, Handler cb);
        void Delete(WebAPI route, Handler cb);
    }

    public interface IQuery {
        Task<Security.Identity> Identity(IContext o);
        string? QueryString(string name);
        NameValueCollection QueryStrings();
        Task<JsonNode> Json(IContext o);
    }

    public interface IReply {
        void Status(HttpStatusCode code);
        Task Json(IContext o, object? body);
    }
}
