using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RallaVia.WPF
{
    internal partial record PDF
    {
        public static Lazy<Task<PDF>> LazyLib = new();

        public static Task<PDF> Lib(IContext o)
        {
            static async Task<PDF> Init(IContext o)
            {
                // Nothing here really awaits, so the unpacking runs on the first caller's thread.
                await Task.CompletedTask;
                var dirInfo = o.Home(IExpress.SRC);
                var assembly = Assembly.GetExecutingAssembly();
                using var stream = assembly.Stream("Component.Render.Draw.PDF.zip");
                if (stream is not null)
                    stream.Unzip(dirInfo);
                // This reads VERSION even when no archive was bundled, so the directory must
                // already hold it.
                var version = File.ReadAllText(Path.Combine(dirInfo.FullName, "VERSION"));
                var html = assembly.Stream("Component.Render.Draw.PDF.html")?.String() ?? string.Empty;
                return new PDF { Version = version, Dir = dirInfo.FullName, Html = html };
            }
            // Once a value exists, every later call gets the same task, whatever context it
            // passes, so the viewer is unpacked once per process.
            if (!LazyLib.IsValueCreated)
                LazyLib = new Lazy<Task<PDF>>(() => Init(o));
            return LazyLib.Value;
        }

        public record DrawContext(V4.View View, IProgram.Skd.Playitem Play) : IDrawContext<IProgram.Skd.Media>
        {
            public async Task Paint(IContext o, IProgram.Skd.Media media)
            {
                // Falls back to one scroll step every 10 seconds when the playitem sets no
                // frequency.
                var freq = TimeSpan.FromSeconds(Play.Frequency() ?? 10);
                var file = o.Service<IRepo.Media>().Find(o, media);
                var url = WebView.Url(file.Info);
                var lib = await Lib(o);
                // Fills the region unless stretch is 2.
                var jsDoc = new JsonObject { { "fullfill", Play.stretch != 2 }, { "url", url.ToString() }, { "h", View.Data.height }, { "w", View.Data.width } };
                var conn = $"open({jsDoc.ToJsonString()});";
                void Draw(Canvas canvas)
                {
                    var view = new WebView(lib.Html) { EventContext = o };
                    view.NavigationSuccessful = async (a, e) =>
                    {
                        try
                        {
                            await view.ExecuteScriptAsync(conn);
                        }
                        catch (OperationCanceledException) { o.Cancel(); }
                        catch (Exception ex) { o.Cancel(ex); }
                    };
                    view.EventReceived = (a, e) =>
                    {
                        // The end of the document ends playback of this item.
                        if (e.Type == "DocumentEnded")
                            o.Cancel();
                    };
                    DispatcherTimer timer = new() { Interval = freq };
                    // Scrolling begins only after the page has loaded, and stops once the view
                    // leaves the tree.
                    view.NavigationCompleted += (a, e) => timer.Start();
                    view.Unloaded += (a, e) => timer.Stop();
                    timer.Tick += async (a, e) =>
                    {
                        if (o.Cancelled()) return;
                        try
                        {
                            await view.ExecuteScriptAsync("elem.down();");
                        }
                        catch (Exception ex) { o.Emit(ex); }
                    };

                    Task Exec(string script)
                    {
                        return View.Layer.Render.Draw(o, async () =>
                        {
                            try
                            {
                                // Pausing the timer keeps a scroll tick out of the page change,
                                // and restarting it gives the new page a full interval.
                                timer.Stop();
                                await view.ExecuteScriptAsync(script);
                            }
                            finally
                            {
                                timer.Start();
                            }
                        });
                    }
                    // Actions other than these three are left unchanged.
                    foreach (var i in View.Data.Then)
                        if (i.todo.action == IProgram.Skd.Interaction.PlayNextPage)
                            i.Execute = async (o, triger) => await Exec("elem.next();");
                        else if (i.todo.action == IProgram.Skd.Interaction.PlayPrevPage)
                            i.Execute = async (o, triger) => await Exec("elem.prev();");
                        else if (i.todo.action == IProgram.Skd.Interaction.PlayFirstPage)
                            i.Execute = async (o, triger) => await Exec("elem.goto(0);");
                    Common.Draw(canvas, view);
                }
                await View.Draw(o, Draw);
            }
        }
    }
}
