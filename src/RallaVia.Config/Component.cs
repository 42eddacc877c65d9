/*
 * Exposes one shared V4 instance, typed as IComponent.
 */
namespace RallaVia.Config;

public record Component
{
  public static readonly IComponent V4 = new V4();

  public Component() { }
}
