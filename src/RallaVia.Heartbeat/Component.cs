/*
 * Record that exposes a single shared, read-only IComponent instance, created once when the type
 * initializes.
 */
namespace RallaVia.Heartbeat;

public record Component
{
    public Component()
    { }
    protected Component(Component original)
    { }
    public static readonly IComponent V4 = new V4();
}
