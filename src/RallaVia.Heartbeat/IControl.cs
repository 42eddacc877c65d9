namespace RallaVia.Heartbeat;

/// <summary>
/// Sends the device's state to the CMS (006 Backend.HeartbeatV6).
/// </summary>
public interface IControl
{
    /// <summary>
    /// The full heartbeat, with hardware, network and app information.
    /// </summary>
    Task Reply(IContext o);
    Task Reply(IContext o, Status a);
    /// <summary>
    /// What the player is playing.
    /// </summary>
    Task Reply(IContext o, Program.IControl a);
    /// <summary>
    /// A PATCH without a body, which asks the CMS for the current settings.
    /// </summary>
    Task Query(IContext o);
}

/// <summary>
/// The status_id a heartbeat reports with the storage figures: the device stays online (21).
/// </summary>
public enum Status
{
    All = 21,
    Cleaned = 21,
}

/// <summary>
/// The sub_status_id a heartbeat reports.
/// </summary>
public enum Progress
{
    ForcePowerReboot = 1012,
}
