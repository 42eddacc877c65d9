/*
 * Holds one shared V1 instance as an IComponent; its Setup registers the CloudService JSON
 * setting.
 */
namespace RallaVia.Management;

public record Component
{
    public static readonly IComponent V1 = new V1();
}
