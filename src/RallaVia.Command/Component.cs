/*
 * Holds one shared V2 component as a static instance.
 */
namespace RallaVia.Command;

public record Component {
  public static readonly IComponent      V2   = new V2();
}
