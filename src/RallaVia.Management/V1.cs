namespace RallaVia.Management;

/// <summary>
/// Registers the CloudService setting that the eis calls of the backend read.
/// </summary>
record V1 : IManagement, IComponent
{
    public void Setup(IExpress app)
    {
        app.Use(app.Get<IConfig4>().JSON<IManagement.CloudService>("CloudService"));
    }
}
