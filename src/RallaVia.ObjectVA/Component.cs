/*
 * Holds one shared V4 component instance in a static field.
 */
namespace RallaVia.ObjectVA;

public record Component {
  public static readonly IComponent V4 = new V4();
}
