/*
 * Registers a component that loads variables into the app during setup and then, on each client
 * initialization, emits one ClientSettled event per host fact and per app setting.
 */
using Microsoft.Extensions.Configuration;

namespace RallaVia.Express;

public record Component
{
    public static readonly IComponent V1 = new V1();
}

internal record V1 : IComponent
{
    public void Setup(IExpress app)
    {
        Variable.Read(app);

        app.On<ClientInitializing>((o, e) =>
        {
            // All eight ClientSettled events go through this context, which is built from the
            // initializing event e.
            var x = app.Context(e);

            x.Emit(new ClientSettled("MACHINE", Environment.MachineName));
            x.Emit(new ClientSettled("DOMAIN", Environment.UserDomainName));
            x.Emit(new ClientSettled("USER", Environment.UserName));
            x.Emit(new ClientSettled("PID", Environment.ProcessId));
            x.Emit(new ClientSettled("CWD", Environment.CurrentDirectory));
            // The app values are read inside the handler, so they are taken when the client
            // initializes, not when Setup ran.
            x.Emit(new ClientSettled("VER", app.Get(IExpress.RALLAVIA_VERSION)));
            x.Emit(new ClientSettled("MODE", app.Get(IExpress.RALLAVIA_APPMODE)));
            x.Emit(new ClientSettled("FLAVOR", app.Get(IExpress.RALLAVIA_APPFLAVOR)));
        });

        // The device settings, their migration and the handlers that keep them are Backend.BackendV5's.
    }
}
