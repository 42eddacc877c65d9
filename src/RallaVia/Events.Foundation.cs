using System.Net;

namespace RallaVia;

// HTTP.IFetch
public record HTTPSending(string Method, string Url);
public record HTTPReceived(HttpStatusCode Status, TimeSpan Elapsed);
/// <summary>
/// Record equality and ToString use this member name as written.
/// </summary>
public record HTTPRetrying(TimeSpan Retrydelay);
public record HTTPCancelled();
/// <summary>
/// Reason may be null here, unlike With on MQTTUntrusted.
/// </summary>
public record HTTPUntrusted(string Errors, object? Reason);

// IWeb
public record WebListening(ushort Port);
public record WebClosed();
public record WebReceived(string Method, Uri Url);
public record WebReplied(int Status, TimeSpan Elapsed);

// Security.IAM
public record SecurityIdentified(Security.Approval Approval);
public record SecurityAuthorized();

// Software.IControl, Log.IExport
public record SoftwareFound(Software Software);
public record LogExporting(string Type);
