/*
 * Answers UDP discovery probes with replies from handlers registered per probe type. Setup ties
 * config updates to Listen, which starts or restarts the receive loop, and to Final, which stops
 * it. Both share the Running context under lock(this). Each received datagram is read as a JSON
 * probe. If a probe's type has handlers, each handler's reply is serialized and sent back to the
 * sender.
 */
using System.Net;
using System.Net.Sockets;

namespace RallaVia.Discover;

internal record V4: IDiscover, IComponent, IFinalize
{
    public enum WSAErrorCode
    {
        WSA_OPERATION_ABORTED = 995,
    }
    public IContext? Running;
    /// <summary>
    /// One probe type may collect several handlers, and each of them answers the same probe.
    /// </summary>
    readonly Dictionary<string, List<IDiscover.Handler>> Dict = new();

    public void Search(string type, IDiscover.Handler cb)
    {
        lock (this)
        {
            if (!Dict.ContainsKey(type))
                Dict[type] = new();
            Dict[type].Add(cb);
        }
        
    }
    public Task Listen(IContext o, IDiscover.Model conf)
    {
        IContext running;
        lock (this)
        {
            // Cancelling the earlier context ends the previous listen loop, so a config update
            // restarts it instead of adding a second one.
            Running?.Cancel();
            running = Running = o.Context();
        }

        // Loop reruns the body after any failure, binding a fresh UdpClient each round until
        // the context made here is cancelled.
        return Loop(running, async o => {
            var port = conf.ListenPort;
            // A bind failure throws into Loop, which emits the error and reruns this body.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            try
            {
                o.Emit(new DiscoverListening(port));
				while (o.Cancelled() is false)
				{
					var req = await udp.ReceiveAsync(o.Cancellation());
					string json = req.Buffer.UTF8();
					var probe = json.Deserialize2<IDiscover.Probe>(JSON.Format);

					// Probes that are null, have no type or have an unregistered type are dropped
					// without a reply.
					if (!string.IsNullOrEmpty(probe?.type)
						&& Dict.TryGetValue(probe.type, out var cbs))
					{
						o.Emit(new DiscoverProbed(probe, req.RemoteEndPoint.ToString()));
						// Handlers run one after another, and each sends its own reply datagram.
						foreach (var cb in cbs)
							await o.Then(async () => {
								var reply = await cb(o, probe);
								await udp.SendAsync(
                                    Format.Serialize2(reply, JSON.Format).BYTE(),
									req.RemoteEndPoint, o.Cancellation());
								o.Emit(new DiscoverReplied(reply));
							});
					}
				}
			}
			finally
			{
				udp?.Dispose();
			}
		});
    }

    public Task Final(IContext o)
    {
        lock (this)
        {
            // Only a running listener emits DiscoverClosed, so repeated calls do nothing.
            if (Running is not null)
            {
                Running.Cancel();
                Running = null;
                o.Emit(new DiscoverClosed());
            }
            return Task.CompletedTask;
        }
    }

	public void Setup(IExpress app)
	{
		var conf = app.Service<IConfig4>();
		app.Use(conf.JSON<IDiscover.Model>("DiscoverConfig"));

		app.On<ClientInitializing>((_, e) => {
			var c = app.Context<ClientInitializing>(e);
			var d = c.Service<IConfig4<IDiscover.Model>>();
			// Seeds a default model for a client that has none.
			if (d.Find(c) is null)
				d.Save(c, new());
		});

		app.On<Config4Updated<IDiscover.Model>>((_, e) => {
			var next = e.Data.Next;
			// A missing model, or Enable not true, stops listening. Otherwise each update restarts
			// Listen with the new settings.
			if (next?.Enable != true)
				return Final(app.Context<Config4Updated<IDiscover.Model>>(e));
			else
				return Listen(app.Context<Config4Updated<IDiscover.Model>>(e), next);
		});
    }

    static async Task Loop(IContext o, Func<IContext, Task> cb)
    {
        // Cancellation and aborted receives retry quietly. Other errors are emitted and the body
        // reruns until the context is cancelled.
        while (o.Cancelled() is false)
            try { await cb(o); }
            catch (OperationCanceledException) { }
            catch (SocketException e) {
                if (e.ErrorCode is (int)WSAErrorCode.WSA_OPERATION_ABORTED)
                    continue;
                o.Emit(e);
            }
            catch (Exception e) { o.Emit(e); }
    }
} 
