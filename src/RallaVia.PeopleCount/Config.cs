/*
 * Keeps the people-count settings in the stored JSON entry PeopleCountConfig. The primary password
 * is decrypted on read and encrypted on write by a WIN64DPAPILM algorithm labelled PeopleCount.
 * Device termination drops the settings. Each heartbeat saves a fresh primary connection built
 * from its reply, or drops the settings when the reply has no srps.peoplecount. A scheduled
 * program only calls Find on them.
 */
namespace RallaVia.PeopleCount;

using static RallaVia.Crypto;

/// <summary>
/// The people-count settings: kept with the password encrypted, replaced by each heartbeat's
/// srps.peoplecount and dropped when a heartbeat has none or the device is terminated.
/// </summary>
record Config
{
    public static void Setup(IExpress app)
    {
        IConfig4 cfg = app.Service<IConfig4>();
        {
            ISymmetric<WIN64DPAPILM> algo = app.Get<ISymmetric>().Symmetric(new WIN64DPAPILM("PeopleCount"));

            // A null Primary passes through as null, so only a present password is transformed,
            // and the with-expressions leave every other field as it was.
            app.Use(cfg.JSON("PeopleCountConfig", new IConfig4.Formatter<IPeopleCount.Config>(null)
            {
                R = (o, prop) => prop with
                {
                    Primary = prop.Primary is null ? null : prop.Primary with { Password = algo.Decrypt(prop.Primary.Password) }
                },
                W = (o, prop) => prop with
                {
                    Primary = prop.Primary is null ? null : prop.Primary with { Password = algo.Encrypt(prop.Primary.Password) }
                }
            }));
        }

        app.On<DeviceTerminated>((_, e) =>
        {
            IContext<DeviceTerminated> o = app.Context(e);
            o.Cfg<IPeopleCount.Config>().Drop(o);
        });

        app.On<HeartbeatReceived>((_, e) =>
        {
            IContext<HeartbeatReceived> o = app.Context(e);
            // The null-conditional check also treats a reply with no srps at all as having no
            // people-count profile.
            if (e.Data.Reply.srps?.peoplecount is null)
            {
                o.Cfg<IPeopleCount.Config>().Drop(o);
                return;
            }
            o.Cfg<IPeopleCount.Config>().Save(o, new IPeopleCount.Config { Primary = WS.Connection(e.Data.Reply.srps.peoplecount) });
        });

        app.On<ProgramScheduled>((_, e) =>
        {
            IContext<ProgramScheduled> o = app.Context(e);
            o.Cfg<IPeopleCount.Config>().Find(o);
        });
    }
}
