/*
 * Draws a styled text string into a view and, for scroll and page effects, animates it with a
 * TranslateTransform once layout has sized it. Text holds the style and builds a new TextBlock
 * each time Element is read. DrawContext turns a program item into a DataContext, wraps the
 * TextBlock in a Viewbox inside a clipping Border, and hooks SizeChanged. The Animate overloads
 * then take start, end and key frames from the measured sizes, and Duration maps pixel distance
 * and Speed to time.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

#pragma warning disable IDE0060
#pragma warning disable IDE1006

namespace RallaVia.Drawing;

/// <summary>
/// Unset values keep their defaults, including null brushes and a FontSize of 0, which Element
/// treats as auto size.
/// </summary>
internal record Text(string Content) {
    public HorizontalAlignment Horizontal { get; init; }
    public VerticalAlignment Vertical { get; init; }
    public TextWrapping TextWrapping { get; init; }
    public TextTrimming TextTrimming { get; init; }
    public Brush Foreground { get; init; }
    public Brush Background { get; init; }
    public FontStretch FontStretch { get; init; }
    public FontFamily FontFamily { get; init; }
    public FontWeight FontWeight { get; init; }
    public FontStyle FontStyle { get; init; }
    public Size RenderSize { get; init; }
    public double FontSize { get; init; }
    /// <summary>
    /// Measures a copy whose FontSize is 1, so the copy's Element uses 1 and never calls AutoSize
    /// again. WPF.AutoSize receives that 1-point block and RenderSize.
    /// </summary>
    public double AutoSize => WPF.AutoSize((this with { FontSize = 1 }).Element, RenderSize);

    /// <summary>
    /// Every read builds a new TextBlock. Its background stays transparent because the Border in
    /// Paint draws the Text's Background.
    /// </summary>
    public TextBlock Element => new() {
        HorizontalAlignment = Horizontal,
        VerticalAlignment = Vertical,
        TextWrapping = TextWrapping,
        TextTrimming = TextTrimming,
        Foreground = Foreground,
        Background = Brushes.Transparent,
        FontStretch = FontStretch,
        FontFamily = FontFamily,
        FontWeight = FontWeight,
        FontStyle = FontStyle,
        FontSize = FontSize != 0 ? FontSize : AutoSize,
        Text = Content,
    };

    public record DrawContext(View View) : Render.IContent<Program.IContent> {
        /// <summary>
        /// A schema duration of -1 loops forever, and 0 plays once and then cancels the context.
        /// Any other value plays one pass without cancelling. A missing speed counts as 1.
        /// </summary>
        public Task Paint(IContext o, Program.IContent item) => Paint(o, new DataContext(WPF.Textify(item, o)) {
            PlayLoop = item.Schema.duration == -1,
            PlayOnce = item.Schema.duration == 0,
            Effect = item.Effect,
            Speed = (uint)item.Schema.speed.GetValueOrDefault(1),
        });

        public Task Paint(IContext o, DataContext datactx) {
            return View.Draw(o, (dc) => {
                var elem = datactx.Text.Element;
                // Wrapping needs a bounded width, since the Viewbox gives its child unlimited
                // space, so the element takes the block's schema width.
                if (elem.TextWrapping != TextWrapping.NoWrap)
                    elem.Width = View.Block.Schema.width;

                // Stretch None keeps the text at its own size, and the Viewbox only places it by
                // the alignments.
                var port = new Viewbox {
                    Child = elem,
                    Stretch = Stretch.None,
                    VerticalAlignment = datactx.Text.Vertical,
                    HorizontalAlignment = datactx.Text.Horizontal,
                };
                // ClipToBounds hides text that has scrolled outside the border.
                var b = new Border {
                    Background = datactx.Text.Background,
                    Padding = WPF.Padding,
                    Child = port,
                    ClipToBounds = true,
                };

                // Animation starts from SizeChanged because ActualWidth and ActualHeight are only
                // known after layout. TweetSlide pages the Viewbox, and every other effect except
                // None moves the TextBlock itself.
                switch (datactx.Effect) {
                case Program.Effect.TweetSlide:
                    elem.SizeChanged += (_, e) => datactx.Animate(o, port);
                    break;
                case not Program.Effect.None:
                    elem.SizeChanged += (_, e) => datactx.Animate(o, elem);
                    break;
                }
                View.Then(o, elem, b);
                Common.Draw(dc, b);
            });
        }
    }

    public record DataContext(Text Text) {
        public Program.Effect Effect;
        public bool PlayLoop;
        public bool PlayOnce;
        /// <summary>
        /// This default only matters when a DataContext is built directly, without the item-based
        /// Paint.
        /// </summary>
        public uint Speed = 1;


        public void Animate(IContext o, TextBlock elem)
        {
            if (o.Cancelled()) return;
            if (Effect == Program.Effect.None) return;
            if (Effect == Program.Effect.TweetSlide) return;
            // The first run replaces the identity transform, so later SizeChanged events cannot
            // stack a second animation.
            if (elem.RenderTransform != Transform.Identity) return;
            if (string.IsNullOrEmpty(elem.Text)) return;

            TextOptions.SetTextFormattingMode(elem, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(elem, TextRenderingMode.Grayscale);
            TextOptions.SetTextHintingMode(elem, TextHintingMode.Fixed);
            var transform = new TranslateTransform();
            elem.RenderTransform = transform;
            // Removing both animations on Unloaded stops them running for an element that is no
            // longer shown.
            elem.Unloaded += (_, e) => {
                transform.BeginAnimation(TranslateTransform.XProperty, null);
                transform.BeginAnimation(TranslateTransform.YProperty, null);
            };
            var anim = new DoubleAnimation {
                RepeatBehavior = PlayLoop ? RepeatBehavior.Forever : new RepeatBehavior(1),
            };
            // Completion cancels the context, which ends the item after one pass.
            if (PlayOnce) {
                anim.Completed += (_, e) => o.Cancel();
            }
            switch (Effect) {
            case Program.Effect.ScrollUp:
                // Each scroll starts fully outside the visible area on one side and ends fully
                // outside on the other, so it travels the text size plus the area size. For
                // ScrollUp, text 300 high in an area 90 high goes from Y 90 to Y -300, a 390 px
                // travel.
                anim.Duration = Duration(elem.ActualHeight + Text.RenderSize.Height);
                anim.From = transform.Y = Text.RenderSize.Height;
                anim.To = -elem.ActualHeight;
                transform.BeginAnimation(TranslateTransform.YProperty, anim.Frozen());
                break;
            case Program.Effect.ScrollDown:
                anim.Duration = Duration(elem.ActualHeight + Text.RenderSize.Height);
                anim.From = transform.Y = -elem.ActualHeight;
                anim.To = Text.RenderSize.Height;
                transform.BeginAnimation(TranslateTransform.YProperty, anim.Frozen());
                break;
            case Program.Effect.ScrollLeft:
                anim.Duration = Duration(elem.ActualWidth + Text.RenderSize.Width);
                anim.From = transform.X = Text.RenderSize.Width;
                anim.To = -elem.ActualWidth;
                transform.BeginAnimation(TranslateTransform.XProperty, anim.Frozen());
                break;
            case Program.Effect.ScrollRight:
                anim.Duration = Duration(elem.ActualWidth + Text.RenderSize.Width);
                anim.From = transform.X = -elem.ActualWidth;
                anim.To = Text.RenderSize.Width;
                transform.BeginAnimation(TranslateTransform.XProperty, anim.Frozen());
                break;
            // This effect scrolls the same way as ScrollUp.
            case Program.Effect.TweetColorCycle:
                anim.Duration = Duration(elem.ActualHeight + Text.RenderSize.Height);
                anim.From = transform.Y = Text.RenderSize.Height;
                anim.To = -elem.ActualHeight;
                transform.BeginAnimation(TranslateTransform.YProperty, anim.Frozen());
                break;
            }
        }

        /// <summary>
        /// Only for TweetSlide, this shows the text one page of whole lines at a time, jumping up
        /// by one page height per step.
        /// </summary>
        public void Animate(IContext o, Viewbox view)
        {
            if (o.Cancelled()) return;
            if (view.Child is not TextBlock elem) return;
            if (Effect != Program.Effect.TweetSlide) return;
            if (elem.RenderTransform != Transform.Identity) return;
            if (string.IsNullOrEmpty(elem.Text)) return;

            // Newlines are replaced before measuring, and the measured Height is then used as the
            // height of one line.
            var FormattedText = WPF.FormattedText(elem, elem.Text.Replace('\n', '\0'));
            var TextLines = Math.Floor(elem.ActualHeight / FormattedText.Height);
            // A block shorter than one line still shows one line per page.
            var PageLines = Math.Max(1, Math.Floor(Text.RenderSize.Height / FormattedText.Height));
            var PageHeight = PageLines * FormattedText.Height;

            // Clipping to whole lines keeps a partly cut line from showing below the page.
            view.Clip = new RectangleGeometry(new(0, 0, elem.ActualWidth, PageHeight));
            var transform = new TranslateTransform();
            elem.RenderTransform = transform;
            elem.Unloaded += (_, e) => transform.BeginAnimation(TranslateTransform.YProperty, null);
            var anim = new DoubleAnimationUsingKeyFrames {
                RepeatBehavior = PlayLoop ? RepeatBehavior.Forever : new RepeatBehavior(1),
            };
            if (PlayOnce)
                anim.Completed += (_, e) => o.Cancel();
            // The animation has one discrete key frame per page, at equal fractions of the
            // duration. With ActualHeight 300, line height 20 and an area height of 90, there are
            // 15 text lines and 4 lines per page. That gives PageHeight 80 and frames at 0, 25, 50
            // and 75 percent, with Y values of 0, -80, -160 and -240.
            var frames = Math.Ceiling(TextLines / PageLines);
            for (var i = 0; i < frames; ++i) {
                anim.KeyFrames.Add(new DiscreteDoubleKeyFrame {
                    KeyTime = KeyTime.FromPercent(i / frames),
                    Value = -i * PageHeight,
                });
            }
            // The timing uses the same distance as a full vertical scroll, 390 px in the example
            // above.
            var dist = elem.ActualHeight + Text.RenderSize.Height;
            anim.Duration = Duration(dist);
            transform.BeginAnimation(TranslateTransform.YProperty, anim.Frozen());
        }

        /// <summary>
        /// At Speed 3 over 390 px this gives (395 / 24) * (520 - 120) ≈ 6583 ms. Speed is a uint
        /// times an int, so the product is a long. A large speed therefore gives a negative
        /// difference, which Math.Max raises to 40 instead of letting it wrap.
        /// </summary>
        public TimeSpan Duration(double distance) {
            int ticksPerPx    = 5;
            int secondPerTick = 520;
            int speedComp     = 40;
            const int refreshRate  = 24; // Hz
            // Speed 1 over 1000 px gives (1005 / 24) * (520 - 40) ≈ 20100 ms. Each extra Speed
            // step takes 40 off the 520 factor, so higher speeds are shorter, down to a factor of
            // 40 from speed 12 on.
            return TimeSpan.FromMilliseconds( (distance+ticksPerPx)/refreshRate * Math.Max(secondPerTick - Speed*speedComp, speedComp));
        }
    }
}
