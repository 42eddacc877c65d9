namespace RallaVia.PeopleCount;

/// <summary>
/// Reports the state of the people-count link to the backend as its SRP status, as PeopleVisionV1
/// does for people vision.
/// </summary>
record Report : IComponent
{
    public void Setup(IExpress app)
    {
        SRP.IElement srp = app.Get<SRP.IControl>().Element(new SRP(IBackend4.ApiV3EdgeDevSrpName.PeopleCount));

        app.On<PeopleCountConnecting>((_, e) => srp.Report(app.Context(e), new(string.Empty)
        {
            status_id = IBackend4.ApiV3EdgeDevSrpState.Connecting,
            update_time = e.Time.RFC3339()
        }));

        app.On<PeopleCountConnected>((_, e) => srp.Report(app.Context(e), new(string.Empty)
        {
            status_id = IBackend4.ApiV3EdgeDevSrpState.Connected,
            update_time = e.Time.RFC3339()
        }));

        app.On<PeopleCountUnreachable>((_, e) => srp.Report(app.Context(e), new(string.Empty)
        {
            status_id = IBackend4.ApiV3EdgeDevSrpState.Failed,
            update_time = e.Time.RFC3339(),
            note = IBackend4.ApiV3EdgeDevSrpError.Note(IBackend4.ApiV3EdgeDevSrpError.ConnectException, "failed to connect to host")
        }));

        app.On<PeopleCountReplied>((_, e) => e.Data.Reply.statusCode < 400 ? Task.CompletedTask : srp.Report(app.Context(e), new(string.Empty)
        {
            status_id = IBackend4.ApiV3EdgeDevSrpState.Failed,
            update_time = e.Time.RFC3339(),
            note = IBackend4.ApiV3EdgeDevSrpError.Note(e.Data.Reply.statusCode ?? 0, e.Data.Reply.message ?? string.Empty)
        }));
    }
}
