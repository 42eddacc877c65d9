namespace RallaVia;

/// <summary>
/// The watchdog task that restarts the player: every minute while it runs, at logon after it has
/// exited.
/// </summary>
public interface IWatchdog4
{
    public record Every1min;
    public record UserLogon;

    Task Create(IContext o, Every1min type);
    Task Remove(IContext o, string reason);
}

public record Watchdog4Activated(string Type);

public record Watchdog4Deactivated(string Reason);
