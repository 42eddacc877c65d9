namespace RallaVia.Registration;

/// <summary>
/// The name Backend.Component registers the registration under.
/// </summary>
public interface IControl : IRegistration
{
}
