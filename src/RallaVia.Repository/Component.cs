/*
 * Exposes V4 as a shared static component whose Setup registers a new Media and OTA service on the
 * app.
 */
namespace RallaVia.Repository;

public record Component
{
    public Component() { }
    protected Component(Component original) { }

    public static readonly IComponent V4 = new V4();
}

record V4 : IComponent
{
    public V4() { }

    public void Setup(IExpress app)
    {
        app.Service<IRepo.Media>(new Media());
        app.Service<IRepo.OTA>(new OTA());
    }
}
