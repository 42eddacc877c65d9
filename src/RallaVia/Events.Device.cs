namespace RallaVia;

/// <summary>
/// Fired when a discovery probe of a known type arrived.
/// </summary>
/// <param name="Probe">The probe.</param>
/// <param name="From">The sender's address and port.</param>
public record DiscoverProbed(IDiscover.Probe Probe, string From);

/// <summary>
/// Fired when a discovery reply was sent.
/// </summary>
/// <param name="Reply">The reply.</param>
public record DiscoverReplied(IDiscover.Reply Reply);

/// <summary>
/// Fired when the device searches a service (Windows Update) with criteria.
/// </summary>
public record DeviceSearching(string Service, string Criteria);

/// <summary>
/// Fired when a screenshot was made.
/// </summary>
public record DeviceScreenshotted(Stream Image);

/// <summary>
/// Fired when the monitor dimmed.
/// </summary>
public record MonitorDim;

/// <summary>
/// Fired when the monitor reports a state without a name.
/// </summary>
public record MonitorChanged(string Name, int Value);
