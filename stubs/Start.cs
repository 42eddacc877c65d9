// Not a stand-in itself: `dotnet run --project stubs` starts the CMS (HTTP and broker), its file host and
// the licence server on 127.0.0.1, prints their addresses and the values a player sets to reach them,
// and runs until stopped (Ctrl+C).
using RallaVia.Stubs;

var cms = new RallaVia.Stubs.Cms.Cms();
await cms.Start();
var files = new Files();
files.Start();
var licence = new Licence();

Console.WriteLine($"CMS (HTTP)         {cms.Url}");
Console.WriteLine($"CMS (MQTT broker)  127.0.0.1:{cms.MqttPort}");
Console.WriteLine($"File host          {files.Url}");
Console.WriteLine($"Licence server     {licence.Url}");
Console.WriteLine();
Console.WriteLine($"RALLAVIA_LICSRVURL={licence.Url}");
Console.WriteLine($"Portal address (Private): {cms.Url}  (Premise: host 127.0.0.1, port {cms.Url.Port})");
Console.WriteLine("Ctrl+C stops them.");
await Task.Delay(Timeout.Infinite);
