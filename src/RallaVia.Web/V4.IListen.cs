namespace RallaVia.Web {
    /// <summary>
    /// Web.IListen over the same route table: a WebAPI or WebRPC is routed by its Path.
    /// </summary>
    partial record V4 : IListen {
        void IListen.Get(string route, IListen.Handler cb) => Get(route, (o, req, res) => cb(o, req, res));
        void IListen.Get(WebAPI route, IListen.Handler cb) => Get(route.Path, (o, req, res) => cb(o, req, res));
        void IListen.Get(WebRPC route, IListen.Handler cb) => Get(route.Path, (o, req, res) => cb(o, req, res));
        void IListen.Post(string route, IListen.Handler cb) => Post(route, (o, req, res) => cb(o, req, res));
        void IListen.Post(WebAPI route, IListen.Handler cb) => Post(route.Path, (o, req, res) => cb(o, req, res));
        void IListen.Delete(WebAPI route, IListen.Handler cb) => Delete(route.Path, (o, req, res) => cb(o, req, res));
    }
}
