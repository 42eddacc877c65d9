/*
 * Shows a PDF media item in an embedded web page. The viewer's files are unpacked from assembly
 * resources once, and each paint opens a WebView on the bundled HTML, then calls the page's open()
 * script with the file URL, the block size and the page count. A DispatcherTimer calls elem.down()
 * at the playlist's frequency; it starts only after navigation completes and stops when the view
 * unloads. Block actions for next, previous and first page run their own scripts and pause the
 * timer meanwhile. A DocumentEnded event from the page, or a failure to open, cancels the context.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RallaVia.Drawing
{
    internal partial record PDF
    {
        /// <summary>
        /// The viewer is unpacked once per process, whatever context the first caller passes.
        /// </summary>
        public static readonly IContext.LazyLoad<PDF> Lib = new(o =>
        {
            var dirInfo = o.Home(IExpress.SRC);
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.Stream("Component.Render.Draw.PDF.zip");
            if (stream is not null)
                stream.Unzip(dirInfo);
            // VERSION comes with the archive; without one the viewer page has no version.
            var version = stream is null ? null : File.ReadAllText(Path.Combine(dirInfo.FullName, "VERSION"));
            // A missing page resource leaves Html empty rather than failing the load.
            var html = assembly.Stream("Component.Render.Draw.PDF.html")?.String() ?? string.Empty;
            return new PDF { Version = version, Dir = dirInfo.FullName, Html = html };
        });

        public record DrawContext(View View, Program.IContent Play) : Render.IContent<Program.IMedia>
        {
            public async Task Paint(IContext o, Program.IMedia media)
            {
                var freq = Play.Frequency();
                var file = o.Service<IRepo.Media>().Find(o, media.Schema);
                var url = WebView.Url(file.Info);
                var lib = Lib.Load(o);
                // fullfill is false only when stretch is 2, so a stretch of 0 or 1 sends true.
                var jsDoc = new JsonObject { { "fullfill", Play.Schema.stretch != 2 }, { "url", url.ToString() }, { "h", View.Block.Schema.height }, { "w", View.Block.Schema.width }, { "pages", media.Schema.page_count } };
                var open = $"open({jsDoc.ToJsonString()});";
                void Draw(Canvas canvas)
                {
                    var view = new WebView(lib.Html) { EventContext = o };
                    view.NavigationSuccessful = async (a, e) =>
                    {
                        try
                        {
                            // This runs only after the page has loaded, so open() is defined. A
                            // failure here cancels the whole context, unlike timer errors, which
                            // are only emitted.
                            await view.ExecuteScriptAsync(open);
                        }
                        catch (OperationCanceledException) { o.Cancel(); }
                        catch (Exception ex) { o.Cancel(ex); }
                    };
                    view.EventReceived = (a, e) =>
                    {
                        if (e.Type == "DocumentEnded")
                            o.Cancel();
                    };
                    DispatcherTimer timer = new() { Interval = freq };
                    view.NavigationCompleted += (a, e) => timer.Start();
                    view.Unloaded += (a, e) => timer.Stop();
                    timer.Tick += async (a, e) =>
                    {
                        // Ticks after cancellation do nothing, though the timer keeps running
                        // until the view unloads.
                        if (o.Cancelled()) return;
                        try
                        {
                            await view.ExecuteScriptAsync("elem.down();");
                        }
                        catch (Exception ex) { o.Emit(ex); }
                    };

                    Task Exec(string script)
                    {
                        return WPF.Draw(o, async () =>
                        {
                            try
                            {
                                // Stopping and restarting resets the interval, so a manual page
                                // turn gets a full period before the next automatic scroll. The
                                // finally block restarts the timer even if the script throws.
                                timer.Stop();
                                await view.ExecuteScriptAsync(script);
                            }
                            finally
                            {
                                timer.Start();
                            }
                        });
                    }
                    // Blocks with any other action keep their existing Execute handler.
                    foreach (var i in View.Block.Then)
                        if (i.Schema.todo.action == "PlayNextPage")
                            i.Execute = async (o, triger) => await Exec("elem.next();");
                        else if (i.Schema.todo.action == "PlayPrevPage")
                            i.Execute = async (o, triger) => await Exec("elem.prev();");
                        else if (i.Schema.todo.action == "PlayFirstPage")
                            i.Execute = async (o, triger) => await Exec("elem.goto(0);");
                    Common.Draw(canvas, view);
                }
                await View.Draw(o, Draw);
            }
        }
    }
}
