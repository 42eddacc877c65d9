namespace RallaVia.Watchdog;

/// <summary>
/// The watchdog as the rest of the app asks for it: Deactive removes the task, so that nothing
/// restarts the player while it is being replaced.
/// </summary>
public interface IControl
{
    Task Deactive(IContext o, string reason);
}
