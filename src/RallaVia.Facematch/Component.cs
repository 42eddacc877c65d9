/*
 * Exposes one shared, statically created IComponent instance through V4.
 */
namespace RallaVia.Facematch;

public record Component
{
    public static readonly IComponent V4 = new V4();
    public Component() { }
    protected Component(Component original) { }
}
