/*
 * Sets up ObjectVA configuration: a JSON-stored IObjectVA.Config whose primary password is
 * encrypted when written and decrypted when read, with a null Primary passed through unchanged.
 * Event handlers then keep the stored config in step with device activity. Device termination
 * drops it, and heartbeats either save or drop it depending on the reply. Program scheduling looks
 * it up.
 */
using Crypto      = RallaVia.Crypto;
using IConfig4    = RallaVia.IConfig4;
using Config5     = RallaVia.Config5;
using IBackend4   = RallaVia.IBackend4;
using IObjectVA   = RallaVia.IObjectVA;
using WS          = RallaVia.WS;

namespace RallaVia.ObjectVA;

record Config() {

  public static void Setup(IExpress app) {
    var cfg = app.Service<IConfig4>();
    {
      var crypto = app.Get<Crypto.ISymmetric>();
      // The cipher is built once and captured by both formatter lambdas, so reads and writes go
      // through the same cipher.
      var cipher = crypto.Symmetric(new Crypto.WIN64DPAPILM( "ObjectVA" ));
           app.Use(
        cfg.JSON("ObjectVAConfig", new IConfig4.Formatter<IObjectVA.Config>(null) {
          R = (o, prop) =>
            (prop with {
              Primary = prop.Primary is null
                      ? null
                      : prop.Primary with {
                        Password = cipher.Decrypt( prop.Primary.Password ),
                      }
            }),
          W = (o, prop) =>
            (prop with {
              Primary = prop.Primary is null
                      ? null
                      : prop.Primary with {
                        Password = cipher.Encrypt( prop.Primary.Password ),
                      }
            })
        })
      );
    }

    app.On<DeviceTerminated>(( _, e ) => {
      var ctx = app.Context( e );
      ctx.Cfg<IObjectVA.Config>().Drop( ctx );
    });

    app.On<HeartbeatReceived>(( _, e ) => {
      var ctx = app.Context( e );
      var cfg = ctx.Cfg<IObjectVA.Config>();
      // A heartbeat without objectva data removes any saved config instead of leaving an outdated
      // one in place.
      if (e.Data.Reply.srps?.objectva is null) {
        cfg.Drop( ctx );
      } else {
        cfg.Save( 
          ctx,
          new IObjectVA.Config() {
            Primary    = WS.Connection( e.Data.Reply.srps.objectva ),
          }
        );
      }
    });
    app.On<ProgramScheduled>(( _, e ) => {
      var ctx = app.Context( e );
      ctx.Cfg<IObjectVA.Config>().Find( ctx );
    });
    
  }
}
