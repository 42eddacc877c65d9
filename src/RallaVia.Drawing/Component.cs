/*
 * Exposes a factory that wraps a WPF application as the drawing component.
 */
namespace RallaVia.Drawing
{
    public record Component()
    {
        public static IComponent Core(System.Windows.Application UI) => new Control(UI);
    }
}
