namespace RallaVia.Facematch;

/// <summary>
/// Reports the state of the face-match link to the backend as its SRP status, as PeopleVisionV1
/// does for people vision.
/// </summary>
record Report : IComponent
{
    public void Setup(IExpress app)
    {
        SRP.IElement srp = app.Get<SRP.IControl>().Element(new SRP(IBackend4.ApiV3EdgeDevSrpName.Facematch));

        app.On<FacematchConnecting>((_, e) => srp.Report(app.Context(e), e, IBackend4.ApiV3EdgeDevSrpState.Connecting));

        app.On<FacematchConnected>((_, e) => srp.Report(app.Context(e), e, IBackend4.ApiV3EdgeDevSrpState.Connected));

        app.On<FacematchUnreachable>((_, e) => srp.Report(app.Context(e), e, IBackend4.ApiV3EdgeDevSrpState.Failed,
            IBackend4.ApiV3EdgeDevSrpError.Note(IBackend4.ApiV3EdgeDevSrpError.ConnectException, "failed to connect to host")));

        app.On<FacematchReplied>((_, e) => e.Data.Reply.statusCode < 400 ? Task.CompletedTask : srp.Report(app.Context(e), e, IBackend4.ApiV3EdgeDevSrpState.Failed,
            IBackend4.ApiV3EdgeDevSrpError.Note(e.Data.Reply.statusCode ?? 0, e.Data.Reply.message ?? string.Empty)));
    }
}
