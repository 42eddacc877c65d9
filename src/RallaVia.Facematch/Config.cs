/*
 * Keeps the facematch config for each context in step with device heartbeats. Setup registers a
 * JSON-backed config whose hooks encrypt the primary connection's password on one side and decrypt
 * it on the other, then subscribes to device events. A heartbeat's srps section, when present,
 * takes precedence over conf. A missing facematch entry in that section drops the saved config;
 * otherwise Apply saves one built from it.
 */
namespace RallaVia.Facematch;

using static RallaVia.Crypto;
using static IConfig4.Formatter<IFacematch.Config>;

record Config
{
    public Config() { }
    /// <summary>
    /// Saves a config whose Primary connection is built from the backend attribute by
    /// WS.Connection.
    /// </summary>
    public static void Apply(
        IContext o,
        IBackend4.ApiV3EdgeDevAttributeFacematch prop
    ) =>
        o.Cfg<IFacematch.Config>().Save(o, new IFacematch.Config
        {
            Primary = WS.Connection(prop)
        });
    /// <summary>
    /// Removes the saved config for this context, both on termination and when a heartbeat carries
    /// no facematch settings.
    /// </summary>
    public static void Close(IContext o) =>
        o.Cfg<IFacematch.Config>().Drop(o);
    public static void Setup(IExpress app)
    {
        IConfig4 config = app.Service<IConfig4>();
        {
            ISymmetric crypto = app.Get<ISymmetric>();
            // Both hooks capture this one algo instance, so they share the same symmetric setup.
            ISymmetric<WIN64DPAPILM> algo =
                crypto.Symmetric(
                    new WIN64DPAPILM("Protected")
                );
            app.Use(config.JSON<IFacematch.Config>(
                "FacematchConfig",
                new() 
                {
                    R = (o, prop) =>
                    {
                        // The password is set on a new Primary inside a new config, not on prop's
                        // own Primary object.
                        IFacematch.Config e = new(prop);
                        // A config without a Primary connection has no password, so it passes
                        // through unchanged.
                        if (e.Primary != null)
                        {
                            e = new(e)
                            {
                                Primary = new(e.Primary)
                                {
                                    Password = algo.Decrypt(e.Primary.Password)
                                }
                            };
                        }
                        return e;
                    },
                    W = (o, prop) =>
                    {
                        // Mirrors the R hook, with Encrypt in place of Decrypt.
                        IFacematch.Config e = new(prop);
                        if (e.Primary != null)
                        {
                            e = new(e)
                            {
                                Primary = new(e.Primary)
                                {
                                    Password = algo.Encrypt(e.Primary.Password)
                                }
                            };
                        }
                        return e;
                    }
                }
            ));
        }
        app.On<DeviceTerminated>(
            (_, e) =>
            {
                Close(app.Context(e));
            }
        );
        app.On<HeartbeatReceived>(
            (_, e) =>
            {
                IContext<HeartbeatReceived> o = app.Context(e);
                // A non-null srps wins even if conf has facematch settings, so srps without
                // facematch closes the config.
                if (e.Data.Reply.srps == null)
                {
                    // A null conf counts the same as a missing facematch entry.
                    if (e.Data.Reply.conf?.facematch == null)
                    {
                        Close(o);
                        return;
                    }
                    Apply(o, e.Data.Reply.conf.facematch);
                }
                else
                {
                    if (e.Data.Reply.srps.facematch == null)
                    {
                        Close(o);
                        return;
                    }
                    Apply(o, e.Data.Reply.srps.facematch);
                }
            }
        );
    }
}
