/*
 * Hosts a YouTube player page in WebView2 and drives it from media items. Lib writes an embedded
 * HTML player into the PDF library's directory and announces it through a SoftwareFound event,
 * with a virtual-host URL. Connection turns the media URL and play settings into a JSON parameter
 * object. Paint gets a WebView for the canvas and runs a play(...) script built from that JSON,
 * either at once or after navigation succeeds. It also keeps mute in sync with volume changes and
 * maps player events to cancellations with HTTP-style status codes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Reflection;

namespace RallaVia.Drawing
{
    record Youtube(Uri Url) : Software("youtube", default)
    {
        // @clickable: from screen, clickable via touch screen
        // @shuffle: playlist
        public static readonly IContext.LazyLoad<Youtube> Lib = new IContext.LazyLoad<Youtube>(o => {
            var pdf = RallaVia.Drawing.PDF.Lib.Load(o); string name = $"play.yt.html";
            // generate play.yt.html
            using var stream = File.Create(Path.Combine(pdf.Dir, name));
            using var resource = Format.Stream(Assembly.GetExecutingAssembly(), "Component.Draw.Youtube.html");
            // If the resource is not found, the null-conditional copy leaves an empty page file
            // behind.
            resource?.CopyTo(stream); stream.Flush();
            var lib = new Youtube(WebView.VirtualHost.SRC.With(name));
            o.Emit(new SoftwareFound(lib)); return lib;
        });

        public record DrawContext(View View, Program.IContent Play) : Render.IContent<Program.IMedia>
        {
            public JsonObject Connection(IContext o, Program.IMedia media)
            {
                var _clickable = o.Get(Variable.RALLAVIA_WEBYTPLAYERCLICKABLE);
                // An unset variable gives null, and clickable is only added to the JSON on an
                // explicit true value.
                var clickable = _clickable == null ? null : (bool?)Format.Bool(_clickable);
                var url = new UriBuilder(media.Schema.content ?? string.Empty);
                var param = HttpUtility.ParseQueryString(url.Query);
                // Without a "v" query parameter, the last path segment is used as the video id;
                // for example, a path of "/embed/abc" gives "abc".
                var vid = param.Get("v") ?? Path.GetFileName(url.Path);
                var list = param.Get("list");
                // https://developers.google.com/youtube/player_parameters?hl=en
                var json = new JsonObject
                {
                    { "video", vid },
                    { "evid", o.Event.Id.N },
                    { "height", View.Block.Schema.height },
                    { "width", View.Block.Schema.width },
                    { "volume", Play.Volume.Level },
                    { "mute", Play.Volume.Muted },
                };
                if (list != null)
                {
                    // The playlist index is passed through as a string and defaults to "0".
                    var index = param.Get("index") ?? "0";
                    json.Add("index", index);
                    json.Add("list", list);
                    json.Add("listType", "playlist");
                }
                // Shuffle is matched case-insensitively against "true", so "True" also enables it.
                if (media.Schema.argument?.TryGetValue("shuffle", out var shuffle) ?? false)
                    if (shuffle?.ToString()?.ToLower() == "true")
                        json.Add("shuffle", "1");
                // A duration of -1 makes the player loop, while 0 makes the StreamEnded handler
                // below end the play.
                if (Play.Schema.duration == -1)
                    json.Add("loop", 1); // repeat playlist
                if (clickable == true)
                    json.Add("clickable", 1);
                return json;
            }
            public Task Paint(IContext o, Program.IMedia media)
            {
                var lib = Youtube.Lib.Load(o);
                var json = Connection(o, media);
                var play = $"play({json.ToJsonString(null)});";
                return View.Draw(o, canvas =>
                {
                    var view = Common.Prev(canvas, () => new WebView(lib.Url));
                    view.EventContext = o;
                    // A set PlayControl means the page has already loaded, so the script runs
                    // directly. Otherwise resetting Source starts a navigation, and
                    // NavigationSuccessful sends the script.
                    if (view.PlayControl is PlayControl) view.ExecuteScriptAsync(play);
                    else if (view.Source is not null) view.Source = lib.Url;

                    // The view stays muted when either the play item or the view's current volume
                    // says muted.
                    View.VolumeChanged(o, volume => view.CoreWebView2.IsMuted = Play.Volume.Muted || (volume?.Muted ?? false));
                    view.NavigationSuccessful = async (_, _) =>
                    {
                        try
                        {
                            var volume = View.AudioVolume();
                            view.CoreWebView2.IsMuted = Play.Volume.Muted || (volume?.Muted ?? false);
                            // https://stackoverflow.com/questions/75842446/window-object-isnt-exposed-on-page-in-webview2/75843109#75843109
                            view.PlayControl = new PlayControl();
                            await view.ExecuteScriptAsync(play);
                        }
                        catch (Exception e) { o.Cancel(e); }
                    };

                    view.EventReceived = (_, e) =>
                    {
                        // Events that arrive after cancellation are dropped, so one failure cannot
                        // be reported twice.
                        if (o.Cancelled()) return;
                        if (e.Type == "StreamEnded" && Play.Schema.duration == 0) { o.Cancel(); return; }
                        if (e.Type == "PlayerError") { o.Cancel(new OperationFailed(o, 500, "OperationFailed") { Detail = "Unexpect error during setup player" }); return; }
                        if (e.Type == "VideoNotAllowed") { o.Cancel(new Forbidden(o, 403) { Detail = e.Type }); return; }
                        if (e.Type == "VideoNotFound") { o.Cancel(new NotFound(o, 404) { Detail = e.Type }); return; }
                        if (e.Type == "InvalidVideoId") { o.Cancel(new NotFound(o, 404) { Detail = e.Type }); return; }
                        // Contains matches any event type that includes StreamError, not just one
                        // exact name.
                        if (e.Type.Contains("StreamError")) { o.Cancel(new OperationFailed(o, 500, "OperationFailed") { Detail = "Fail to play video" }); return; }
                        if (e.Type == "HTML5NotSupported") { o.Cancel(new NotAvailable(o, 409) { Detail = e.Type }); return; }
                        // Clicks inside the player are forwarded only when the block is marked
                        // clickable.
                        if (e.Type == "BlockClicked" && View.Block.Clickable) View.Block.Click(o);
                    };
                    Common.Draw(canvas, view);
                });
            }
        }

        /// <summary>
        /// Has no members; it only serves as a marker that the player page is ready.
        /// </summary>
        record PlayControl
        {
        }
    }
    internal class HRESULT : OperationFailed
    {
        /// <summary>
        /// Turns the exception into its HRESULT text, with leading and trailing line breaks
        /// trimmed, as the detail of a 500.
        /// </summary>
        public HRESULT(IContext o, Exception e) : base(o, 500, "OperationFailed") { var result = Vanara.PInvoke.HRESULT.FromException(e); Detail = result.ToString().Trim('\r', '\n'); }
    }
}
