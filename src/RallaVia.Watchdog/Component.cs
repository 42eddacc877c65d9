namespace RallaVia.Watchdog;

public record Component
{
    public Component()
    {
    }

    protected Component(Component original)
    {
    }

    /// <summary>
    /// Single shared V4 instance, exposed through IComponent.
    /// </summary>
    public static readonly IComponent V4 = new V4();
}
