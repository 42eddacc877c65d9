/*
 * Registers the current-program configuration as JSON under the key CurrentProgram. It drops the
 * stored copy for the event's context when a device terminates or a program is cleaned.
 */
namespace RallaVia.Program;


internal record Config : IComponent
{
    #region ... Functions ...

    public void Setup(IExpress app)
    {
        var config = app.Service<IConfig4>();

        app.Use(config.JSON<IProgram.Skd>("CurrentProgram"));

        // remove config when device terminated
        app.On<DeviceTerminated>((_, e) =>
        {
            // Drop acts on the context resolved from the event, not on the app as a whole.
            var ctx = app.Context(e);

            ctx.Service<IConfig4<IProgram.Skd>>().Drop(ctx);
        });

        // remove config when program cleaned
        app.On<ProgramCleaned>((_, e) =>
        {
            var ctx = app.Context(e);

            ctx.Service<IConfig4<IProgram.Skd>>().Drop(ctx);
        });
    }

    #endregion
}
