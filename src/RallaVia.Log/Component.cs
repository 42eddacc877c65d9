/*
 * Exposes one shared V4 instance for hosts to set up.
 */
namespace RallaVia.Log;

public record Component
{
    public static readonly IComponent V4 = new V4();
}
