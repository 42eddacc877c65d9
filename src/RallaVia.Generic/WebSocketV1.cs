/*
 * WebSocketV1 hands out a client that keeps a websocket session going for its owning WebSocket.
 * Each loop pass makes a fresh ClientWebSocket, connects to the URI from the Connection delegate,
 * and passes each complete text message to Received until cancellation or the socket leaves Open.
 * It then closes the socket, waits 30 seconds and lets IContext.Loop run the pass again. A failing
 * pass goes to LoopFail, which reports the exception by type and waits a jittered RetryDelay.
 */
namespace RallaVia.Generic;

using Socket = System.Net.WebSockets.ClientWebSocket;

internal record WebSocketV1 : WebSocket.IControl {
    private record SimpleClient(WebSocket Self) : WebSocket.ISimple {
        private static async Task<Stream> Read(Socket ws, CancellationToken o) {
            // Messages longer than the 1024-byte buffer arrive in pieces that are appended until
            // EndOfMessage, so a 3000-byte message takes three receives of 1024, 1024 and 952
            // bytes.
            var arr = Socket.CreateClientBuffer(1024, 1024);
            MemoryStream mem = new(1024);

            var res = await ws.ReceiveAsync(arr, o);
            while (true) {
                mem.Write(arr.ToArray(), arr.Offset, res.Count);
                if (res.EndOfMessage) break;
                res = await ws.ReceiveAsync(arr, o);
            } // => We read all the content of the message...

            mem.Seek(0, SeekOrigin.Begin); // => Rewind the memory back to the start
            return mem;
        }

        private static async Task<Stream> Read(Socket ws, IContext o) =>
            await Read(ws, o.Cancellation());

        /*==============================*/
        public async Task Connect(Socket ws, IContext o, UriBuilder api) =>
            await Connect(ws, o, api.Uri);

        public async Task Connect(Socket ws, IContext o, Uri url) {
            // A context that is already cancelled stops here, before any connect attempt and
            // before Connected is raised.
            if (o.Cancelled()) throw new OperationCanceledException();
            await ws.ConnectAsync(url, o.Cancellation());
            Self.Connected?.Invoke();
        }

        public async Task Close(Socket ws) {
            try {
                // Disconnected still fires from the finally block on this early return, so
                // listeners see it once per Close call.
                if (ws.State != System.Net.WebSockets.WebSocketState.Open) return; // It's already closed
                Self.Disconnecting?.Invoke();
                await ws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, statusDescription: null, default);
            } catch (OperationCanceledException) { }
            catch (Exception e) { Self.Unexpected?.Invoke(e); }
            finally { Self.Disconnected?.Invoke(); }
        } // => So we don't have to deal with that shiz...

        public async Task Recv(Socket ws, IContext o) {
            while (!o.Cancelled() && ws.State == System.Net.WebSockets.WebSocketState.Open) {
                using var mem = await Read(ws, o);
                using StreamReader r = new(mem, System.Text.Encoding.UTF8);
                var str = r.ReadToEnd();
                // Zero-length messages are skipped and never raise Received.
                if (string.IsNullOrEmpty(str)) continue;
                Self.Received?.Invoke(str);
            }

        } // => Keep this thing active...

        public async Task Loop(IContext o, WebSocket.ISimple.Connection conn) =>
            await o.Loop(() => LoopTask(o, conn), ex => LoopFail(o, ex));

        /*==============================*/

        private async Task LoopTask(IContext o, WebSocket.ISimple.Connection conn) {
            using Socket ws = new();
            Self.Connecting?.Invoke();
            await Connect(ws, o, await conn());
            await Recv(ws, o);
            await Close(ws); /* =>Ignore Error */
            // This pause only runs after a pass ends without an exception; failures take
            // LoopFail's jittered wait instead.
            await o.Wait(TimeSpan.FromSeconds(30)); /*Wait and Reconnect*/
        }

        private async Task LoopFail(IContext o, Exception ex) {
            Self.Disconnected?.Invoke();                 /* Notify*/
            Emit(this, ex);
            TimeSpan wait = Format.Jitter(Self.RetryDelay, TimeSpan.FromSeconds(1)); /*Jitter*/
            Self.Retrying?.Invoke(wait);
            await o.Wait(wait);
        }

        private static void Emit(SimpleClient sc, Exception ex) {
            // Unreachable and OperationFailed each have their own event; any other exception type
            // goes to Unexpected.
            switch (ex) {
                case Unreachable unreachable: sc.Self.Unreached?.Invoke(unreachable); break;
                case OperationFailed fail: sc.Self.Failed?.Invoke(fail); break;
                default: sc.Self.Unexpected?.Invoke(ex); break;
            }
        }

    }

    /// <summary>
    /// Each call returns a new client bound to the given WebSocket, whose event handlers it raises.
    /// </summary>
    public WebSocket.ISimple Client(WebSocket a) => new SimpleClient(a);
} // => RallaVia.WebSocket => V1
