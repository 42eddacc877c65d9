/*
 * Holds one shared V4 instance as an IComponent; its Setup clears the chosen lookup server.
 */
namespace RallaVia.Lookup;

public record Component
{
    public static readonly IComponent V4 = new V4();
}
