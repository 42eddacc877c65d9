using static RallaVia.IBackend4;

namespace RallaVia.MQTT;

/// <summary>
/// The device's MQTT session with the CMS broker (Backend.MQTTv2).
/// </summary>
public interface IClient
{
    Task Connect(IContext o, ApiV3EdgeRegistration a);
}
