/*
 * Exposes one shared V4 component instance through a static field.
 */
namespace RallaVia.IAMe;


using RallaVia.IAM;

public record Component
{
    public static readonly IComponent V4 = new V4();
}
