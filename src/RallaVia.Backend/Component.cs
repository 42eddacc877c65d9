/*
 * Wires the backend into the app by registering one implementation per interface, with BackendV5
 * added as a plain component that sets up device configuration stores and event handlers.
 */
namespace RallaVia.Backend;

public record Component : IComponent
{
    public void Setup(IExpress app)
    {
        app.Use<IBackend4>(new V4());
        app.Use((IComponent)new BackendV5());
        app.Use<RallaVia.Registration.IControl>(new Registration.V4());
        app.Use<Heartbeat.IControl>(new HeartbeatV6());
        app.Use<RallaVia.Command.IControl>(new Command());
        app.Use<MQTT.IClient>(new MQTTv2());
        app.Use<Dispatch.IControl>(new DispatchV5());
        app.Use<Patch.IControl>(new PatchV3());
        app.Use<SRP.IControl>(new SRPv1());
    }
}
