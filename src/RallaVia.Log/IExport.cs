namespace RallaVia.Log;

/// <summary>
/// The logs as a zip (service Log.IExport): of one day, with the Windows event logs.
/// </summary>
public interface IExport
{
    Task<Stream> Zip(IContext o, DateTimeOffset date);
}
