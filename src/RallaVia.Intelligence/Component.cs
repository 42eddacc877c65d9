/*
 * Holds one shared V2 instance, typed as IComponent, whose Setup does nothing.
 */
namespace RallaVia.Intelligence;

public record Component
{
    public static readonly IComponent V2 = new V2();
}
