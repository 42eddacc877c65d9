using System.Net;
using System.Net.Sockets;
using RallaVia;

namespace RallaVia.Tests;

/// <summary>
/// Discovery (010) keeps one listener for the whole process and its setting lives under
/// Home(CNF), which these tests point at a folder of their own through XDG_DATA_HOME, so they run
/// alone.
/// </summary>
[CollectionDefinition(nameof(DeviceTests), DisableParallelization = true)]
public class DeviceCollection { }

[Collection(nameof(DeviceTests))]
public class DeviceTests : IDisposable
{
    readonly string? home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string temp = Directory.CreateTempSubdirectory("device").FullName;

    public DeviceTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Composition.Delete(temp);
    }

    static readonly TimeSpan Bound = TimeSpan.FromSeconds(5);

    static ushort FreePort()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return (ushort)((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// The app as it joins discovery, listening on a free port; the probe type is new each time,
    /// as the searches stay with the shared part.
    /// </summary>
    static async Task<(IExpress.App, ushort, string)> Listening()
    {
        var app = new IExpress.App(IExpress.Default);
        app.Use(Config.Component.V4);
        app.Use(Discover.Component.V4);
        var type = Nanoid.Alphabet(12);
        app.Get<IDiscover>().Search(type, (o, probe) => Task.FromResult(new IDiscover.Reply { service_type = probe.type, service_port = 8080 }));
        var port = FreePort();
        var listening = new TaskCompletionSource();
        app.On<DiscoverListening>((_, e) => { if (e.Data.Port == port) listening.TrySetResult(); });
        app.Get<IConfig4<IDiscover.Model>>().Save(app, new IDiscover.Model { ListenPort = port, Enable = true });
        await listening.Task.WaitAsync(Bound);
        return (app, port, type);
    }

    static Task Send(UdpClient udp, ushort port, string json)
        => udp.SendAsync(json.BYTE(), new IPEndPoint(IPAddress.Loopback, port)).AsTask();

    [Fact]
    public async Task Discover_RepliesOverUdpToAProbeOfASearchedType_AndDropsOtherTypes()
    {
        var (app, port, type) = await Listening();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        await Send(udp, port, "{\"type\":\"unknown\"}");
        await Send(udp, port, "{}");
        await Send(udp, port, $"{{\"type\":\"{type}\"}}");
        var got = await udp.ReceiveAsync().WaitAsync(Bound);

        var reply = got.Buffer.UTF8().Deserialize2<IDiscover.Reply>(JSON.Format);
        Assert.Equal(type, reply?.service_type);
        Assert.Equal((ushort)8080, reply?.service_port);
        Composition.End(app);
    }

    [Fact]
    public async Task Discover_Disabled_ClosesTheListener_AndFreesThePort()
    {
        var (app, port, type) = await Listening();
        var closed = new TaskCompletionSource();
        app.On<DiscoverClosed>((_, _) => closed.TrySetResult());

        app.Get<IConfig4<IDiscover.Model>>().Save(app, new IDiscover.Model { ListenPort = port, Enable = false });
        await closed.Task.WaitAsync(Bound);

        // The port binds again only once the listener let it go.
        for (var i = 0; ; i++)
        {
            try
            {
                using var again = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                break;
            }
            catch (SocketException) when (i < 100)
            {
                await Task.Delay(20);
            }
        }
    }
}
