/*
 * Wires up the app by binding each interface to one concrete instance on the IExpress container,
 * and builds the playstats control from an export job read from configuration.
 */
using static RallaVia.Config5;
using RallaVia;
using RallaVia.Playstats;
using System.Runtime.Versioning;
using RallaVia.Watchdog;

namespace RallaVia.Generic;

public record Component : IComponent
{
    public void Setup(IExpress app)
    {
        // Fetched before the registrations because the playstats line below reads its export
        // settings through this control.
        var control = app.Get<Config5.IControl>();
        app.Use<License.IControl>(new LicenseV3());
        app.Use<Interaction.IControl>(new InteractionV3());
        app.Use<RallaVia.Watchdog.IControl>(Watchdog.Component.V4);
        app.Use<Health.ICounter>(new HealthV2());
        app.Use<Sensor.ICache>(new SensorV3());
        app.Use<WebHook.IListen>(new WebHookV1());
        app.Use<Printer.ICollect>(new PrinterV1());
        app.Service<IDatabase.SQLite>(new SQLite());
        app.Use<Playlog4.IControl>(new PlaylogV4());
        app.Use<WebSocket.IControl>(new WebSocketV1());
        // The "PlaystatsExport" entry is parsed as a JobModel, which seeds the cache wrapped by
        // the playstats control.
        app.Use<RallaVia.Playstats.IControl>(new Playstats.Control(new Playstats.Cache(control.JSON<Playstats.IExporter.JobModel>("PlaystatsExport"))));
    }
}
