namespace RallaVia;

/// <summary>
///     Defines a child component that tracks how long a particular piece of content was displayed.
/// </summary>
public static class PlaylogV3
{
    /// <summary>
    ///     Defines the Playlog Service.
    /// </summary>
    public static readonly IComponent Service = new V3.Service();
}
