namespace RallaVia.Intelligence2;

public interface IRemote
{
    /// <summary>
    /// What the link reports for one published packet.
    /// </summary>
    public record PublishReport();
}

public interface IExport
{
    /// <summary>
    /// One export or report run.
    /// </summary>
    public record Job();
}
