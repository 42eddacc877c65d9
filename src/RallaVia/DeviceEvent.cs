/*
 * Immutable record types, each carrying the data of one device event, such as a reason, tool,
 * schedule or idle time; records compare by value.
 */
using static RallaVia.IBackend4;

namespace RallaVia;

public record DeviceShutdowning(string Reason);

public record DeviceRebooting(string Reason);

public record DeviceLaunching(string Tool, object With);

public record DeviceLaunched(string Tool, object Code);

public record DeviceScheduled(string Name, ApiV3EdgeDevAttributeSchedule Sche);

public record DeviceInputted();

public record DeviceIdled(long Elapsed);

public record DeviceExiting(string By);

public record DeviceNotified(string Text, object? With = null);

public record DeviceOnlined();

public record DeviceActivated();

public record DeviceWaiting(string For, TimeSpan After);

public record DeviceTerminated(string Reason)
{
    /// <summary>
    /// Init-only and nullable, so it can be left null, apart from true or false, and is set only in
    /// an object initializer.
    /// </summary>
    public bool? Deleted { get; init; }
}
