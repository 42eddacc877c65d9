/*
 * Draws a button as a Border that wraps a TextBlock and switches its look between a Default and a
 * Pressed style. Paint builds the text content and hands the button the context. It then calls the
 * event-wiring Apply, whose handlers call the style Apply with the chosen style. The style Apply
 * sets the background, border, padding and text appearance. Touch or mouse down shows Pressed and
 * checks the button, and buttons without a group name also revert on leave and uncheck on release.
 */
using System;
using System.Runtime.CompilerServices;

#nullable enable
namespace RallaVia.WPF;

record Button
{
  public record DrawContext(V4.View View) : IDrawContext
  {
    /// <summary>
    /// A null style changes nothing, since every step tests it first.
    /// </summary>
    static void Apply(IContext o, System.Windows.Controls.Border elem, IProgram.Skd.Button.Property style)
    {
      if (style?.Image != null)
      {
        var back = (style.BackColor == null ? null : Common.HtmlColorBrush(style.BackColor)) ?? System.Windows.Media.Brushes.Transparent;
        var bitmap = Common.Bitmap(style.Image, o, elem);

        // If the bitmap cannot be loaded, the background falls back to the plain back colour, or
        // to transparent.
        elem.Background = (bitmap == null ? null : Common.Paint(Common.Brush(bitmap, style), back, elem)) ?? back;
      }
      else if (style?.BackColor != null)
      {
        elem.Background = Common.HtmlColorBrush(style.BackColor) ?? System.Windows.Media.Brushes.Transparent;
      }

      if (style != null)
      {
        if (style.Border?.color != null)
        {
          elem.BorderBrush = Common.HtmlColorBrush(style.Border?.color);
        }
      }
      if (style?.Border?.width != null)
      {
        // Border width and corner radius are applied equally to all sides.
        elem.BorderThickness = new System.Windows.Thickness(style.Border.width.Value);
      }
      if (style?.Border?.radius != null)
      {
        elem.CornerRadius = new System.Windows.CornerRadius(style.Border.radius.Value);
      }

      if (style?.Padding != null)
      {
        elem.Padding = new System.Windows.Thickness(style.Padding.left, style.Padding.top, style.Padding.right, style.Padding.bottom);
      }

      if (elem.Child is System.Windows.Controls.TextBlock target)
      {
        int left, right, top, bottom;
        if (style != null)
        {
          left = style.Padding?.left ?? 0;
          right = style.Padding?.right ?? 0;
          top = style.Padding?.top ?? 0;
          bottom = style.Padding?.bottom ?? 0;
          target.TextWrapping = System.Windows.TextWrapping.Wrap;
          // The text is limited to the border size minus padding. For example, Width 200 with left
          // and right padding of 10 gives a MaxWidth of 180.
          target.MaxHeight = elem.Height - top - bottom;
          target.MaxWidth = elem.Width - left - right;
        }


        if (style?.ForeColor != null)
        {
          target.Foreground = Common.HtmlColorBrush(style.ForeColor);
        }

        if (style?.Font != null)
        {
          Common.Apply(target, o, style.Font);
        }
        // font_prop is applied after Font, so its settings win where both set the same property.
        if (style?.Style?.font_prop != null)
        {
          Common.Apply(target, o, style.Style.font_prop);
        }

        // Alignment codes are 0 for top or left and 2 for bottom or right; any other integer
        // centres the text.
        if (style?.VerticalAlign is int)
        {
          target.VerticalAlignment = style.VerticalAlign switch
          {
            0 => System.Windows.VerticalAlignment.Top,
            2 => System.Windows.VerticalAlignment.Bottom,
            _ => System.Windows.VerticalAlignment.Center,
          };
        }
        if (style?.HorizontalAlign is int)
        {
          target.HorizontalAlignment = style.HorizontalAlign switch
          {
            0 => System.Windows.HorizontalAlignment.Left,
            2 => System.Windows.HorizontalAlignment.Right,
            _ => System.Windows.HorizontalAlignment.Center,
          };
        }
        if (style?.Text != null)
        {
          target.Text = style.Text;
        }

        // A font size of 0 means fit to the box: the text is measured at size 2 and scaled by the
        // tighter ratio. For example, MaxWidth 180 over width 30 gives 6, and MaxHeight 60 over
        // height 3 gives 20, so the size is 6 × 2 = 12.
        if (style?.Font?.font_size == 0)
        {
          var w = 2;
          var ft = Common.FormattedText(target, w);
          var rw = target.MaxWidth / ft.Width;
          var rh = target.MaxHeight / ft.Height;

          target.FontSize = Math.Min(rw, rh) * w;
        }
        else if (style?.Font?.font_size is float font_size)
        {
          target.FontSize = font_size;
        }
      }
    }

    static void Apply(IContext o, System.Windows.Controls.Border elem, IProgram.Skd.Button button)
    {
      // The Unchecked callback restores the Default style on this element when it is called.
      button.Unchecked = () => Apply(o, elem, button.Default);
      elem.Loaded += delegate (object _, System.Windows.RoutedEventArgs e)
      {
        // On load, a checked button shows its Pressed style, or Default if it has no Pressed
        // style.
        Apply(o, elem, button.IsChecked == true ? button.Pressed ?? button.Default : button.Default);
      };
      elem.TouchDown += delegate (object _, System.Windows.Input.TouchEventArgs e)
      {
        Apply(o, elem, button.Pressed);
        button.Check();
      };
      elem.MouseDown += delegate (object _, System.Windows.Input.MouseButtonEventArgs e)
      {
        // Mouse events raised from a stylus or touch carry a StylusDevice. They are marked handled
        // and skipped, so a touch is not processed twice after TouchDown.
        if (e.StylusDevice != null)
        {
          e.Handled = true;
          return;
        }
        Apply(o, elem, button.Pressed);
        button.Check();
      };
      // Only buttons without a group name act as momentary buttons; grouped buttons get no leave
      // or release handling here.
      if (button.GroupName == null)
      {
        elem.MouseLeave += delegate (object _, System.Windows.Input.MouseEventArgs e)
        {
          // Leaving with the left button still held only restores the look; the button stays
          // checked until MouseUp.
          if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
          {
            Apply(o, elem, button.Default);
          }
        };
        elem.MouseUp += delegate (object _, System.Windows.Input.MouseButtonEventArgs e)
        {
          button.Uncheck();
        };
      }
    }

    public System.Threading.Tasks.Task Paint(IContext o)
    {
      return View.Draw(o, canvas =>
        {
          var watcher = Common.ContentWatch(View.Data);
          var btn_content = Common.TextBlock(View.Data);
          btn_content.Text = Common.ContentText(View.Data);
          if (watcher != null) // カスタムウィジェット入力監視
          {
            Common.Apply(btn_content, o, watcher);
          }

          // The border starts with zero padding; a style with Padding overrides it in Apply.
          var btn = new System.Windows.Controls.Border { Padding = new(0) };
          btn.Child = btn_content;
          if (View.Data.Button != null)
          {
            // The button gets the current context before its handlers are wired.
            View.Data.Button.Context = o;
            Apply(o, btn, View.Data.Button);
          }

          Common.Then(View.Data, o, btn_content);

          Common.Draw(canvas, btn);
        });
    }
  }
}
