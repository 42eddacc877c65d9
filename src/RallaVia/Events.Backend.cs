using static RallaVia.IBackend4;

namespace RallaVia;

/// <summary>
/// Broadcast is true for a message on the shared {root}/dev topic, null for one sent to this device.
/// </summary>
public record MQTTReceived(ApiV3MQTTNotify Got)
{
    /// <summary>
    /// Init-only and nullable, so a direct message carries no value here rather than false.
    /// </summary>
    public bool? Broadcast { get; init; }
}
public record MQTTConnecting(string Url);
public record MQTTConnected();
public record MQTTDisconnecting();
public record MQTTDisconnected();
public record MQTTReconnecting(TimeSpan Delay);
/// <summary>
/// The record keeps the sequence it is given, so a later change to that source shows through.
/// Record equality compares it by reference.
/// </summary>
public record MQTTSubscribed(IEnumerable<string> Topics);
public record MQTTPublished(string Topic);
/// <summary>
/// With is typed object, so the reason's subject can be of any shape.
/// </summary>
public record MQTTUntrusted(string Reason, object With);

public record HeartbeatSending(ApiV3EdgeDevQuery? Query);
public record HeartbeatReceived(ApiV3EdgeDevReply Reply);

public record RegistrationQueried(ApiV3EdgeRegistration Cert);
public record RegistrationFound(ApiV3EdgeRegistration Cert);
public record RegistrationRetrying(TimeSpan Delay);
public record RegistrationOccupied();

public record CommandReceived(ApiV3MQTTDevCommand Cmd);
public record CommandForbidden(string Name, string Reason);
public record CommandExecuted(string Name);

public record DispatchUpdated(object Progress);
public record DispatchLoaded(ulong Id);
public record DispatchNotified(ApiV3MQTTDevTask Task, string Reason);
public record DispatchRetrying(TimeSpan Delay);

public record PatchLaunched();
public record PatchReceived();
public record PatchExtracted(string Path);
public record PatchNotified(string Name, object With);
public record PatchScheduled();
public record PatchRebooting();
public record PatchFinalized();
public record PatchCanceled();
