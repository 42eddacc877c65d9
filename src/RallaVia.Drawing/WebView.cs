using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace RallaVia.Drawing
{
    /// <summary>
    /// A web page in a block (WebView2): opened by address or from its text once loaded, in the one
    /// browser environment of the app (Lib). The app's SRC folder and the folders of the files a page
    /// shows are served under local host names, and the page's messages ({"Type": ...}) go to
    /// EventReceived.
    /// </summary>
    internal class WebView : Microsoft.Web.WebView2.Wpf.WebView2
    {
        public record LibPKG() : Software(Software.PKG.WebView, CoreWebView2Environment.GetAvailableBrowserVersionString())
        {
            public readonly IContext.LazyLoad<Task<CoreWebView2Environment>> Core = new(o =>
                CoreWebView2Environment.CreateAsync(null, Path.Combine(o.Home(IExpress.VAR).FullName, "WebView2")));
        }

        /// <summary>
        /// Throws when no WebView2 runtime is installed.
        /// </summary>
        public static readonly IContext.LazyLoad<LibPKG> Lib = new(o =>
        {
            var lib = new LibPKG() { Arch = Software.Kind.X64.Key };
            o.Emit(new SoftwareFound(lib));
            return lib;
        });

        public record VirtualHost(string Name)
        {
            public static readonly VirtualHost SRC = new("src.rallavia.local");

            public Uri With(string name) => new($"https://{Name}/{Uri.EscapeDataString(name)}");
        }

        /// <summary>
        /// Folder → host name of the files handed out by Url.
        /// </summary>
        static readonly ConcurrentDictionary<string, VirtualHost> Hosts = new();

        public static Uri Url(FileInfo file)
            => Hosts.GetOrAdd(file.DirectoryName!, _ => new VirtualHost($"file{Hosts.Count}.rallavia.local")).With(file.Name);

        public record Event(string Type);

        public IContext? EventContext { get; set; }
        public object? PlayControl { get; set; }
        public Action<object, CoreWebView2NavigationCompletedEventArgs>? NavigationSuccessful { get; set; }
        public Action<object, Event>? EventReceived { get; set; }

        public WebView(Uri url) : this(view => view.Source = url) { }

        public WebView(string html) : this(view => view.NavigateToString(html)) { }

        WebView(Action<WebView> open)
        {
            Loaded += async (_, _) =>
            {
                if (CoreWebView2 is not null || EventContext is not IContext o) return;
                try
                {
                    await EnsureCoreWebView2Async(await Lib.Load(o).Core.Load(o));
                    CoreWebView2.SetVirtualHostNameToFolderMapping(VirtualHost.SRC.Name, o.Home(IExpress.SRC).FullName, CoreWebView2HostResourceAccessKind.Allow);
                    foreach (var (folder, host) in Hosts)
                        CoreWebView2.SetVirtualHostNameToFolderMapping(host.Name, folder, CoreWebView2HostResourceAccessKind.Allow);
                    open(this);
                }
                catch (Exception e)
                {
                    o.Cancel(e);
                }
            };
            NavigationCompleted += (a, e) =>
            {
                if (e.IsSuccess) NavigationSuccessful?.Invoke(a!, e);
            };
            WebMessageReceived += (a, e) =>
            {
                if (JsonSerializer.Deserialize<Event>(e.WebMessageAsJson) is { Type: not null } ev) EventReceived?.Invoke(a!, ev);
            };
        }

        /// <summary>
        /// Browser and Url media: the page at the media's address.
        /// </summary>
        public record DrawContext(View View, Program.IContent Play) : Render.IContent<Program.IMedia>
        {
            public Task Paint(IContext o, Program.IMedia media)
            {
                var url = media.Uri ?? Format.Url(media.Schema.content, UriKind.Absolute)
                    ?? throw new InvalidFormat(o) { Detail = "empty url to browse" };
                return View.Draw(o, canvas => Common.Draw(canvas, new WebView(url) { EventContext = o }));
            }
        }

        /// <summary>
        /// Zip media: an HTML package, unpacked once into a folder beside its file, whose index page
        /// is shown.
        /// </summary>
        public record ZipContext(View View, Program.IContent Play) : Render.IContent<Program.IMedia>
        {
            public Task Paint(IContext o, Program.IMedia media)
            {
                var zip = new FileInfo(media.Uri?.LocalPath ?? throw new NotFound(o) { Detail = "package not found" });
                var dir = new DirectoryInfo(Path.ChangeExtension(zip.FullName, null));
                if (!dir.Exists) Format.Unzip(zip, dir);
                var index = dir.EnumerateFiles("index.htm*", SearchOption.AllDirectories).FirstOrDefault()
                    ?? throw new NotFound(o) { Detail = "no index page in the package" };
                return View.Draw(o, canvas => Common.Draw(canvas, new WebView(Url(index)) { EventContext = o }));
            }
        }
    }
}
