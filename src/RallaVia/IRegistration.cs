using static RallaVia.IBackend4;

namespace RallaVia;

/// <summary>
/// Registers the device at the CMS (Registration.V4).
/// </summary>
public interface IRegistration
{
    Task<ApiV3EdgeRegistration> Register(IContext o);
}
