/*
 * Builds a program-sized background canvas once per load inside the control's canvas and
 * transitions to it. Draw lazily creates the canvas, inserts it behind the existing children and
 * passes it to a callback. The two-argument Show wipes the previous canvas away, then the
 * one-argument Show drops every other child and resizes and shows the main window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

using Controls = System.Windows.Controls;
using Animation = System.Windows.Media.Animation;
using WWW = System.Windows;

using static RallaVia.IProgram.Skd;
using RallaVia.Program;
using DateTime = System.DateTime;
using Microsoft.Win32;
using PROGRAM = RallaVia.IProgram.Skd.Program;
using System.Windows.Media;


namespace RallaVia.Drawing;

using Media = System.Windows.Media;

internal record Panel(Control Control, Program.IElement Self) : Scene(Control, Self) {
  override public Task Draw(IContext o, Func<Controls.Canvas, Task> cb) {
    return Control.Draw(o, parent => { // Reserved background
      // Elem is rebuilt only when it has not been created; the Unloaded handler resets it and
      // clears Dict so the next Draw recreates the canvas.
      if(!Elem.IsValueCreated) Elem = new(() => { // Lazy-Load
        // Initialize (once)
        Controls.Canvas c = new(){
          Background = WPF.Brush(Self, o) ?? Media.Brushes.White,
          Height = ((Program.IElement<PROGRAM>)Self).Schema.height, Width = ((Program.IElement<PROGRAM>)Self).Schema.width,
          SnapsToDevicePixels = false,
          IsEnabled = true,
          AllowDrop = false,
          CacheMode = new Media.BitmapCache()
        };
        c.Unloaded += (_, e) => {
          Elem = new();
          Dict.Clear();
        };
        c.Children.Capacity = ((Program.IElement<PROGRAM>)Self).Schema.block_list.Count();
        Controls.Panel.SetZIndex(c, -1); // For a case on which the `Decision` is not finished yet
        // Inserting at index 0 keeps the new canvas behind any canvas still being shown.
        parent.Children.Insert(0, c); // Add to the `Controler::Canvas::Children`
        return c;
      });
      return cb(Elem.Value);
    });
  }
  public override Task Draw(IContext o) => Draw(o, Show);
  public void Show (Controls.Canvas elem, Controls.Canvas prev) {
    // Shrinks the previous canvas's clip width to 0 over 0.3 s, then finalizes; the clip starts at
    // the full rect so nothing jumps, and prev is disabled meanwhile.
    Animation.RectAnimation anime = new(){ Duration = TimeSpan.FromSeconds(0.3),
        From = new(0, 0, prev.Width, prev.Height),
        To = new(0, 0, 0, prev.Height),
        EasingFunction = WPF.CircleEaseOut,
      };
    anime.Completed += (_, e) => { Show(elem);};
    prev.Clip = new Media.RectangleGeometry(anime.From.Value);
    prev.IsEnabled = false;
    prev.Clip.BeginAnimation(Media.RectangleGeometry.RectProperty, WPF.Frozen(anime));
  } // void Show
  public void Show(Controls.Canvas elem) {
    { // Finalize
      Controls.Canvas Canvas = Control.Canvas;
      // Keeps only the first child of the control canvas, then raises the new canvas to z-index 0.
      Canvas.Children.RemoveRange(1, Canvas.Children.Count - 1);
      Controls.Panel.SetZIndex(elem, 0);
    }
    Window win = Control.Self.MainWindow;
    // Content and size are set between BeginInit and EndInit so the window applies them together.
    win.BeginInit();
    win.Content = Control.Canvas;
    win.Height  = elem.Height;
    win.Width   = elem.Width;
    win.Show();
    win.EndInit();
  }
}
