using static RallaVia.IBackend4;

namespace RallaVia.Dispatch;

/// <summary>
/// The device tasks the CMS sends (Backend.DispatchV5): a handler per task type, and the
/// record through which it reports progress and the end.
/// </summary>
public interface IControl
{
    public delegate void Callback(IContext o, IRecord a);
    public delegate T Callback<T>(IContext o, IRecord a);

    void Handle(Type e, Callback<Task> cb);
}

public interface IRecord
{
    ApiV3MQTTDevTask Job { get; }
    /// <summary>
    /// The steps done so far, as last sent.
    /// </summary>
    ulong Step { get; }

    Task Send(IContext o, ulong done, ulong total);
    Task Send(IContext o, ulong done);
    /// <summary>
    /// The final report: done, or failed when a failure was recorded.
    /// </summary>
    Task Fini(IContext o);
    Task Fail(IContext o, OperationFailed e);
    Task Fail(IContext o, Code e, string reason);
}

/// <summary>
/// The task_type_id of a devtask; the OTA task runs the version 2 patch.
/// </summary>
public enum Type
{
    DirectoryDownload = 1,
    FileDownload = 2,
    OTA = 3,
    PATCH_UPDATEV2 = OTA,
}

/// <summary>
/// The code a failed task reports; otherwise the status of the failure.
/// </summary>
public enum Code
{
    ExceptionCaught = 500,
}
