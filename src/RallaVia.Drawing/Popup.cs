/*
 * Shows a schema-sized canvas in a WPF popup centered over the host window. The first Draw builds
 * the canvas and its popup together, and both are rebuilt after the canvas unloads. The window
 * stays disabled while the canvas is loaded. Draw(o) opens the popup and closes it on
 * cancellation.
 */
using static RallaVia.IProgram.Skd;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RallaVia.Drawing;

record Popup(Control Control, Program.IElement Self) : Scene(Control, Self)
{
    Lazy<System.Windows.Controls.Primitives.Popup> UI = new();
    public override Task Draw(IContext o, System.Func<Canvas, Task> cb) => WPF.Draw(o, window =>
    {
        if (!Elem.IsValueCreated)
        {
            // Elem is replaced only while uncreated, so later draws reuse one canvas until
            // Unloaded swaps in a fresh Lazy.
            Elem = new(() =>
            {
                var c = new Canvas
                {
                    Background = WPF.Brush(Self, o) ?? Brushes.Transparent,
                    Height = Self.Schema.height,
                    Width = Self.Schema.width,
                    SnapsToDevicePixels = false,
                    IsEnabled = false,
                    AllowDrop = false,
                    CacheMode = new BitmapCache(),
                };
                c.Unloaded += (_, e) =>
                {
                    Elem = new Lazy<Canvas>();
                    Dict.Clear();
                    window.IsEnabled = true;
                };
                c.Loaded += (_, e) =>
                {
                    c.Children.Capacity = Self.Schema.block_list.Count();
                    window.IsEnabled = false;
                };
                // UI is set inside the factory, so it holds this popup once Elem.Value has run,
                // before cb reads it.
                UI = new(new System.Windows.Controls.Primitives.Popup
                {
                    Placement = PlacementMode.Relative,
                    AllowsTransparency = true,
                    PlacementTarget = window,
                    StaysOpen = true,
                    IsOpen = false,
                    Child = c,
                    VerticalOffset = (window.Height - c.Height) / 2,
                    HorizontalOffset = (window.Width - c.Width) / 2,
                });
                return c;
            });
        }
        return cb(Elem.Value);
    });
    public override Task Draw(IContext o) => Draw(o, canvas =>
    {
        var ui = UI.Value;
        // Closing goes through the dispatcher because the cancellation callback may run off the UI
        // thread.
        o.Cancelled(() => ui.Dispatcher.Invoke(() => ui.IsOpen = false));
        ui.IsOpen = true;
        return Task.CompletedTask;
    });
}
