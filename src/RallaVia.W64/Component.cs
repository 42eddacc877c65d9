/*
 * Exposes one shared IComponent instance, created once, through a static read-only field.
 */
namespace RallaVia.W64 {
    public record Component {
        public static readonly IComponent V4 = new V4();
    }
}
