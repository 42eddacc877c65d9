/*
 * Registers the foundation services on the app: the express and config components, the log sink
 * and exporter, a cipher factory and its keyed ciphers, fetch, access control, software control,
 * discovery and web, plus one component only on Windows.
 */
namespace RallaVia.Foundation;

/// <summary>
/// The framework services the other parts ask for; 007 App.cs registers it first.
/// </summary>
public record Component : IComponent
{
    public void Setup(IExpress app)
    {
        app.Use(Express.Component.V1);
        app.Service<IConfig4>(Config.Component.V4);

        app.Use(new Log.Sink());
        app.Service<RallaVia.Log.IExport>(new Log.Export());

        // One CryptoV1 serves as the ISymmetric factory and makes each keyed cipher below.
        var crypto = new CryptoV1(app);
        app.Service<Crypto.ISymmetric>(crypto);
        app.Service(crypto.Symmetric(new Crypto.APIV3EDGEREG()));
        app.Service(crypto.Symmetric(new Crypto.LOOKUPWHERETOGO()));
        app.Service(crypto.Symmetric(new Crypto.APIV5EISUPDATE()));
        // For this key the factory returns a refusing cipher, so every use fails.
        app.Service(crypto.Symmetric(new Crypto.LICENSEFILE()));
        app.Service<IPassedKey<MQTTPASSWORD>>(new CryptoV1.DPAPI<MQTTPASSWORD>(nameof(MQTTPASSWORD)));

        app.Service<HTTP.IFetch>(Fetch.Component.V4);
        app.Service<Security.IAM>(new IAM());
        app.Service<Software.IControl>(new SoftwareV2());

        app.Service<IDiscover>(Discover.Component.V4);
        if (OperatingSystem.IsWindows())
            app.Use(W64.Component.V4);
        app.Service<IWeb>(Web.Component.V4);
    }
}
