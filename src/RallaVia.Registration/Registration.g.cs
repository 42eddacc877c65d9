#nullable enable
namespace RallaVia.Registration;

using System;
using System.Threading.Tasks;

using static IBackend4;
using static IConfig4;
using static IExpress;

public record Component
{
  public static readonly IComponent V4 = new RallaVia.Registration.V4();
}

internal record Config : IComponent
{
  public void Setup(IExpress app)
  {
    var cfg4 = app.Service<IConfig4>();
    var cipher = app.Service<IPassedKey<MQTTPASSWORD>>();

    app.Use<ApiV3EdgeRegistration>(
        cfg4.JSON<ApiV3EdgeRegistration>(
          "DeviceRegistration",
          new Formatter<ApiV3EdgeRegistration>()
          {
            R = (o, prop) =>
            {
              var password = cipher.Decrypt(prop.mqtt_password ?? string.Empty);

              return prop with { mqtt_password = password };
            },
            W = (o, prop) =>
            {
              var password = cipher.Encrypt(prop.mqtt_password ?? string.Empty);

              return prop with { mqtt_password = password };
            }
          }
        )
    );

    // A terminated device lose its enrollment (and certificates)
    // so the edge agent must be registered next time it connects.
    app.On<DeviceTerminated>((_, e) =>
    {
      var context = app.Context(e);

      context.Service<IConfig4<ApiV3EdgeRegistration>>().Drop(context);
    });

    app.On<RegistrationQueried>((_, e) =>
    {
      var context = app.Context(e);
      var cfg4_reg = context.Service<IConfig4<ApiV3EdgeRegistration>>();

      cfg4_reg.Save(context, e.Data.Cert);
    });

    // When the dashboard update the mqtt broker's setting, instantly sync config to device

    app.On<HeartbeatReceived>((_, e) =>
    {
      if (e.Data.Reply.mqtt_conf != null)
      {
        var context = app.Context(e);
        var cfg4_reg = context.Service<IConfig4<ApiV3EdgeRegistration>>();
        var prev = cfg4_reg.Find(context);
        var next = new ApiV3EdgeRegistration(prev, e.Data.Reply.mqtt_conf);

        cfg4_reg.Save(context, next);
      }
    });
  }
}

internal record V4 : IControl, IComponent
{
  private static async Task<ApiV3EdgeRegistration> Register(IContext o, DeviceInformation info, TimeSpan retry)
  {
    while (true) try
    {
      return await Register(o, info);
    }
    catch (OperationCanceledException)
    {
      throw;
    }
    catch (Exception err)
    {
      o.Emit(err);

      var retryin = Format.Jitter(retry, TimeSpan.FromSeconds(10));

      o.Emit(new RegistrationRetrying(retryin));

      await o.Wait(retryin);
    }
  }

  private static async Task<ApiV3EdgeRegistration> Register(IContext o, DeviceInformation info)
  {
    return await o.Service<IBackend4>().Fetch(
      o,
      new ApiV3EdgeRegisterQueryCert()
      {
        // * This two information are sent to registry, 
        //   but the actual information used should be stored in the cert of express.client
        //   which is standard, used for connect to other services, such as dashboard or storage
        name = info.ClientId,
        display_name = info.ClientName,
        dev_type_id = 1,
        // 1 is linux
        os_type_id = 1,
        app_flavor = o.Get(IExpress.RALLAVIA_APPFLAVOR)
      }
    );
  }

  public async Task<ApiV3EdgeRegistration> Register(IContext o)
  {
    var cert = o.Cfg<ApiV3EdgeRegistration>().Find(o);

    if (cert != null)
    {
      o.Emit(new RegistrationFound(cert));

      return cert;
    }

    var info = o.Cfg<DeviceInformation>().Find(o) ?? throw new NotFound(o).WithDetail(detail: "unable to find device information");
    var sol = o.Cfg<DeviceSolution>().Find(o) ?? throw new NotFound(o).WithDetail(detail: "unable to find device solution");

    if (sol.Use(Premise))
    {
      cert = await Register(o, info);
    }
    else
    {
      var delay = o.Get(RALLAVIA_HTTPRETRYDELAY);
      var timeout = delay == null ? null : Format.Timeval(delay);

      cert = await Register(o, info, timeout ?? TimeSpan.FromSeconds(60));
    }

    o.Emit(new RegistrationQueried(cert));
    o.Emit(new RegistrationFound(cert));

    return cert;
  }

  public Task<bool> Registered(IContext o)
  {
    var reg = o.Service<IConfig4<ApiV3EdgeRegistration>>().Find(o);

    return Task.FromResult(reg != null && reg.id != 0);
  }

  public void Setup(IExpress app)
  {
    app.Service(new Config());

    app.On<Config4Updated<DeviceConnection>>(async (_, e) =>
    {
      if (e.Data.Next != null)
      {
        var context = app.Next(e);

        await context.Service<IRegistration>().Register(context);
      }
    });
  }
}
