/*
 * Extension helpers that turn schedule data (programs, blocks, play items, media, fonts) into WPF
 * visuals and keep them up to date. The Canvas Draw overloads place each new element at child
 * index 0, and they remove the older children only after the new element has loaded, finished
 * navigating or finished its entry animation. The Block and TextBlock helpers resolve font, colour
 * and size settings through fallback chains, tie clicks to emitted events, and apply interaction
 * actions on the UI thread. The image helpers decode bitmaps scaled to the view, rotate them by
 * EXIF orientation, and wrap them in frozen brushes, optionally letterboxed over a solid colour.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using IProgram.Skd;
using Sensor;

namespace RallaVia.WPF;

internal static class Common
{
    #region Canvas
    public static void Draw(this Canvas canvas,
        FrameworkElement elem, Playitem item,
        DoubleAnimation animate)
    {
        // The wrapper Border clips the sliding element to the canvas bounds. ClearBorder-based
        // styling in Apply also reaches it as the element's parent.
        var view = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(0.0),
            Child = elem,
            ClipToBounds = true
        };
        // A fresh TranslateTransform gives the X and Y slide animations a target. Its initial zero
        // offset leaves the element in place until an animation starts.
        elem.RenderTransform = new TranslateTransform();

        // Passing null to BeginAnimation removes the running clocks for both offsets and the
        // opacity. This lets an unloaded element release its animations.
        elem.Unloaded += (_, e) =>
        {
            elem.RenderTransform.BeginAnimation(TranslateTransform.XProperty, null);
            elem.RenderTransform.BeginAnimation(TranslateTransform.YProperty, null);
            elem.BeginAnimation(UIElement.OpacityProperty, null);
        };

        // After the entry animation ends, every child except index 0 (the new view) is removed.
        // The view then drops from Z 1 to Z 0, so the next Draw can stack above it.
        animate.Completed += (_, e) =>
        {
            canvas.Children.RemoveRange(1, canvas.Children.Count - 1);
            Panel.SetZIndex(view, 0);
        };

        // Each effect sets From and To on the shared animation and drives one property. Effects 1
        // and 2 slide in from a full canvas height below or above, 3 and 4 from a full width right
        // or left, and 5 fades opacity from 0 to 1. Any other value starts no animation.
        if (item.effect == 1) // 上滾
        {
            animate.From = canvas.Height;
            animate.To = 0.0;
            elem.RenderTransform.BeginAnimation(TranslateTransform.YProperty, animate);
        }
        else if (item.effect == 2) // 下滾
        {
            animate.From = -canvas.Height;
            animate.To = 0.0;
            elem.RenderTransform.BeginAnimation(TranslateTransform.YProperty, animate);
        }
        else if (item.effect == 3) // 左滾
        {
            animate.From = canvas.Width;
            animate.To = 0.0;
            elem.RenderTransform.BeginAnimation(TranslateTransform.XProperty, animate);
        }
        else if (item.effect == 4) // 右滾
        {
            animate.From = -canvas.Width;
            animate.To = 0.0;
            elem.RenderTransform.BeginAnimation(TranslateTransform.XProperty, animate);
        }
        else if (item.effect == 5) // 淡入
        {
            animate.From = 0.0;
            animate.To = 1.0;
            elem.BeginAnimation(UIElement.OpacityProperty, animate);
        }

        // Prev runs before the Insert below, so it still sees the current content at index 0. It
        // finds that content only if it is a Border, which is what this overload inserts. A plain
        // element drawn without animation is not faded.
        if (item.effect == 5 && canvas.Prev<Border>(out var prev))
        {
            prev.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation()
            {
                FillBehavior = FillBehavior.HoldEnd,
                Duration = animate.Duration.TimeSpan,
                From = 0.6,
                To = 0.0,
            });
        }

        view.Height = canvas.Height;
        view.Width = canvas.Width;
        // Z 1 keeps the incoming view above the older content while the animation plays. Insert(0)
        // keeps the newest view at the index that Prev and the cleanup rely on.
        Panel.SetZIndex(view, 1);
        canvas.Children.Insert(0, view);
    }

    /// <summary>
    /// Effect 0 shows the element at once. Every other effect gets a 500 or 700 ms circular
    /// ease-in-out animation whose From and To are placeholders that the effect branch overwrites.
    /// </summary>
    public static void Draw(this Canvas canvas, FrameworkElement elem, Playitem item)
    {
        if (item.effect == 0) // 直接顯示
        {
            canvas.Draw(elem);
        }
        else
        {
            canvas.Draw(elem, item, new DoubleAnimation
            {
                FillBehavior = FillBehavior.HoldEnd,
                Duration = item.AnimateDuration(),
                From = 0.0,
                To = 0.0,
                EasingFunction = new CircleEase
                {
                    EasingMode = EasingMode.EaseInOut
                },
            });
        }
    }

    /// <summary>
    /// Drawing an element already on the canvas is a no-op. The new element is inserted at index 0
    /// with Z -1, hidden behind the current content, until its Loaded event clears the older
    /// children and raises it to Z 0.
    /// </summary>
    public static void Draw(this Canvas canvas, FrameworkElement elem)
    {
        if (canvas.Children.Contains(elem))
        {
            return;
        }

        elem.Loaded += (_, e) =>
        {
            canvas.Children.RemoveRange(1, canvas.Children.Count - 1);
            Panel.SetZIndex(elem, 0);
        };

        elem.Height = canvas.Height;
        elem.Width = canvas.Width;
        Panel.SetZIndex(elem, -1);
        canvas.Children.Insert(0, elem);
    }

    /// <summary>
    /// Same layering as the FrameworkElement overload, but the swap waits for NavigationCompleted.
    /// The previous content therefore stays visible until the web page has finished loading.
    /// </summary>
    public static void Draw(this Canvas canvas, WebView elem)
    {
        if (canvas.Children.Contains(elem))
        {
            return;
        }

        elem.NavigationCompleted += (_, e) =>
        {
            canvas.Children.RemoveRange(1, canvas.Children.Count - 1);
            Panel.SetZIndex(elem, 0);
        };

        elem.Height = canvas.Height;
        elem.Width = canvas.Width;
        Panel.SetZIndex(elem, -1);
        canvas.Children.Insert(0, elem);
    }

    /// <summary>
    /// Looks only at child index 0, where the Draw overloads put the most recent element. It
    /// returns false when the canvas is empty or that child is not a V.
    /// </summary>
    public static bool Prev<V>(this Canvas canvas, [MaybeNullWhen(false)] out V find) where V : FrameworkElement
    {
        find = (canvas.Children.Count > 0) ? canvas.Children[0] as V : default(V);
        return !(find is null);
    }

    /// <summary>
    /// Returns the current index-0 child of type V, or calls the factory when there is none. The
    /// factory's result is not added to the canvas.
    /// </summary>
    public static V Prev<V>(this Canvas canvas, Func<V> cb) where V : FrameworkElement
    {
        if (canvas.Prev<V>(out var prev))
        {
            return prev;
        }

        return cb();
    }
    #endregion

    #region Block
    /// <summary>
    /// Attaches an Execute delegate to each Then entry whose action is ChangeStyle or ShowValue,
    /// and leaves other actions untouched. The delegate runs the Apply synchronously on the
    /// element's dispatcher and returns an already completed task.
    /// </summary>
    public static void Then(this Block block, IContext a, TextBlock elem)
    {
        foreach (var x in block.Then)
        {
            if (x.todo.action == Interaction.ChangeStyle)
            {
                x.Execute = (o, e) =>
                {
                    return elem.Dispatcher.Invoke(() =>
                    {
                        elem.Apply(o, e.Action, block);
                        return Task.CompletedTask;
                    });
                };
            }
            else if (x.todo.action == Interaction.ShowValue)
            {
                x.Execute = (o, e) =>
                {
                    return elem.Dispatcher.Invoke(() =>
                    {
                        elem.Apply(o, e.Action);
                        return Task.CompletedTask;
                    });
                };
            }
        }
    }

    /// <summary>
    /// The BlockClicked filter is lazy, so it is re-evaluated against block.When on every mouse-up.
    /// The emit work runs on the thread pool, off the UI thread.
    /// </summary>
    public static void When(this Block block, IContext o, Canvas canvas, Program prog)
    {
        var click = block.When.Where(act => act.on.evt == Interaction.BlockClicked);

        canvas.MouseUp += (a, e) =>
        {
            _ = Task.Run(() =>
            {
                // One 12-character id is created per click and shared by every trigger emitted for
                // that click.
                var cookie = Nanoid.Alphabet(12);

                foreach (var c in click)
                {
                    // Each trigger carries the program name and id and the block name as sensor
                    // data.
                    var sens = new Data[]
                    {
                        new ("Program", "Name", prog.name),
                        new ("Program", "Id", prog.id),
                        new ("Block", "Name", block.name),
                    };
                    var t = new IProgram4.CMS.Trigger(c, cookie, sens);
                    o.Emit(new BlockClicked(block, t));
                }
            });
        };
    }

    /// <summary>
    /// Freezes in place and returns the same instance so calls can be chained. Freeze throws if the
    /// object cannot be frozen.
    /// </summary>
    public static V Frozen<V>(this V freezable) where V : Freezable, new()
    {
        freezable.Freeze();
        return freezable;
    }

    public static HorizontalAlignment Horizontal(this Block block)
    {
        // A missing or unmatched alignment value falls back to Center. The vertical version below
        // follows the same rule.
        var h = (Domain.Horizontal?)block.horizontal_align;
        return h switch
        {
            Domain.Horizontal.Left => HorizontalAlignment.Left,
            Domain.Horizontal.Center => HorizontalAlignment.Center,
            Domain.Horizontal.Right => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Center,
        };
    }

    public static VerticalAlignment Vertical(this Block block)
    {
        var v = (Domain.Vertical?)block.vertical_align;
        return v switch
        {
            Domain.Vertical.Top => VerticalAlignment.Top,
            Domain.Vertical.Center => VerticalAlignment.Center,
            Domain.Vertical.Bottom => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Center,
        };
    }

    public static FontFamily FontFamily(this Block block)
    {
        // The font_prop settings win. Otherwise the block's own font fields are used through the
        // Font conversion, then a default Font.
        return block.font_prop?.FontFamily() ?? ((Font)block)?.FontFamily() ?? new Font().FontFamily();
    }

    public static FontWeight FontWeight(this Block block)
    {
        return block.font_prop?.FontWeight() ?? ((Font)block)?.FontWeight() ?? FontWeights.Normal;
    }

    public static FontStyle FontStyle(this Block block)
    {
        return block.font_prop?.FontStyle() ?? ((Font)block)?.FontStyle() ?? FontStyles.Normal;
    }

    public static TextBlock TextBlock(this Block block, double fontsize)
    {
        return new TextBlock()
        {
            Foreground = block.Foreground() ?? SystemColors.HighlightTextBrush,
            Background = Brushes.Transparent,
            TextWrapping = TextWrapping.WrapWithOverflow,
            TextTrimming = TextTrimming.None,
            FontStretch = System.Windows.FontStretches.Normal,
            FontFamily = block.FontFamily(),
            FontWeight = block.FontWeight(),
            FontStyle = block.FontStyle(),
            FontSize = fontsize,
            VerticalAlignment = block.Vertical(),
            HorizontalAlignment = block.Horizontal()
        };
    }

    /// <summary>
    /// FontSize may fall back to AutoSize, which measures the content. This overload can therefore
    /// read the content file.
    /// </summary>
    public static TextBlock TextBlock(this Block block) => block.TextBlock(block.FontSize());

    public static double FontSize(this Block block)
    {
        var size = block.font_prop?.FontSize() ?? ((Font)block)?.FontSize() ?? new Font().FontSize();
        // A resolved size of 0.0 means fit to the block. An unset size gives the Font default of
        // 24, not auto sizing.
        return size != 0.0 ? size : block.AutoSize();
    }

    /// <summary>
    /// Measures the content at font size 1 and scales it to the larger size that still fits both
    /// dimensions. Example: a block 400 by 100 with text measuring 20 by 1.33 at size 1 gives
    /// min(20, 75.2) = 20. Empty content is measured as "A". TextBlock(1.0) is called directly, so
    /// FontSize is not re-entered.
    /// </summary>
    public static double AutoSize(this Block block)
    {
        var text = block.ContentText() ?? String.Empty;
        var elem = block.TextBlock(1.0);
        var face = new Typeface(elem.FontFamily, elem.FontStyle, elem.FontWeight, elem.FontStretch);
        var dpi = VisualTreeHelper.GetDpi(elem);
        var formatted = new FormattedText(text == String.Empty ? "A" : text, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, face, elem.FontSize, elem.Foreground, dpi.PixelsPerDip);
        return Math.Min(block.width / formatted.Width, block.height / formatted.Height);
    }

    /// <summary>
    /// Watches the content file's directory, filtered to that file's name, so that creation,
    /// deletion and renames of that one file are reported. With no content_source it returns null.
    /// </summary>
    public static FileSystemWatcher? ContentWatch(this Block block)
    {
        if (block.content_source is null)
        {
            return null;
        }

        var info = new FileInfo(block.content_source);
        return new FileSystemWatcher(info.DirectoryName ?? String.Empty, info.Name);
    }

    /// <summary>
    /// Opening with FileShare.ReadWrite allows reading while another process still has the file
    /// open for writing. A missing file or any read error gives null.
    /// </summary>
    public static string? ContentRead(this Block block)
    {
        try
        {
            if (!File.Exists(block.content_source))
            {
                return null;
            }

            using var stream = File.Open(block.content_source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Inline content is used only when no content_source is set. Otherwise the file text is used,
    /// which may be null.
    /// </summary>
    public static string? ContentText(this Block block)
    {
        return block.content_source is null ? block.content : block.ContentRead();
    }

    /// <summary>
    /// The back colour becomes a solid brush. If the media yields a bitmap, the image is painted
    /// over that colour (transparent if unset), and a failed load falls back to the solid colour.
    /// </summary>
    public static Brush? Background(this Block block, IContext o)
    {
        SolidColorBrush? solid = (block.back_color is { } text) ?
            text.HtmlColorBrush() : null;
        return (block.Media is { } media &&
            media.Bitmap(o, block) is { } cover) ?
                cover.Brush(block).Paint(solid ?? Brushes.Transparent, block) :
                solid;
    }

    public static Brush? Foreground(this Block block)
    {
        return (block.fore_color is { } text) ?
            text.HtmlColorBrush() : null;
    }

    /// <summary>
    /// Converts a percentage to a 0 to 1 scale, for example 50 becomes 0.5. An unset volume gives
    /// null.
    /// </summary>
    public static double? Volume(this Block block)
    {
        return (block.volume is not null and var volume) ?
            volume.Value / 100.0 : null;
    }

    public static void Apply(this TextBlock elem, IContext a, FileSystemWatcher watch)
    {
        // The watcher is configured inside BeginInit/EndInit. It is disposed when the element
        // unloads, so it stops raising events once the text is off screen.
        elem.Unloaded += OnUnloaded;
        watch.BeginInit();
        watch.Changed += OnFileChanged;
        watch.Created += OnFileChanged;
        watch.Deleted += OnFileChanged;
        watch.Renamed += OnFileChanged;
        watch.EnableRaisingEvents = true;
        watch.EndInit();

        // Watcher events arrive off the UI thread, so the new text is set through the dispatcher.
        // Deleting the file makes TextRead return null, which clears the text.
        void OnFileChanged(object a, FileSystemEventArgs e)
        {
            var text = Common.TextRead(e.FullPath);
            elem.Dispatcher.Invoke(() => elem.Text = text);
        }

        void OnUnloaded(object a, RoutedEventArgs e)
        {
            watch.Dispose();
        }
    }

    /// <summary>
    /// The font name is applied only when set. Bold and italic are always assigned, so a null flag
    /// resets any earlier bold or italic to normal.
    /// </summary>
    public static void Apply(this TextBlock elem, IContext a, Font font)
    {
        if (font.font_name is { } name)
        {
            elem.FontFamily = new FontFamily(name);
        }

        if (font.font_bold is true)
        {
            elem.FontWeight = System.Windows.FontWeights.Bold;
        }
        else
        {
            elem.FontWeight = System.Windows.FontWeights.Normal;
        }

        if (font.font_italic is true)
        {
            elem.FontStyle = System.Windows.FontStyles.Italic;
        }
        else
        {
            elem.FontStyle = System.Windows.FontStyles.Normal;
        }
    }

    /// <summary>
    /// When both are present, the action's Content result overwrites args.content because it is
    /// assigned second.
    /// </summary>
    public static void Apply(this TextBlock elem, IContext a, Interaction act)
    {
        Interaction.Arguments args = act.todo.args;
        if (args.content is { } content)
        {
            elem.Text = content;
        }
        if (act.Content is { } cont)
        {
            elem.Text = act.Content();
        }
    }

    /// <summary>
    /// Each style value from the action's arguments overrides the block's value. Unset name and
    /// colour keep what the element already has, and an unset size uses the block's resolved size,
    /// including auto sizing.
    /// </summary>
    public static void Apply(this TextBlock elem, IContext o, Interaction act, Block block)
    {
        Interaction.Arguments args = act.todo.args;
        bool? bold = args.bold ?? block.font_bold;
        bool? italic = args.italic ?? block.font_italic;
        string? font_name = args.font_name ?? block.font_name;
        double font_size = (args.font_size is { } size) ? size : block.FontSize();
        string? fore_color = args.fore_color ?? block.fore_color;
        string? back_color = args.back_color ?? block.back_color;

        elem.FontWeight = (bold is true) ? FontWeights.Bold : FontWeights.Normal;
        elem.FontStyle = (italic is true) ? FontStyles.Italic : FontStyles.Normal;
        elem.FontFamily = (font_name is null) ? elem.FontFamily : new FontFamily(font_name);
        elem.FontSize = font_size;
        // A colour string that does not resolve gives a transparent foreground rather than keeping
        // the old one.
        elem.Foreground = (fore_color is { } a) ?
                a.HtmlColorBrush() ?? Brushes.Transparent : elem.Foreground;

        // The background can change only when the element sits inside a Border, such as the
        // wrapper built by the animated Draw. The action's image takes priority, then the back
        // colour, then transparent.
        if (VisualTreeHelper.GetParent(elem) is Border border)
        {
            border.Background = act.Background is { } med &&
                med.Bitmap(o, block) is { } c ?
                c.Brush(block).Frozen() :
                back_color?.HtmlColorBrush()?.Frozen() ?? Brushes.Transparent;
        }
    }

    /// <summary>
    /// Empty text is measured as "A" so the result still has a usable line height. The Typeface and
    /// DPI come from the element's current settings.
    /// </summary>
    public static System.Windows.Media.FormattedText FormattedText(this TextBlock elem, double size)
    {
        return new System.Windows.Media.FormattedText(
            elem.Text == String.Empty ? "A" : elem.Text, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(elem.FontFamily, elem.FontStyle,
                elem.FontWeight, elem.FontStretch),
            size, elem.Foreground,
            VisualTreeHelper.GetDpi(elem).PixelsPerDip);
    }

    public static System.Windows.Media.FormattedText FormattedText(this TextBlock elem)
    {
        return elem.FormattedText(elem.FontSize);
    }
    #endregion

    #region Font
    public static FontFamily FontFamily(this Font font)
    {
        // The family string lists fallback faces separated by commas, and WPF tries them in order
        // for missing glyphs. The same default is used in the Media and Playitem overloads.
        return font.font_name is { } x ? new FontFamily(x) : new FontFamily("Microsoft JhengHei, Arial");
    }

    public static FontWeight FontWeight(this Font font)
    {
        return font.font_bold is not true ? FontWeights.Normal : FontWeights.Bold;
    }

    public static FontStyle FontStyle(this Font font)
    {
        return font.font_italic is not true ? FontStyles.Normal : FontStyles.Italic;
    }

    /// <summary>
    /// 24.0 is the default size when the font sets none. Block.FontSize treats only an explicit 0.0
    /// as the auto-size signal.
    /// </summary>
    public static double FontSize(this Font font)
    {
        return font.font_size is { } x ? x : 24.0;
    }
    #endregion

    #region Media
    /// <summary>
    /// Same fallback order as the Block overloads: font_prop, then the media's own fields through
    /// the Font conversion, then fixed defaults.
    /// </summary>
    public static FontFamily FontFamily(this Media media)
    {
        return media.font_prop?.FontFamily() ?? ((Font)media)?.FontFamily() ?? new FontFamily("Microsoft JhengHei, Arial");
    }

    public static FontWeight FontWeight(this Media media)
    {
        return media.font_prop?.FontWeight() ?? ((Font)media)?.FontWeight() ?? FontWeights.Normal;
    }

    public static FontStyle FontStyle(this Media media)
    {
        return media.font_prop?.FontStyle() ?? ((Font)media)?.FontStyle() ?? FontStyles.Normal;
    }

    public static double FontSize(this Media media)
    {
        return media.font_prop?.FontSize() ?? ((Font)media)?.FontSize() ?? 24.0;
    }

    public static Uri? Url(this Media media)
    {
        // Null or empty content gives no URI. RelativeOrAbsolute accepts both file paths and full
        // URLs.
        return string.IsNullOrEmpty(media.content) ? null :
            new Uri(media.content, UriKind.RelativeOrAbsolute);
    }

    public static bool Mute(this Media media)
    {
        return false;
    }

    public static TimeSpan AnimateDuration(this Playitem playitem)
    {
        // The fade effect (5) runs 700 ms and the slide effects 500 ms. The animated Draw uses the
        // same length for the outgoing fade.
        return TimeSpan.FromMilliseconds((playitem.effect == 5) ? 700 : 500);
    }

    public static FontFamily FontFamily(this Playitem playitem)
    {
        return playitem.Media?.FontFamily() ?? new FontFamily("Microsoft JhengHei, Arial");
    }

    public static FontWeight FontWeight(this Playitem playitem)
    {
        return playitem.Media?.FontWeight() ?? FontWeights.Normal;
    }

    public static FontStyle FontStyle(this Playitem playitem)
    {
        return playitem.Media?.FontStyle() ?? FontStyles.Normal;
    }

    public static double FontSize(this Playitem playitem)
    {
        return playitem.Media?.FontSize() ?? 24.0;
    }

    /// <summary>
    /// With no media or no fore colour the result is null, and callers then pick their own default.
    /// </summary>
    public static Brush? Foreground(this Playitem playitem)
    {
        return (playitem.Media?.fore_color is not {} fore) ?
            null : fore.HtmlColorBrush();
    }

    /// <summary>
    /// Only media_type_id 1 produces an image background. Any null in the URI, bitmap or brush
    /// chain, or another media type, falls back to the solid back colour, which may itself be null.
    /// </summary>
    public static Brush? Background(this Playitem playitem, IContext o, Block view)
    {
        SolidColorBrush? solid = (playitem.Media is { } media &&
            media.back_color is { } text) ?
                text.HtmlColorBrush() : null;

        return (playitem.Media?.media_type_id != 1 ? null :
            playitem.Media?.Uri?.Bitmap(o, view)?.Brush(playitem)?.Paint(solid ?? Brushes.Transparent, view)) ?? solid;
    }

    /// <summary>
    /// For the vertical scroll effects 1 and 2 each character is placed on its own line, so "AB"
    /// becomes "A\nB". All other effects strip line breaks so the text stays on one line.
    /// </summary>
    public static string ContentText(this Playitem playitem)
    {
        string content = playitem.Media?.content ?? string.Empty;
        return playitem.effect switch
        {
            1 => String.Join("\n", content.ToCharArray()),
            2 => String.Join("\n", content.ToCharArray()),
            _ => content.Replace("\n", string.Empty)
        };
    }
    #endregion

    #region Program
    /// <summary>
    /// Returns null when the file is missing or any open or read step throws. FileShare.ReadWrite
    /// lets it read a file that another process is writing.
    /// </summary>
    public static string? TextRead(this string filename, Encoding encoding)
    {
        if (!File.Exists(filename))
        {
            return null;
        }

        try
        {
            using var stream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream, encoding);
            return reader.ReadToEnd();
        }
        catch
        {
            return null;
        }
    }

    public static string? TextRead(this string filename) => filename.TextRead(Encoding.UTF8);

    public static System.Windows.Media.Color? HtmlColorTiny3(this string text)
    {
        return ColorConverter.ConvertFromString(text) is Color color ? color : null;
    }

    public static System.Windows.Media.Color? HtmlColorTiny4(this string text)
    {
        return ColorConverter.ConvertFromString(text) is System.Windows.Media.Color color ?
            System.Windows.Media.Color.FromArgb(color.B, color.A, color.R, color.G) : null;
    }

    public static Color? HtmlColorRGB(this string text)
    {
        return ColorConverter.ConvertFromString(text) is System.Windows.Media.Color color ?
            color : null;
    }

    public static System.Windows.Media.Color? HtmlColorRGBA(this string text)
    {
        return ColorConverter.ConvertFromString(text) is System.Windows.Media.Color color ?
            System.Windows.Media.Color.FromArgb(color.B, color.A, color.R, color.G) : null;
    }

    /// <summary>
    /// Dispatches on string length: 4 and 5 are the short "#RGB" and "#RGBA" forms, 7 and 9 the
    /// full forms, and an empty string is transparent. Named colours and other lengths go straight
    /// to the converter.
    /// </summary>
    public static System.Windows.Media.Color? HtmlColor(this string text)
    {
        return text.Length switch
        {
            0 => Colors.Transparent,
            4 => text.HtmlColorTiny3(),
            5 => text.HtmlColorTiny4(),
            7 => text.HtmlColorRGB(),
            9 => text.HtmlColorRGBA(),
            _ => ColorConverter.ConvertFromString(text) is Color color ? color : null
        };
    }

    public static SolidColorBrush? HtmlColorBrush(this string text)
    {
        // The brush is frozen, so it can be shared and used from threads other than the one that
        // created it. Null is returned when the colour does not resolve.
        return text.HtmlColor() is { } a ? new SolidColorBrush(a).Frozen() : null;
    }

    /// <summary>
    /// Unlike the block version, a program image is not letterboxed over its colour. The colour is
    /// used only when there is no media image.
    /// </summary>
    public static Brush? Background(this Program prog, IContext o)
    {
        SolidColorBrush? solid = (prog.back_color is { } text) ?
            text.HtmlColorBrush() : null;
        return (prog.Media is { } media &&
            media.Bitmap(o, prog) is { } cover) ?
                cover.Brush(prog) : solid;
    }

    /// <summary>
    /// The Size-based overloads convert program, block or element dimensions into a Size with h and
    /// w set. All of them end in the URI decoder below.
    /// </summary>
    public static BitmapImage? Bitmap(this Media media, IContext o, Size<int> view)
    {
        return (media.Uri is not {} uri) ? null : uri.Bitmap(o, view);
    }

    public static BitmapImage? Bitmap(this Media media, IContext o, Program view)
    {
        return media.Bitmap(o, new Size<int>()
        {
            h = view.height,
            w = view.width
        });
    }

    public static BitmapImage? Bitmap(this Media media, IContext o, Block view)
    {
        return media.Bitmap(o, new Size<int>()
        {
            h = view.height,
            w = view.width
        });
    }

    public static BitmapImage? Bitmap(this Media media, IContext o, FrameworkElement view)
    {
        return media.Bitmap(o, new Size<int>()
        {
            h = (int)view.Height,
            w = (int)view.Width
        });
    }

    public static BitmapImage? Bitmap(this Media media, Size<int> view)
    {
        return (media.Uri is not {} uri) ? null : uri.Bitmap(view);
    }

    /// <summary>
    /// Cancellation is rethrown so callers can stop work. Any other load failure is reported
    /// through the context's Emit, and null is returned so the caller falls back to a colour.
    /// </summary>
    public static BitmapImage? Bitmap(this Uri uri, IContext o, Size<int> view)
    {
        try
        {
            return uri.Bitmap(view);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            o.Emit(e);
            return null;
        }
    }

    public static BitmapImage? Bitmap(this Uri uri, IContext o, Block view)
    {
        return uri.Bitmap(o, new Size<int>()
        {
            h = view.height,
            w = view.width
        });
    }

    public static BitmapImage? Bitmap(this Uri uri, Size<int> view)
    {
        // DelayCreation reads the header and metadata without decoding the pixels. That gives the
        // orientation and the native width cheaply.
        var data = BitmapFrame.Create(uri, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        var meta = data.Metadata as BitmapMetadata;
        var info = meta?.Orientation();
        var cover = new BitmapImage();
        cover.BeginInit();
        cover.UriSource = uri;
        // OnLoad decodes everything during EndInit. Freeze can then succeed, and the frozen image
        // can be used across threads.
        cover.CacheOption = BitmapCacheOption.OnLoad;
        // Decodes at most twice the view width and never more than the native width. Example: a
        // 4000 px photo in an 800 px view decodes at 1600 px. Height scales to keep the aspect
        // ratio.
        cover.DecodePixelWidth = Math.Min(data.PixelWidth, view.w * 2);
        // Maps the EXIF orientation to a clockwise rotation. The enum values follow the EXIF tag
        // numbers, so 6 becomes Rotate90 and 8 becomes Rotate270, and flipped or unknown values
        // keep the default.
        cover.Rotation = (info is null) ? cover.Rotation :
                (info == Common.Photo.Orientation.Rotate90) ?
                    System.Windows.Media.Imaging.Rotation.Rotate270 :
                (info == Common.Photo.Orientation.Rotate180) ?
                    System.Windows.Media.Imaging.Rotation.Rotate180 :
                (info == Common.Photo.Orientation.Rotate270) ?
                    System.Windows.Media.Imaging.Rotation.Rotate90 : cover.Rotation;
        cover.EndInit();
        cover.Freeze();
        return cover;
    }

    /// <summary>
    /// A transparent colour, Fill or UniformToFill already covers the whole view, so the brush is
    /// returned as is. Otherwise the image is drawn fitted and centred over a unit rectangle filled
    /// with the colour, giving coloured bars.
    /// </summary>
    public static Brush Paint(this ImageBrush image, SolidColorBrush color, Size<int> view)
    {
        if (color.Color == Colors.Transparent)
        {
            return image;
        }

        if (image.Stretch == Stretch.Fill)
        {
            return image;
        }

        if (image.Stretch == Stretch.UniformToFill)
        {
            return image;
        }

        var set = new DrawingGroup();
        // Fits the image inside the view and expresses its size as fractions of the view. Example:
        // view 400 by 200 with a 100 by 100 image gives scale min(4, 2) = 2, size 200 by 200,
        // fractions 0.5 by 1, and origin (0.25, 0). The colour shows in the left and right
        // quarters.
        var max = Math.Min(view.w / image.ImageSource.Width, view.h / image.ImageSource.Height);
        var aw = image.ImageSource.Width * max;
        var ah = image.ImageSource.Height * max;
        var zw = aw / view.w;
        var zh = ah / view.h;
        var rx = 0.5 - zw / 2.0;
        var ry = 0.5 - zh / 2.0;
        set.Children.Add(new GeometryDrawing()
        {
            Geometry = new RectangleGeometry(new Rect(0, 0, 1, 1)).Frozen(),
            Brush = color
        });
        set.Children.Add(new ImageDrawing()
        {
            Rect = new Rect(rx, ry, zw, zh),
            ImageSource = image.ImageSource
        });
        return new DrawingBrush(set.Frozen()).Frozen();
    }

    public static Brush Paint(this ImageBrush image, SolidColorBrush color, Block view)
    {
        return image.Paint(color, new Size<int>()
        {
            h = view.height,
            w = view.width
        });
    }

    public static Brush Paint(this ImageBrush image, SolidColorBrush color, FrameworkElement view)
    {
        return image.Paint(color, new Size<int>()
        {
            h = (int)view.Height,
            w = (int)view.Width
        });
    }

    /// <summary>
    /// Stretch code 1 maps to Fill and 2 to Uniform. Any other value, including 0, is treated as
    /// Fill. The play item and block overloads use the same mapping.
    /// </summary>
    public static ImageBrush Brush(this BitmapImage bitmap, IProgram.Skd.Button.Property button)
    {
        return bitmap.Brush((button.Stretch) switch
        {
            1 => Stretch.Fill,
            2 => Stretch.Uniform,
            _ => Stretch.Fill
        }).Frozen();
    }

    public static ImageBrush Brush(this BitmapImage bitmap, Playitem playitem)
    {
        return bitmap.Brush((playitem.stretch) switch
        {
            1 => Stretch.Fill,
            2 => Stretch.Uniform,
            _ => Stretch.Fill
        }).Frozen();
    }

    public static ImageBrush Brush(this BitmapImage bitmap, Program prog)
    {
        // 裁切「圖片會讓播放器界面變小」，所以要強制禁用
        return bitmap.Brush(Stretch.Fill).Frozen();
    }

    public static ImageBrush Brush(this BitmapImage bitmap, Block block)
    {
        return bitmap.Brush((block.stretch) switch
        {
            1 => Stretch.Fill,
            2 => Stretch.Uniform,
            _ => Stretch.Fill
        }).Frozen();
    }

    public static ImageBrush Brush(this BitmapImage bitmap, Stretch stretch)
    {
        return new ImageBrush()
        {
            Stretch = stretch,
            ImageSource = bitmap
        };
    }

    public record Photo
    {
        /// <summary>
        /// The values 1 to 8 match the EXIF orientation tag, and 0 marks a missing or unreadable
        /// tag.
        /// </summary>
        public enum Orientation
        {
            Unknown = 0,
            Normal = 1,
            FlipHorizontal = 2,
            Rotate180 = 3,
            FlipVertical = 4,
            Transpose = 5,
            Rotate270 = 6,
            Transverse = 7,
            Rotate90 = 8
        }
    }

    /// <summary>
    /// The orientation is read only when the metadata holds the query and it yields a ushort.
    /// Otherwise Unknown is returned, and the decoder then leaves the image unrotated.
    /// </summary>
    public static Photo.Orientation Orientation(this BitmapMetadata metadata)
    {
        const string name = "System.Photo.Orientation";
        return (metadata.ContainsQuery(name) ? metadata.GetQuery(name) : null)
            is ushort value ? (Photo.Orientation)value : Photo.Orientation.Unknown;
    }
    #endregion
}
