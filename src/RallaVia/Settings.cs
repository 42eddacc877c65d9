namespace RallaVia;

/// <summary>
/// The device's solution (stored as DeviceSolution): the mode by name and, for a private cloud,
/// its portal.
/// </summary>
public record DeviceSolution
{
    public DeviceSolution() { }

    public DeviceSolution(IExpress.Mode mode) => Type = mode.Type;

    public string? Type { get; init; }
    public Uri? PortalUrl { get; init; }

    public bool Use(IExpress.Mode mode) => Type == mode.Type;
}

/// <summary>
/// The device's identity (stored as DeviceInformation).
/// </summary>
public record DeviceInformation
{
    public DeviceInformation() { }

    public DeviceInformation(DeviceInformation other)
    {
        ClientId = other.ClientId;
        ClientName = other.ClientName;
        SerialNumber = other.SerialNumber;
    }

    public string? ClientId { get; init; }
    public string? ClientName { get; init; }
    public string? SerialNumber { get; init; }
}

/// <summary>
/// The player's window and input preferences (stored as DevicePreference); null is unset.
/// </summary>
public record DevicePreference
{
    public DevicePreference() { }

    public DevicePreference(DevicePreference other)
    {
        ShowTopmost = other.ShowTopmost;
        HideCursor = other.HideCursor;
        HideTaskbar = other.HideTaskbar;
        EnableWatchdog = other.EnableWatchdog;
        AllowWebInput = other.AllowWebInput;
        AllowScreenTouch = other.AllowScreenTouch;
    }

    public bool? ShowTopmost { get; init; }
    public bool? HideCursor { get; init; }
    public bool? HideTaskbar { get; init; }
    public bool? EnableWatchdog { get; init; }
    public bool? AllowWebInput { get; init; }
    public bool? AllowScreenTouch { get; init; }
}

/// <summary>
/// The server the device talks to (stored as DeviceConnection).
/// </summary>
public record DeviceConnection(Uri? RemoteUrl);
