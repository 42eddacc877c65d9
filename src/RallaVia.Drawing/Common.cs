/*
 * Extension methods that place, swap and animate content on a WPF Canvas and convert schedule
 * block and style records into WPF text, font, brush and alignment values. Each Draw overload
 * inserts the new element at child index 0 and, once its animation, load or navigation finishes,
 * removes every other child and sets its Z-index to 0, so the canvas settles on a single child.
 * Prev reads that child back for reuse. The Apply overloads bind style records, buttons and file
 * watchers to live Border and TextBlock elements and re-apply them as events fire. Font size comes
 * from a font record or, when zero, is fitted to the box by measuring text.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using static RallaVia.IProgram.Skd;
using RallaVia.Render;

namespace RallaVia.Drawing
{
    static class Common
    {
        /// <summary>
        /// Wraps elem in a clipping Border the size of the canvas and animates it in according to
        /// the item's effect. The caller's DoubleAnimation is reused: its From and To are
        /// overwritten here and a Completed handler is added. Zoom effects move vertically, from
        /// below (+Height) or above (-Height); slide effects move horizontally. Any other effect
        /// starts no animation in this method.
        /// </summary>
        public static void Draw(this Canvas canvas, FrameworkElement elem, Program.IContent item, DoubleAnimation animate)
        {
            Border view = new() { Background = Brushes.Transparent, Padding = new Thickness(0), Child = elem, ClipToBounds = true };
            elem.RenderTransform = new TranslateTransform();

            // Passing null to BeginAnimation removes the animated value, so these animations stop
            // when the element leaves the visual tree.
            elem.Unloaded += (_, e) =>
            {
                elem.RenderTransform.BeginAnimation(TranslateTransform.XProperty, null);
                elem.RenderTransform.BeginAnimation(TranslateTransform.YProperty, null);
                elem.BeginAnimation(UIElement.OpacityProperty, null);
            };

            animate.Completed += (_, e) =>
            {
                // The new view sits at index 0, so RemoveRange(1, Count - 1) drops every older
                // child. With only one child the range length is 0 and nothing is removed. Z-index
                // goes back to 0 so the next incoming view, at Z-index 1, is drawn above it.
                canvas.Children.RemoveRange(1, canvas.Children.Count - 1);
                System.Windows.Controls.Panel.SetZIndex(view, 0);
            };

            if (item.Effect == Program.Effect.ZoomIn)
            {
                animate.From = +canvas.Height;
                animate.To = 0;
                elem.RenderTransform.BeginAnimation(TranslateTransform.YProperty, animate);
            }
            else if (item.Effect == Program.Effect.ZoomOut)
            {
                animate.From = -canvas.Height;
                animate.To = 0;
                elem.RenderTransform.BeginAnimation(TranslateTransform.YProperty, animate);
            }
            else if (item.Effect == Program.Effect.SlideLeft)
            {
                animate.From = +canvas.Width;
                animate.To = 0;
                elem.RenderTransform.BeginAnimation(TranslateTransform.XProperty, animate);
            }
            else if (item.Effect == Program.Effect.SlideRight)
            {
                animate.From = -canvas.Width;
                animate.To = 0;
                elem.RenderTransform.BeginAnimation(TranslateTransform.XProperty, animate);
            }
            else if (item.Effect == Program.Effect.Fade)
            {
                animate.From = 0;
                animate.To = 1;
                elem.BeginAnimation(UIElement.OpacityProperty, animate);
            }

            // Prev runs before the Insert below, so child 0 is still the outgoing Border. It fades
            // from 0.6 to 0 over the same duration. It does nothing when the first child is not a
            // Border.
            if (item.Effect == Program.Effect.Fade && canvas.Prev(out Border? find))
            {
                find.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation() { FillBehavior = FillBehavior.Stop, Duration = animate.Duration.TimeSpan, From = 0.6, To = 0 });
            }

            view.Height = canvas.Height;
            view.Width = canvas.Width;
            // Index 0 alone would draw the view beneath the existing children; Z-index 1 keeps the
            // incoming view above the outgoing one, which has Z-index 0, while the animation runs.
            System.Windows.Controls.Panel.SetZIndex(view, 1);
            canvas.Children.Insert(0, view);
        }

        /// <summary>
        /// Swaps without animation. The element is inserted at Z-index -1, behind the current
        /// content, so the old content stays visible until elem raises Loaded; the handler then
        /// removes the other children. The early return keeps a second Loaded handler from being
        /// attached to an element already on the canvas.
        /// </summary>
        public static void Draw(this Canvas canvas, FrameworkElement elem)
        {
            if (canvas.Children.Contains(elem)) return;
            elem.Loaded += (_, e) =>
            {
                canvas.Children.RemoveRange(1, canvas.Children.Count - 1);
                System.Windows.Controls.Panel.SetZIndex(elem, 0);
            };
            elem.Height = canvas.Height;
            elem.Width = canvas.Width;
            System.Windows.Controls.Panel.SetZIndex(elem, -1);
            canvas.Children.Insert(0, elem);
        }

        /// <summary>
        /// Same swap as the FrameworkElement overload, but it waits for NavigationCompleted, so the
        /// old content stays on top until the page has navigated. The handler stays attached and
        /// runs again on every later navigation.
        /// </summary>
        public static void Draw(this Canvas canvas, WebView elem)
        {
            if (canvas.Children.Contains(elem)) return;
            elem.NavigationCompleted += (_, e) =>
            {
                canvas.Children.RemoveRange(1, canvas.Children.Count - 1);
                System.Windows.Controls.Panel.SetZIndex(elem, 0);
            };
            elem.Height = canvas.Height;
            elem.Width = canvas.Width;
            System.Windows.Controls.Panel.SetZIndex(elem, -1);
            canvas.Children.Insert(0, elem);
        }

        /// <summary>
        /// Returns the child at index 0 cast to V. It is false when the canvas is empty or that
        /// child is not a V. Once a Draw has settled, index 0 holds the current content.
        /// </summary>
        public static bool Prev<V>(this Canvas canvas, [MaybeNullWhen(false)] out V find) where V : FrameworkElement
        {
            find = canvas.Children.Count <= 0 ? default : canvas.Children[0] as V;
            return find != null;
        }

        /// <summary>
        /// Reuses the current first child when it is a V and otherwise returns whatever cb builds.
        /// The built element is not added to the canvas here.
        /// </summary>
        public static V Prev<V>(this Canvas canvas, Func<V> cb) where V: FrameworkElement
        {
            if (canvas.Prev<V>(out var find)) return find;
            return cb();
        }

        public static HorizontalAlignment Alignment(this Render.Horizontal align) => align switch
        {
            Render.Horizontal.Left => HorizontalAlignment.Left,
            Render.Horizontal.Right => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Center
        };

        public static VerticalAlignment Alignment(this Render.Vertical align) => align switch
        {
            Render.Vertical.Top => VerticalAlignment.Top,
            Render.Vertical.Bottom => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Center,
        };

        /// <summary>
        /// Tries the font_prop record first, then the block itself, then a default Font. Each step
        /// is used only when the one before yields null.
        /// </summary>
        public static System.Windows.Media.FontFamily FontFamily(this IProgram.Skd.Block block)
            => (block.font_prop is IProgram.Skd.Font pp ? WPF.Family(pp) : null) ?? (block is { } pb ? WPF.Family(pb) : null) ?? WPF.Family(new());
        public static System.Windows.FontWeight FontWeight(this IProgram.Skd.Block block)
            => block.font_prop is IProgram.Skd.Font pp ? WPF.Weight(pp) : WPF.Weight(block);
        public static System.Windows.FontStyle FontStyle(this IProgram.Skd.Block block)
            => block.font_prop is IProgram.Skd.Font pp ? WPF.Style(pp) : WPF.Style(block);
        /// <summary>
        /// vertical_align and horizontal_align are integer codes: 0 is top or left, 2 is bottom or
        /// right, and any other value centers. When the block has no fore_color, the foreground
        /// falls back to the system highlight-text brush.
        /// </summary>
        public static System.Windows.Controls.TextBlock TextBlock(this IProgram.Skd.Block block, double fontsize)
        {
            return new System.Windows.Controls.TextBlock
            {
                Foreground = block.Foreground() ?? System.Windows.SystemColors.HighlightTextBrush,
                Background = Brushes.Transparent,
                FontStretch = FontStretches.Normal,
                FontFamily = block.FontFamily(),
                FontWeight = block.FontWeight(),
                FontStyle = block.FontStyle(),
                FontSize = fontsize,
                TextWrapping = TextWrapping.WrapWithOverflow,
                TextTrimming = TextTrimming.None,
                VerticalAlignment = block.vertical_align switch
                {
                    0 => VerticalAlignment.Top,
                    2 => VerticalAlignment.Bottom,
                    _ => VerticalAlignment.Center,
                },
                HorizontalAlignment = block.horizontal_align switch
                {
                    0 => HorizontalAlignment.Left,
                    2 => HorizontalAlignment.Right,
                    _ => HorizontalAlignment.Center,
                },
            };
        }

        /// <summary>
        /// A size of 0 from the font record or block means auto, and AutoSize then computes one.
        /// </summary>
        public static double FontSize(this IProgram.Skd.Block block)
        {
            var size = block.font_prop is IProgram.Skd.Font pp ? WPF.Size(pp) : block is { } pb ? WPF.Size(pb) : WPF.Size(new());
            if (size != 0) return size;
            return block.AutoSize();
        }

        /// <summary>
        /// Measures the text at font size 1, so the ratio of the block's size to the measured size
        /// is the largest font that still fits. Example: a 400×100 block and text measuring 20×1.33
        /// give min(20, ≈75) = 20. Empty text is measured as "A". FormattedText gets no width limit
        /// here, so the text is measured as a single line.
        /// </summary>
        public static double AutoSize(this IProgram.Skd.Block block)
        {
            var text = block.ContentText() ?? string.Empty;
            var elem = TextBlock(block, 1);
            FormattedText ft = new(text == string.Empty ? "A" : text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(elem.FontFamily, elem.FontStyle, elem.FontWeight, elem.FontStretch), elem.FontSize, elem.Foreground, VisualTreeHelper.GetDpi(elem).PixelsPerDip);
            return Math.Min(block.width / ft.Width, block.height / ft.Height);
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be read while another process holds it open for
        /// writing. A missing file or any exception while reading yields null.
        /// </summary>
        public static string? ContentRead(this IProgram.Skd.Block block)
        {
            try
            {
                if (!File.Exists(block.content_source))
                    return null;
                using FileStream fsSource = File.Open(block.content_source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using StreamReader srSource = new(fsSource, Encoding.UTF8);
                return srSource.ReadToEnd();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Inline content is used only when no content_source is set.
        /// </summary>
        public static string? ContentText(this IProgram.Skd.Block block)
        {
            if (block.content_source is null)
                return block.content;
            return block.ContentRead();
        }

        public static System.Windows.Media.Brush? Foreground(this IProgram.Skd.Block block)
            => block.fore_color is { } cc ? WPF.HtmlColorBrush(cc) : null;
        /// <summary>
        /// Only effect codes 1 and 6 count as animatable.
        /// </summary>
        public static bool Animatable(this IProgram.Skd.Block block) => block.effect switch
        {
            1 or 6 => true,
            _ => false
        };
        /// <summary>
        /// Paints the background image over the style's back color, or uses the plain color when
        /// there is no image. Border and padding values replace the view's current ones only when
        /// the style supplies them. For a TextBlock child, the text is limited to the view's size
        /// minus padding.
        /// </summary>
        public static void Apply(this Render.Text style, IContext o, Border view)
        {
            System.Windows.Media.SolidColorBrush back = (style.BackColor is { } bb ? WPF.HtmlColorBrush(bb) : null) ?? System.Windows.Media.Brushes.Transparent;

            if (style.BG is { } media
                && media.Bitmap(o, view) is { } image)
            {
                view.Background = image.Brush(style).Paint(back, view) ?? back;
            }
            else
                view.Background = back;

            view.BorderBrush = (style.Border?.color is string fore ? WPF.HtmlColorBrush(fore) : null) ?? view.BorderBrush;
            view.BorderThickness = (style.Border?.Thickness()) ?? view.BorderThickness;
            view.CornerRadius = (style.Border?.CornerRadius()) ?? view.CornerRadius;
            view.Padding = (style.Padding?.Thickness()) ?? view.Padding;
            if (view.Child is TextBlock t)
            {
                // Missing padding sides count as 0 when computing the text's maximum size.
                int l = style.Padding?.l ?? 0, r = style.Padding?.r ?? 0, top = style.Padding?.t ?? 0, bottom = style.Padding?.b ?? 0;
                t.TextWrapping = TextWrapping.Wrap;
                t.MaxHeight = view.Height - top - bottom;
                t.MaxWidth = view.Width - l - r;
                t.Text = style.Content ?? t.Text;
                t.Foreground = (style.ForeColor is string color ? WPF.HtmlColorBrush(color) : null) ?? t.Foreground;
                t.VerticalAlignment = style.Vertical?.Alignment() ?? VerticalAlignment.Center;
                t.HorizontalAlignment = style.Horizontal?.Alignment() ?? HorizontalAlignment.Center;
                if (style.Font is not null) t.Apply(o, style.Font);
                // The pattern matches when Font is absent, font_size is absent, or font_size is 0.
                // In that case the text is measured at size 2 and scaled up to fit. Example:
                // MaxWidth 600 and measured width 30 give 20; MaxHeight 200 and measured height 5
                // give 40; min(20, 40) × 2 sets FontSize to 40.
                if (style.Font?.font_size is null or 0)
                {
                    const int def = 2;
                    var ft = WPF.FormattedText(t, def);
                    var w = t.MaxWidth / ft.Width;
                    var h = t.MaxHeight / ft.Height;
                    t.FontSize = Math.Min(w, h) * def;
                }
                else if (style.Font?.font_size is { } font_size)
                {
                    t.FontSize = font_size;
                }
            }
        }
        
        /// <summary>
        /// Ties a button's check state to a Border. Style handlers are attached only while the view
        /// is loaded and removed on Unloaded. Removal works even though oc is converted to a new
        /// delegate each time, because delegates compare equal by target and method.
        /// </summary>
        public static void Apply(this Block.IButton btn, IContext o, Border view)
        {
            void oc(object? _, Render.Text e) => e.Apply(o, view);
            view.Unloaded += (_, e) => { btn.Unchecked -= oc; btn.Checked -= oc; };
            view.Loaded += (_, e) => 
            { 
                btn.Unchecked += oc; 
                btn.Checked += oc; 
                // Applies the current style as soon as the view loads, without waiting for a state
                // change.
                btn.Current.Apply(o, view);
            };
            view.TouchDown += (_, e) =>
            {
                btn.Check();
            };
            view.MouseDown += (_, e) =>
            {
                // A MouseDown caused by a stylus or touch is marked handled and skipped, so a
                // touch that already called Check in TouchDown does not call it a second time.
                if (e.StylusDevice != null) 
                { 
                    e.Handled = true; 
                    return; 
                }
                btn.Check();
            };
            // A button with no group acts as momentary: MouseUp unchecks it. Leaving the view with
            // the left button held shows the Default style without unchecking.
            if (btn.Group == null)
            {
                view.MouseLeave += (_, e) =>
                {
                    if (e.LeftButton == MouseButtonState.Pressed) 
                    { 
                        btn.Default.Apply(o, view); 
                    }
                };
                view.MouseUp += (_, e) =>
                {
                    btn.Uncheck();
                };
            }
        }

        /// <summary>
        /// Shows a watched file's text in elem. Every change, create, delete or rename event
        /// re-reads the event's full path and sets the text through Dispatcher.Invoke, because the
        /// watcher raises events on a thread other than the UI thread. A deleted or unreadable file
        /// yields null text. The watcher is disposed when elem unloads.
        /// </summary>
        public static void Apply(this TextBlock elem, IContext _, System.IO.FileSystemWatcher watch)
        {
            elem.Unloaded += (_, e) => { watch.Dispose(); };
            watch.BeginInit();
            void doWatch(object _, FileSystemEventArgs ef) { var txt = ef.FullPath.TextRead(); elem.Dispatcher.Invoke(() => elem.Text = txt); }
            watch.Changed += doWatch;
            watch.Created += doWatch;
            watch.Deleted += doWatch;
            watch.Renamed += doWatch;
            watch.EnableRaisingEvents = true;
            watch.EndInit();
        }

        /// <summary>
        /// The family is replaced only when font_name is set. An absent bold or italic flag resets
        /// the element to normal weight or style.
        /// </summary>
        public static void Apply(this TextBlock elem, IContext _, IProgram.Skd.Font font)
        {
            if (font.font_name != null)
                elem.FontFamily = new System.Windows.Media.FontFamily(font.font_name);
            if (font.font_bold.GetValueOrDefault())
                elem.FontWeight = FontWeights.Bold;
            else
                elem.FontWeight = FontWeights.Normal;
            if (font.font_italic.GetValueOrDefault())
                elem.FontStyle = FontStyles.Italic;
            else
                elem.FontStyle = FontStyles.Normal;
        }

        /// <summary>
        /// Null or empty content gives null. RelativeOrAbsolute accepts both relative paths and
        /// absolute URIs.
        /// </summary>
        public static Uri? Url(this IProgram.Skd.Media media) => string.IsNullOrEmpty(media.content) ?
            null :
            new(media.content, UriKind.RelativeOrAbsolute);

        /// <summary>
        /// Fade transitions last 700 ms and all other effects 500 ms.
        /// </summary>
        public static TimeSpan AnimateDuration(this Program.IContent playitem)
            => TimeSpan.FromMilliseconds(playitem.Effect == Program.Effect.Fade ? 700 : 500);

        /// <summary>
        /// A zero or negative schedule duration falls back to 10 seconds.
        /// </summary>
        public static TimeSpan Frequency(this Program.IContent playitem)
        {
            if (playitem.Schema.duration <= 0)
                return TimeSpan.FromSeconds(10);
            return TimeSpan.FromSeconds(playitem.Schema.duration);
        }

        /// <summary>
        /// Builds the dialog text for an interaction. Defaults are left and top alignment and font
        /// size 48. A fore_color that is set but gives no brush makes the text transparent.
        /// </summary>
        public static TextBlock TextBlock(this IProgram.Skd.Interaction act)
        {
            TextBlock text = new TextBlock()
            {
                HorizontalAlignment = act.todo.args.horizontal_align is Render.Horizontal ha ? ha.Alignment() : HorizontalAlignment.Left,
                VerticalAlignment = act.todo.args.vertical_align is Render.Vertical va ? va.Alignment() : VerticalAlignment.Top,
                Padding = new(0),
                Margin = new(0),
                Text = act.todo.args.dialog_content,
                FontSize = act.todo.args.font_size.GetValueOrDefault(48),
                FontWeight = act.todo.args.bold.GetValueOrDefault() ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = act.todo.args.italic.GetValueOrDefault() ? FontStyles.Italic : FontStyles.Normal,
            };

            text.FontFamily = act.todo.args.font_name == null ? text.FontFamily : new(act.todo.args.font_name);
            text.Foreground = (act.todo.args.fore_color != null) ? (WPF.HtmlColorBrush(act.todo.args.fore_color) ?? Brushes.Transparent) : text.Foreground;
            
            return text;
        }

        /// <summary>
        /// The existence check comes before the try block. Failures while opening or reading return
        /// null.
        /// </summary>
        public static string? TextRead(this string filename, System.Text.Encoding encoding)
        {
            if (!File.Exists(filename)) return default;
            try
            {
                using FileStream fsSource = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using StreamReader srSource = new(fsSource, encoding);
                return srSource.ReadToEnd();
            }
            catch
            {
                return null;
            }
        }
        public static string? TextRead(this string filename) => filename.TextRead(Encoding.UTF8);

        public static System.Windows.CornerRadius? CornerRadius(this IProgram.Skd.Style.Border border)
            => border.radius is { } dd ? new System.Windows.CornerRadius(dd) : null;
        public static System.Windows.Thickness? Thickness(this IProgram.Skd.Style.Border border)
            => border.width is { } dd ? new System.Windows.Thickness(dd) : null;
        /// <summary>
        /// Maps the rect's l, t, r, b fields to the left, top, right and bottom of the Thickness.
        /// </summary>
        public static System.Windows.Thickness? Thickness(this Render.Rect<int> rect)
            => new System.Windows.Thickness(rect.l, rect.t, rect.r, rect.b);

        public static BitmapImage? Bitmap(this Program.IMedia media, IContext o, IProgram.Skd.Block view)
            => media.Bitmap(o, new Render.Size<int> { w = view.width, h = view.height });
        /// <summary>
        /// The element's Width and Height are truncated to whole pixels.
        /// </summary>
        public static BitmapImage? Bitmap(this Program.IMedia media, IContext o, System.Windows.FrameworkElement view) 
            => media.Bitmap(o, new Render.Size<int> { w = (int)view.Width, h = (int)view.Height });
        public static BitmapImage? Bitmap(this string text, System.Windows.FrameworkElement view) 
            => text.Bitmap(new Render.Size<int> { w = (int)view.Width, h = (int)view.Height });

        /// <summary>
        /// Returns the image brush unchanged when the color is transparent or the stretch is Fill
        /// or UniformToFill. Otherwise it draws the color over a unit square with the image
        /// centered on it at uniform scale, in relative coordinates. Example: a 1920×1080 view and
        /// a 960×960 image give scale min(2, 1.125) = 1.125, so the image is 1080×1080. Its rect is
        /// w 0.5625 and h 1, with left 0.21875 and top 0.
        /// </summary>
        public static System.Windows.Media.Brush Paint(this ImageBrush image, SolidColorBrush color, Render.Size<int> view)
        {
            if (color.Color == System.Windows.Media.Colors.Transparent) return image;
            switch (image.Stretch)
            {
            case System.Windows.Media.Stretch.Fill: return image;
            case System.Windows.Media.Stretch.UniformToFill: return image;
            }

            DrawingGroup group = new();
            var scale = Math.Min(view.w / image.ImageSource.Width, view.h / image.ImageSource.Height);
            var width = image.ImageSource.Width * scale;
            var height = image.ImageSource.Height * scale;
            var w = width / view.w;
            var h = height / view.h;
            var left = 0.5 - w / 2;
            var top = 0.5 - h / 2;

            group.Children.Add(new GeometryDrawing() { Geometry = new RectangleGeometry(new(0, 0, 1, 1)).Frozen<RectangleGeometry>(), Brush = color });
            group.Children.Add(new ImageDrawing() { Rect = new(left, top, w, h), ImageSource = image.ImageSource });

            return new DrawingBrush(group.Frozen<DrawingGroup>()).Frozen<DrawingBrush>();
        }
        public static System.Windows.Media.Brush Paint(this ImageBrush image, SolidColorBrush color, IProgram.Skd.Block view)
            => image.Paint(color, new Render.Size<int> { w = view.width, h = view.height });
        public static System.Windows.Media.Brush Paint(this ImageBrush image, SolidColorBrush color, System.Windows.FrameworkElement view)
            => image.Paint(color, new Render.Size<int> { w = (int)view.Width, h = (int)view.Height });

        public static ImageBrush Brush(this BitmapImage bitmap, Render.Text style)
            => bitmap.Brush(style.Stretch?.Value() ?? System.Windows.Media.Stretch.Fill).Frozen<ImageBrush>();
        /// <summary>
        /// Stretch code 2 selects Uniform; any other value, including 1, selects Fill.
        /// </summary>
        public static ImageBrush Brush(this BitmapImage bitmap, IProgram.Skd.Block block) => bitmap.Brush(block.stretch switch
        {
            1 => System.Windows.Media.Stretch.Fill,
            2 => System.Windows.Media.Stretch.Uniform,
            _ => System.Windows.Media.Stretch.Fill,
        }).Frozen<ImageBrush>();
    }
}
