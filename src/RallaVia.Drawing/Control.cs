/*
 * Hosts the rendering surface for the main application window. One shared Canvas is handed to
 * every draw callback, scenes are created and cached per program element, and the window is shown
 * or hidden as device configuration changes. Setup must run once to register software packages and
 * subscribe the event and command handlers that drive Stop, Show, Hide, cursor and topmost
 * settings, location updates, player kind and volume state. Scenes built by Find live in Dict and
 * receive location updates, while those built by Show live in List. Both lookups match on the
 * element's hash code, so elements with equal hashes share one scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RallaVia.Drawing
{
    using static IBackend4;
    using Microsoft.Web.WebView2.Core;
    using System.Diagnostics;
    using Web;
    using Command;
    using Program;
    using static WPF;

    record Control(
        Application Self
    ) : IComponent, Render.IControl
    {
        public event EventHandler? VolumeChanged;

        /// <summary>
        /// Both atomics start empty and are filled only by the speech and device-attribute handlers
        /// in Setup.
        /// </summary>
        public readonly IContext.Atomic<Volume> AudioVolume = new(null);
        public readonly IContext.Atomic<string> PlayerKind = new IContext.Atomic<string>(null);
        public readonly IList<Scene> List = new List<Scene>();
        /// <summary>
        /// Keyed by the program element's hash code, not by the element itself.
        /// </summary>
        public readonly Dictionary<int, Scene> Dict = new Dictionary<int, Scene>(2);
        public readonly Canvas Canvas = new();

        public Render.IElement Find(IElement prog)
        {
            // Dict is searched first, then List. A popup already made by Show for the same element
            // is therefore returned here instead of a new Panel.
            if (Dict.TryGetValue(prog.GetHashCode(), out var s)) return s;

            s = List.FirstOrDefault(item => item.Self.GetHashCode() == prog.GetHashCode());

            if (s != null) return s;

            // LocationChanged is created up front so the organization handler in Setup can emit to
            // every cached panel without a null check failing.
            s = new Panel(this, prog)
            {
                LocationChanged = new()
            };

            Dict.Add(prog.GetHashCode(), s);

            return s;
        }

        public Render.IElement Show(IElement a)
        {
            // Only List is searched here. A Panel cached in Dict for the same element is not
            // reused, so a new Popup is made.
            var s = List.FirstOrDefault(p => p.Self.GetHashCode() == a.GetHashCode());

            if (s != null) return s;

            s = new Popup(this, a);

            List.Add(s);

            return s;
        }

        public UIElement? Prev(UIElement elem)
        {
            // IndexOf returns -1 for an element not on the canvas, which falls through to null.
            // With children [A, B, C], Prev(A) is B, while Prev(B) and Prev(C) are null.
            var i = Canvas.Children.IndexOf(elem);

            //Current content is at top
            if (i == 0)
            {
                if (Canvas.Children.Count >= 2) return Canvas.Children[1];

                return null;
            }

            //there might be image underneath this one.
            return null;
        }


        public Task Draw(IContext o, Func<Canvas, Task> cb)
            => WPF.Draw(o, (Window _) => cb(Canvas));

        public Task Draw(IContext o, Action<Canvas> cb)
            => Draw(o, (Canvas a) =>
            {
                cb(a);
                return Task.CompletedTask;
            });

        public Task Stop(IContext o)
            => Draw(o, (Canvas a) =>
            {
                a.Children.Clear();
            });

        public Task Show(IContext o) => WPF.Draw(o, () =>
        {
            var window = Self.MainWindow;
            // Returning early when already visible means RenderEnabled is emitted only on an
            // actual hidden-to-visible transition.
            if (window!.Visibility == Visibility.Visible) return; 
            window!.Visibility = Visibility.Visible;
            o.Emit<RenderEnabled>(new());
        });

        public Task Hide(IContext o) => WPF.Draw(o, () =>
        {
            var window = Self.MainWindow;
            if (window!.Visibility != Visibility.Visible) return;
            window!.Visibility = Visibility.Hidden;
            // Content is dropped on hide, so showing again starts from an empty canvas.
            Canvas.Children.Clear();
            o.Emit<RenderDisabled>(new RenderDisabled(null));
        });

        /// <summary>
        /// Holds what is shown until o ends (a pause).
        /// </summary>
        public Task Lock(IContext o) => o.Wait();

        static void Setup(IExpress app, Web.IListen http)
        {
        }


        public void Setup(IExpress app)
        {
            Setup(app, app.Get<Web.IListen>());

            var soft = app.Get<Software.IControl>();

            // Each package is registered with the software controller together with its library
            // type.
            soft.Search<VLC>(Software.PKG.VLC, VLC.Lib);
            soft.Search<PDF>(Software.PKG.PDFjs, PDF.Lib);
            soft.Search<KLite>(Software.PKG.KLite, KLite.Lib);

            soft.Search<WebView.LibPKG>(Software.PKG.WebView, WebView.Lib);

            // A stopped program clears everything from the shared canvas.
            app.On(async (object? a, CloudEvent<ProgramStopped> e) =>
            {
                var o = app.Context(e);
                await Stop(o);
            });

            app.On(async (object? a, CloudEvent<ConfigUpdated<DevicePreference>> e) =>
            {
                var o = app.Context(e);
                var (prev, next) = (e.Data.Prev, e.Data.Next);
                await WPF.Draw(o, () =>
                {
                    // Only changed settings are applied. A missing preference counts as false, so
                    // prev HideCursor true and next null restores the default cursor.
                    if (next?.HideCursor != prev?.HideCursor)
                    {
                        var hideCursor = next?.HideCursor ?? false;
                        this.Canvas.Cursor = hideCursor ? Cursors.None : null;
                    }

                    if (next?.ShowTopmost != prev?.ShowTopmost)
                    {
                        var showTopmost = next?.ShowTopmost ?? false;

                        Self.MainWindow!.Topmost = showTopmost;
                    }
                });
            });

            app.On((object? a, CloudEvent<ConfigUpdated<ApiV3EdgeDevOrganization>> e) =>
            {
                // Only panels created by Find are notified; popups held in List are not.
                foreach (var item in Dict.Values)
                    item.LocationChanged?.Emit(e.Data);
            });


            app.On(async (object? a, CloudEvent<ConfigUpdated<ApiV3EdgeDevAttribute>> e) =>
            {
                var o = app.Context(e);
                var s = e.Data.Next;
                
                // Rendering stays on unless disable_rendering is exactly true, so a null attribute
                // or null flag shows the window.
                if (s?.disable_rendering != true)
                    await Show(o);
                else
                    await Hide(o);
            });


            // A second handler for the same event records the configured player kind, including
            // null when the attribute is absent.
            app.On((object? a, CloudEvent<ConfigUpdated<ApiV3EdgeDevAttribute>> e) =>
            {
                var s = e.Data.Next;
                this.PlayerKind.Set(s?.video_player);

            });

            app.On((object? a, CloudEvent<ClientInitializing> e) =>
            {
                var o = app.Context(e);
                var cfg = o.Cfg<ApiV3EdgeDevAttribute>();
                // Looks up the device-attribute config as the client initializes.
                cfg.Find(o);
            });


            app.Get<Command.IControl>().Handle(IBackend4.ApiV3MQTTDevCommand.ClearBrowserCache, async (IContext o, IBackend4.ApiV3MQTTDevCommand cmd) => await WPF.Draw(o, async () =>
            {
                var wlib = WebView.Lib.Load(o);
                var coreEnv = await wlib.Core.Load(o);
                // A controller on the main window is created only to reach its profile, which
                // holds the browsing data being cleared, and is closed once it is cleared.
                var coreOptions = coreEnv.CreateCoreWebView2ControllerOptions();

                var interop = new System.Windows.Interop.WindowInteropHelper(Self!.MainWindow);
                var coreCtl = await coreEnv.CreateCoreWebView2ControllerAsync(interop.Handle, coreOptions);

                await coreCtl.CoreWebView2.Profile.ClearBrowsingDataAsync();
                coreCtl.Close();
                // The event is emitted only after the clear completes and the controller is
                // closed.
                o.Emit<BrowserCleared>(new());
            }));



            app.Get<Command.IControl>().Handle(IBackend4.ApiV3MQTTDevCommand.RestartWebviewGraphicProcess, (IContext o, IBackend4.ApiV3MQTTDevCommand cmd) => WPF.Draw(o, async () =>
            {


                var wlib = WebView.Lib.Load(o);
                var core = await wlib.Core.Load(o);

                var procInfos = core.GetProcessInfos();
                // Only GPU-kind processes of the WebView2 environment are killed. The using
                // disposes each Process handle after the kill.
                foreach (var proc in procInfos.Where(proc => proc.Kind == CoreWebView2ProcessKind.Gpu))
                {
                    using var pc = Process.GetProcessById(proc.ProcessId);
                    pc.Kill();
                }
            }));

            app.On((object? a, CloudEvent<SpeechUnfocused> e) =>
            {
                // The flag is false here and true on focus, with the second value 100 in both
                // cases. VolumeChanged then tells listeners to re-read AudioVolume.
                AudioVolume.Set(new(false, 100));
                this.VolumeChanged?.Invoke(this, EventArgs.Empty);
            });

            app.On((object? a, CloudEvent<SpeechFocused> e) =>
            {
                AudioVolume.Set(new(true, 100));
                this.VolumeChanged?.Invoke(this, EventArgs.Empty);
            });




        }
    }
}
