namespace RallaVia;

/// <summary>
/// The browsing data of the web views was cleared (MQTT command ClearBrowserCache).
/// </summary>
public record BrowserCleared();
