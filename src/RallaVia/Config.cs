/*
 * Registers a JSON-backed Playlog configuration, then handles two events: each resolves a context
 * for its event and calls Drop on that context's config service on device termination, or Find on
 * program scheduling.
 */
namespace RallaVia;

internal record Config : IComponent
{
    public void Setup(IExpress app)
    {
        var config = app.Service<IConfig4>();
        // The factory ignores its argument and always yields a default-constructed Playlog.
        app.Use(config.JSON<Playlog>("PlaylogConfig", o => new()));
        app.On<DeviceTerminated>((_, e) =>
        {
            var context = app.Context(e);
            context.Service<IConfig4<Playlog>>().Drop(context);
        });
        app.On<ProgramScheduled>((_, e) =>
        {
            var context = app.Context(e);
            context.Service<IConfig4<Playlog>>().Find(context);
        });
    }
}
