/*
 * Static extension helpers that turn schedule data for programs, blocks and interactions into WPF
 * objects such as text settings, brushes, decoded bitmaps, alignments and fonts, plus a family of
 * Draw methods that move work onto the UI dispatcher. Every Draw overload leads into the
 * dispatcher-and-Func<Task> overload, which runs the callback at Normal priority under the
 * context's cancellation token and hands failures to the context's Emit instead of throwing.
 * Textify builds a Text value from a program item, a block, or a block with an interaction, where
 * interaction arguments override block settings and those override fixed defaults; Apply then
 * copies that Text onto a TextBlock. Colour strings pass through HtmlColor into frozen brushes,
 * and images load through the Bitmap overloads, which cap the decode width at twice the view width
 * and freeze the result where possible.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace RallaVia.Drawing {
    /// <summary>
    /// Apart from the two shared read-only fields below, the members keep no state and build their
    /// results from their arguments.
    /// </summary>
    internal static class WPF {
        /// <summary>
        /// A shared zero-thickness value; Thickness is a struct, so each reader gets its own copy.
        /// </summary>
        public static readonly Thickness Padding = new(0d);
        /// <summary>
        /// The easing is frozen so the one instance can be shared by animations on any thread
        /// without being changed.
        /// </summary>
        public static readonly System.Windows.Media.Animation.IEasingFunction CircleEaseOut = new System.Windows.Media.Animation.CircleEase() { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }.Frozen();

        /// <summary>
        /// The overload all the others lead to. The context's cancellation token is passed to
        /// InvokeAsync, so a cancelled context can keep a queued callback from running. The
        /// returned task is the dispatcher operation, which completes when the async lambda
        /// returns, that is at the callback's first pending await, not when the awaited work ends.
        /// </summary>
        public static Task Draw(this IContext o, System.Windows.Threading.Dispatcher disp, Func<Task> cb) {
            return disp.InvokeAsync(async () => {
                try {
                    // Cancellation is swallowed silently, while OperationFailed and any other
                    // exception go to the context's Emit, so no error escapes onto the dispatcher.
                    await cb();
                } catch (OperationCanceledException) {
                } catch (OperationFailed e) {
                    o.Emit(e);
                }catch (Exception e) {
                    o.Emit(e);
                }
            }, System.Windows.Threading.DispatcherPriority.Normal, o.Cancellation()).Task;
        }

        /// <summary>
        /// Wraps a synchronous callback as a completed task so it gets the same dispatching and
        /// error handling; the callback has finished by the time the lambda returns.
        /// </summary>
        public static Task Draw(this IContext o, System.Windows.Threading.Dispatcher disp, Action cb) {
            return o.Draw(disp, () => { cb(); return Task.CompletedTask; });
        }

        /// <summary>
        /// Runs on the application dispatcher, so MainWindow is read on the UI thread it belongs
        /// to. The callback is skipped, with a completed task, when there is no main window or the
        /// window is Hidden or Collapsed.
        /// </summary>
        public static Task Draw(this IContext o, Func<System.Windows.Window, Task> cb) {
            return o.Draw(() => {
                var window = System.Windows.Application.Current.MainWindow;
                if (window is null) {
                    return Task.CompletedTask;
                }
                if (window.Visibility is not System.Windows.Visibility.Visible) {
                    return Task.CompletedTask;
                }
                return cb(window);
            });
        }

        /// <summary>
        /// Synchronous form of the window overload, with the same skip rules.
        /// </summary>
        public static Task Draw(this IContext o, Action<System.Windows.Window> cb) {
            return o.Draw(window => { cb(window); return Task.CompletedTask; });
        }

        /// <summary>
        /// Reads the current Application's dispatcher, so an Application must exist when this is
        /// called.
        /// </summary>
        public static Task Draw(this IContext o, Func<Task> cb) {
            return o.Draw(System.Windows.Application.Current.Dispatcher, cb);
        }

        public static Task Draw(this IContext o, Action cb) {
            return o.Draw(System.Windows.Application.Current.Dispatcher, cb);
        }


        /// <summary>
        /// Builds a FormattedText from the TextBlock's font, brush and DPI at the given size, laid
        /// out left to right in the current culture. Empty text is replaced by "A" so there is
        /// always one glyph to measure.
        /// </summary>
        public static FormattedText FormattedText(this System.Windows.Controls.TextBlock elem, double size) {
            return new FormattedText(string.IsNullOrEmpty(elem.Text) ? "A" : elem.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                    new Typeface(elem.FontFamily, elem.FontStyle, elem.FontWeight, elem.FontStretch), size, elem.Foreground, VisualTreeHelper.GetDpi(elem).PixelsPerDip);
        }

        /// <summary>
        /// Measures the given text at the element's own FontSize instead; empty text is likewise
        /// measured as "A".
        /// </summary>
        public static FormattedText FormattedText(this System.Windows.Controls.TextBlock elem, string text) {
            return new FormattedText(string.IsNullOrEmpty(text) ? "A" : text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                    new Typeface(elem.FontFamily, elem.FontStyle, elem.FontWeight, elem.FontStretch), elem.FontSize, elem.Foreground, VisualTreeHelper.GetDpi(elem).PixelsPerDip);
        }

        public static FormattedText FormattedText(this System.Windows.Controls.TextBlock elem) {
            return elem.FormattedText(elem.FontSize);
        }

        // TextBlock <- Text, TextTrimming, FontXXX
        public static double AutoSize(this System.Windows.Controls.TextBlock elem, System.Windows.Size draw) {
            // Measures the text at font size 1 as one unwrapped line; since glyph size grows about
            // linearly with font size, each ratio below is the size at which that dimension just
            // fills the area.
            var text = elem.FormattedText(1d);
            // The smaller ratio wins so the text fits both ways. Example: at size 1 the text is 5
            // wide and 1.3 tall; a 200 by 40 area gives min(40, 30.8), so about 30.8.
            return Math.Min(draw.Width / text.Width, draw.Height / text.Height);
        }

        /// <summary>
        /// Null or "none" clear any running Visibility animation by passing null, which returns
        /// Visibility to its base value; any other unrecognised effect leaves the current animation
        /// in place.
        /// </summary>
        public static void Effect(this System.Windows.Controls.TextBlock elem, Interaction.IElement act) {
            if (act.Schema.todo.args.transition_effect is null) {
                elem.BeginAnimation(System.Windows.Controls.TextBlock.VisibilityProperty, default); return;
            }
            if (act.Schema.todo.args.transition_effect is "none") {
                elem.BeginAnimation(System.Windows.Controls.TextBlock.VisibilityProperty, default); return;
            }
            if (act.Schema.todo.args.transition_effect is "flicker") {
                // One cycle lasts a second: visible at 0, hidden at 0.5, visible again at 1, so a
                // finite run ends visible. flicker_count sets the number of cycles, defaulting to
                // 1, and a value below 1, such as 0 or -2, repeats forever. Example: flicker_count
                // 3 blinks three times over three seconds.
                var anim = new System.Windows.Media.Animation.ObjectAnimationUsingKeyFrames() {
                    RepeatBehavior = (act.Schema.todo.args.flicker_count ?? 1) < 1 ? System.Windows.Media.Animation.RepeatBehavior.Forever : new System.Windows.Media.Animation.RepeatBehavior(act.Schema.todo.args.flicker_count ?? 1d)
                };
                anim.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteObjectKeyFrame() { KeyTime = System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0d)), Value = System.Windows.Visibility.Visible });
                anim.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteObjectKeyFrame() { KeyTime = System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5d)), Value = System.Windows.Visibility.Hidden });
                anim.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteObjectKeyFrame() { KeyTime = System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1d)), Value = System.Windows.Visibility.Visible });
                elem.BeginAnimation(System.Windows.Controls.TextBlock.VisibilityProperty, anim.Frozen());
            }
        }

        /// <summary>
        /// Copies a Text's layout, font and brush settings onto the TextBlock; Background and
        /// RenderSize are not copied.
        /// </summary>
        public static void Apply(this System.Windows.Controls.TextBlock elem, Text item) {
            elem.HorizontalAlignment = item.Horizontal;
            elem.VerticalAlignment = item.Vertical;
            elem.TextWrapping = item.TextWrapping;
            elem.TextTrimming = item.TextTrimming;
            elem.Foreground = item.Foreground;
            elem.FontStretch = item.FontStretch;
            elem.FontFamily = item.FontFamily;
            elem.FontWeight = item.FontWeight;
            elem.FontStyle = item.FontStyle;
            // A FontSize of 0 means no size was configured (the Size helpers below return 0 when
            // unset), so the Text's AutoSize value is used instead.
            elem.FontSize = item.FontSize is not 0d ? item.FontSize : item.AutoSize;
            // A null Content keeps whatever text the element already shows.
            elem.Text = item.Content ?? elem.Text;
        }

        /// <summary>
        /// The item's Effect decides wrapping, alignment and how the content is shaped. The
        /// background is the item's image or solid colour from Background, else Transparent, and
        /// without a configured fore colour the system highlight-text brush is used.
        /// </summary>
        public static Text Textify(this Program.IContent item, IContext o) {
            return new Text(item.ContentText()) {
                Foreground = item.Foreground() ?? SystemColors.HighlightTextBrush,
                Background = item.Background(o) ?? Brushes.Transparent,
                RenderSize = new(item.Block.Size.w, item.Block.Size.h),
                TextWrapping = item.TextWrapping(), TextTrimming = System.Windows.TextTrimming.None,
                FontStretch = System.Windows.FontStretches.Normal, FontFamily = item.Media.Font.Family(), FontWeight = item.Media.Font.Weight(), FontStyle = item.Media.Font.Style(),
                FontSize = item.Media.Font.Size(),
                Vertical = item.Vertical(), Horizontal = item.Horizontal(),
            };
        }

        /// <summary>
        /// Content comes only from the interaction's arguments, and each font, colour and alignment
        /// value prefers the argument, then the block's setting, then a fixed default. The
        /// background stays transparent, with no wrapping or trimming.
        /// </summary>
        public static Text Textify(this Block.IElement block, Interaction.IElement act) {
            return new Text(act.Schema.todo.args?.content) {
                Foreground = block.Foreground(act) ?? SystemColors.HighlightTextBrush,
                Background = Brushes.Transparent,
                RenderSize = new(block.Size.w, block.Size.h),
                TextWrapping = System.Windows.TextWrapping.NoWrap, TextTrimming = System.Windows.TextTrimming.None,
                FontStretch = System.Windows.FontStretches.Normal, FontFamily = block.Font.Family(act), FontWeight = block.Font.Weight(act), FontStyle = block.Font.Style(act),
                FontSize = block.Font.Size(act),
                Vertical = block.Vertical(act), Horizontal = block.Horizontal(act),
            };
        }

        /// <summary>
        /// Block settings with caller-supplied content and no interaction overrides, using the same
        /// fixed defaults as above.
        /// </summary>
        public static Text Textify(this Block.IElement block, string content) {
            return new Text(content) {
                Foreground = block.Foreground() ?? SystemColors.HighlightTextBrush,
                Background = Brushes.Transparent,
                RenderSize = new(block.Size.w, block.Size.h),
                TextWrapping = System.Windows.TextWrapping.NoWrap, TextTrimming = System.Windows.TextTrimming.None,
                FontStretch = System.Windows.FontStretches.Normal, FontFamily = block.Font.Family(), FontWeight = block.Font.Weight(), FontStyle = block.Font.Style(), FontSize = block.Font.Size(),
                Vertical = block.Vertical(), Horizontal = block.Horizontal(),
            };
        }

        public static Text Textify(this Block.IElement block) {
            // Uses the block's inline content or the text read from its content_source file, and
            // an empty string when neither gives text.
            return block.Textify(block.ContentText() ?? string.Empty);
        }

        /// <summary>
        /// Scrolling right or down and sliding left or up pin the text to the left edge; every
        /// other effect stretches it across the block.
        /// </summary>
        public static HorizontalAlignment Horizontal(this Program.IContent item) {
            return item.Effect switch {
                Program.Effect.ScrollRight => HorizontalAlignment.Left,
                Program.Effect.ScrollDown => HorizontalAlignment.Left,
                Program.Effect.SlideLeft => HorizontalAlignment.Left,
                Program.Effect.SlideUp => HorizontalAlignment.Left,
                _ => HorizontalAlignment.Stretch,
            };
        }

        /// <summary>
        /// Precedence is interaction argument, then block setting, then Center.
        /// </summary>
        public static HorizontalAlignment Horizontal(this Block.IElement block, Interaction.IElement act) {
            return (act.Schema.todo.args?.horizontal_align ?? block.Horizontal ?? Render.Horizontal.Center).Value();
        }

        public static HorizontalAlignment Horizontal(this Block.IElement block) {
            return (block.Horizontal ?? Render.Horizontal.Center).Value();
        }

        /// <summary>
        /// All four scroll directions pin the text to the top; other effects stretch it vertically.
        /// </summary>
        public static VerticalAlignment Vertical(this Program.IContent item) {
            return item.Effect switch {
                Program.Effect.ScrollRight => VerticalAlignment.Top,
                Program.Effect.ScrollDown => VerticalAlignment.Top,
                Program.Effect.ScrollLeft => VerticalAlignment.Top,
                Program.Effect.ScrollUp => VerticalAlignment.Top,
                _ => VerticalAlignment.Stretch,
            };
        }

        /// <summary>
        /// Precedence is interaction argument, then block setting, then Middle.
        /// </summary>
        public static VerticalAlignment Vertical(this Block.IElement block, Interaction.IElement act) {
            return (act.Schema.todo.args?.vertical_align ?? block.Vertical ?? Render.Vertical.Middle).Value();
        }

        public static VerticalAlignment Vertical(this Block.IElement block) {
            return (block.Vertical ?? Render.Vertical.Middle).Value();
        }

        /// <summary>
        /// Only ScrollDown and ScrollRight wrap, matching ContentText, which leaves the source text
        /// unchanged only for these two effects.
        /// </summary>
        public static TextWrapping TextWrapping(this Program.IContent item) {
            return item.Effect switch {
                Program.Effect.ScrollDown or Program.Effect.ScrollRight => System.Windows.TextWrapping.Wrap,
                _ => System.Windows.TextWrapping.NoWrap,
            };
        }

        /// <summary>
        /// Bold when the interaction argument, or failing that the font setting, is true; unset in
        /// both means normal weight.
        /// </summary>
        public static FontWeight Weight(this IProgram.Skd.Font font, Interaction.IElement act) {
            return (act.Schema.todo.args?.bold ?? font.font_bold ?? false) is true ? FontWeights.Bold : FontWeights.Normal;
        }

        public static FontWeight Weight(this IProgram.Skd.Font font) {
            return (font.font_bold ?? false) is true ? FontWeights.Bold : FontWeights.Normal;
        }

        /// <summary>
        /// Uses the interaction's font name, else the font's own, when non-empty; otherwise a fixed
        /// comma-separated list, which WPF tries in order as fallbacks.
        /// </summary>
        public static System.Windows.Media.FontFamily Family(this IProgram.Skd.Font font, Interaction.IElement act) {
            if ((act.Schema.todo.args?.font_name ?? font.font_name) is not null and { Length: > 0 } name) {
                return new(name);
            }
            return new("Microsoft JhengHei, Arial");
        }

        public static System.Windows.Media.FontFamily Family(this IProgram.Skd.Font font) {
            if (font.font_name is not null and { Length: > 0 } name) {
                return new(name);
            }
            return new("Microsoft JhengHei, Arial");
        }

        /// <summary>
        /// Italic follows the same precedence as Weight.
        /// </summary>
        public static FontStyle Style(this IProgram.Skd.Font font, Interaction.IElement act) {
            return (act.Schema.todo.args?.italic ?? font.font_italic ?? false) is true ? FontStyles.Italic : FontStyles.Normal;
        }

        public static FontStyle Style(this IProgram.Skd.Font font) {
            return (font.font_italic ?? false) is true ? FontStyles.Italic : FontStyles.Normal;
        }

        /// <summary>
        /// Returns 0 when neither source sets a size; Apply reads 0 as a request to auto-size.
        /// </summary>
        public static double Size(this IProgram.Skd.Font font, Interaction.IElement act) {
            return (act.Schema.todo.args?.font_size ?? font.font_size) ?? 0d;
        }

        public static double Size(this IProgram.Skd.Font font) {
            return (font.font_size) ?? 0d;
        }

        /// <summary>
        /// Shapes the raw content for the effect. Example with "AB\nC": ScrollRight and ScrollDown
        /// keep it as is; ScrollLeft and ScrollUp put each character on its own line, giving
        /// "A\nB\n\n\nC" because the line break is itself a character; every other effect removes
        /// line breaks, giving "ABC".
        /// </summary>
        public static string ContentText(this Program.IContent item) {
            var (src, effect) = (item.Media.Schema.content ?? string.Empty, item.Effect);
            return effect switch {
                Program.Effect.ScrollRight => src,
                Program.Effect.ScrollDown => src,
                Program.Effect.ScrollLeft => string.Join('\n', src.ToCharArray()),
                Program.Effect.ScrollUp => string.Join('\n', src.ToCharArray()),
                _ => src.Replace("\n", string.Empty),
            };
        }

        /// <summary>
        /// A configured content_source takes precedence over inline content even when the file
        /// cannot be read, in which case the result is null.
        /// </summary>
        public static string? ContentText(this Block.IElement block) {
            return block.Schema.content_source is null ? block.Schema.content : block.ContentRead();
        }

        /// <summary>
        /// Returns null when the file is absent or any error occurs while reading.
        /// FileShare.ReadWrite lets the read succeed while another process holds the file open for
        /// writing; the text is decoded as UTF-8.
        /// </summary>
        public static string? ContentRead(this Block.IElement block) {
            try {
                if (!System.IO.File.Exists(block.Schema.content_source))
                    return null;
                using var file = System.IO.File.Open(block.Schema.content_source, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                using var text = new System.IO.StreamReader(file, System.Text.Encoding.UTF8);
                return text.ReadToEnd();
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Returns a watcher for the content_source file, filtered to its name within its
        /// directory, or null when no source is set or the file does not exist yet. The watcher is
        /// created stopped, so the caller must hook its events, set EnableRaisingEvents and dispose
        /// it.
        /// </summary>
        public static System.IO.FileSystemWatcher? ContentWatch(this Block.IElement block) {
            if (string.IsNullOrEmpty(block.Schema.content_source)) { return null; }
            if (!System.IO.File.Exists(block.Schema.content_source)) { return null; }
            var info = new System.IO.FileInfo(block.Schema.content_source);
            return new System.IO.FileSystemWatcher(info.DirectoryName ?? string.Empty, info.Name);
        }

        /// <summary>
        /// Null when the media has no Uri; otherwise the image is loaded sized for the view.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage? Bitmap(this Program.IMedia media, IContext o, Render.Size<int> view) {
            return media.Uri is Uri uri ? uri.Bitmap(o, view) : null;
        }

        public static System.Windows.Media.Imaging.BitmapImage? Bitmap(this Program.IMedia media, IContext o, Block.IElement block) {
            return media.Bitmap(o, block.Size);
        }

        /// <summary>
        /// Wraps the loader with error routing: cancellation and Win32Exception propagate to the
        /// caller, while OperationFailed and other errors are reported through Emit and yield null.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage? Bitmap(this Uri uri, IContext o, Render.Size<int> view) {
            try {
                return uri.Bitmap(view);
            } catch (OperationCanceledException) {
                throw;
            } catch (OperationFailed e) {
                o.Emit(e);
            } catch (System.ComponentModel.Win32Exception) {
                throw;
            } catch (Exception e) {
                o.Emit(e);
            }
            return null;
        }

        public static System.Windows.Media.Imaging.BitmapImage? Bitmap(this Uri uri, Render.Size<int> view) {
            // Opens the image once to read its metadata and pixel width; IgnoreImageCache with
            // OnLoad forces a fresh read of the source rather than a cached copy.
            var frame = System.Windows.Media.Imaging.BitmapFrame.Create(uri, System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            var orientation = frame.Metadata is System.Windows.Media.Imaging.BitmapMetadata metadata ? metadata.Orientation() : default(WPF.Photo.Orientation?);
            var jpg = new System.Windows.Media.Imaging.BitmapImage();
            jpg.BeginInit();
            jpg.UriSource = uri;
            jpg.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Decodes at most twice the view width to save memory, and the aspect ratio is kept
            // because only the width is set. Example: a 4000-pixel photo for an 800-pixel view
            // decodes at 1600, while a 1000-pixel image stays 1000. While the frame is still
            // downloading its width is not known, so 0 asks for the full size.
            jpg.DecodePixelWidth = frame.IsDownloading ? 0 : Math.Min((int)frame.Width, view.w * 2);
            // Maps the stored orientation to a rotation that stands the photo upright: value 6
            // turns by 90, 3 by 180 and 8 by 270; mirrored orientations and missing metadata keep
            // the default rotation.
            jpg.Rotation = orientation is Photo.Orientation.Rotate270 ? System.Windows.Media.Imaging.Rotation.Rotate90
                         : orientation is Photo.Orientation.Rotate180 ? System.Windows.Media.Imaging.Rotation.Rotate180
                         : orientation is Photo.Orientation.Rotate90 ? System.Windows.Media.Imaging.Rotation.Rotate270
                         : jpg.Rotation;
            jpg.EndInit();
            // Frozen when possible so the decoded image can be used from threads other than the
            // one that loaded it.
            return jpg.Frozen();
        }

        /// <summary>
        /// Same sizing for in-memory image bytes, without orientation handling. The frame is
        /// created with DelayCreation only to read its width, then the stream is rewound so the
        /// BitmapImage decodes from the start; OnLoad makes it read everything during EndInit.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage? Bitmap(this byte[] data, Render.Size<int> view) {
            var memory = new System.IO.MemoryStream(data);
            var frame = System.Windows.Media.Imaging.BitmapFrame.Create(memory, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation, System.Windows.Media.Imaging.BitmapCacheOption.None);
            memory.Seek(0, System.IO.SeekOrigin.Begin);
            var jpg = new System.Windows.Media.Imaging.BitmapImage();
            jpg.BeginInit();
            jpg.StreamSource = memory;
            jpg.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            jpg.DecodePixelWidth = Math.Min((int)frame.Width, view.w * 2);
            jpg.EndInit();
            return jpg.Frozen();
        }

        /// <summary>
        /// Accepts a data URI, decoding the text after the first comma as base64, or any text
        /// starting with "http", which covers https. Other text gives null, and decoding or loading
        /// errors are not caught here.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage? Bitmap(this string text, Render.Size<int> view) {
            if (text.StartsWith("data:image")) {
                var data = text.Split(',');
                return Convert.FromBase64String(data[1]).Bitmap(view);
            }
            if (text.StartsWith("http")) {
                return new Uri(text).Bitmap(view);
            }
            return null;
        }

        public static System.Windows.Media.Imaging.BitmapImage? Bitmap(this string text, Block.IElement block) {
            return text.Bitmap(block.Size);
        }

        /// <summary>
        /// Left and Right map directly; any other value, including Center, becomes Center.
        /// </summary>
        public static HorizontalAlignment Value(this Render.Horizontal a) {
            return a is Render.Horizontal.Left ? HorizontalAlignment.Left
                 : a is Render.Horizontal.Right ? HorizontalAlignment.Right
                 : HorizontalAlignment.Center;
        }

        /// <summary>
        /// Top and Bottom map directly; any other value becomes Center.
        /// </summary>
        public static VerticalAlignment Value(this Render.Vertical a) {
            return a is Render.Vertical.Top ? VerticalAlignment.Top
                 : a is Render.Vertical.Bottom ? VerticalAlignment.Bottom
                 : VerticalAlignment.Center;
        }

        /// <summary>
        /// Only Uniform keeps the aspect ratio; every other value becomes Fill.
        /// </summary>
        public static System.Windows.Media.Stretch Value(this Render.Stretch a) {
            return a is Render.Stretch.Fill ? System.Windows.Media.Stretch.Fill
                 : a is Render.Stretch.Uniform ? System.Windows.Media.Stretch.Uniform
                 : System.Windows.Media.Stretch.Fill;
        }

        /// <summary>
        /// ColorConverter reads three hex digits as opaque RGB, so no reordering is needed.
        /// </summary>
        public static System.Windows.Media.Color? HtmlColorTiny3(this string text) { // #rgb
            return System.Windows.Media.ColorConverter.ConvertFromString(text) is object color ? (System.Windows.Media.Color)color : null;
        }


        /// <summary>
        /// ColorConverter reads four hex digits with alpha first, so "#rgba" arrives with A=r, R=g,
        /// G=b and B=a, and FromArgb rotates them back. Example: "#f008" parses to A=FF, R=00,
        /// G=00, B=88 and becomes red with alpha 88.
        /// </summary>
        public static System.Windows.Media.Color? HtmlColorTiny4(this string text) { // #rgba
            return System.Windows.Media.ColorConverter.ConvertFromString(text) is not System.Windows.Media.Color color ? null : System.Windows.Media.Color.FromArgb(color.B, color.A, color.R, color.G);
        }

        /// <summary>
        /// Six hex digits parse directly as opaque RGB.
        /// </summary>
        public static System.Windows.Media.Color? HtmlColorRGB(this string text) { // #rrggbb
            return System.Windows.Media.ColorConverter.ConvertFromString(text) is object color ? (System.Windows.Media.Color)color : null;
        }

        /// <summary>
        /// Same rotation as the four-digit form: "#FF000080" parses to A=FF, R=00, G=00, B=80 and
        /// becomes red with alpha 80.
        /// </summary>
        public static System.Windows.Media.Color? HtmlColorRGBA(this string text) {  // #rrggbbaa
            return System.Windows.Media.ColorConverter.ConvertFromString(text) is not System.Windows.Media.Color color ? null : System.Windows.Media.Color.FromArgb(color.B, color.A, color.R, color.G);
        }

        public static System.Windows.Media.Color? HtmlColor(this string text) {
            // Picks the parser by string length, so the hex forms must include the leading '#'. An
            // empty string gives Transparent, and any other text, such as a colour name of five or
            // nine letters, goes straight to ColorConverter, which also accepts named colours. A
            // text it cannot read gives null.
            try {
            // Lengths 4 and 7 need no '#' check because those parsers hand the text to
            // ColorConverter unchanged, so a four-letter name such as "Blue" still converts; only
            // lengths 5 and 9 reorder channels, and only for hex.
            return text.Length switch {
                0 => System.Windows.Media.Colors.Transparent,
                4 => text.HtmlColorTiny3(),         // #rgb
                5 when text[0] == '#' => text.HtmlColorTiny4(), // #rgba
                7 => text.HtmlColorRGB(),           // #rrggbb
                9 when text[0] == '#' => text.HtmlColorRGBA(),  // #rrggbbaa
                _ => System.Windows.Media.ColorConverter.ConvertFromString(text) is object color ? (System.Windows.Media.Color?)(System.Windows.Media.Color)color : null,
            };
            } catch (FormatException) { return null; }
        }

        /// <summary>
        /// Null when the text is not a readable colour; the brush is frozen so it can be shared.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush? HtmlColorBrush(this string text) {
            return text.HtmlColor() is not System.Windows.Media.Color color ? null : new System.Windows.Media.SolidColorBrush(color).Frozen();
        }

        /// <summary>
        /// Uses the block's stretch, defaulting to Fill.
        /// </summary>
        public static System.Windows.Media.ImageBrush? Brush(this System.Windows.Media.Imaging.BitmapImage bitmap, Block.IElement block) {
            return bitmap.Brush(block.Stretch ?? Render.Stretch.Fill).Frozen();
        }

        public static System.Windows.Media.ImageBrush? Brush(this System.Windows.Media.Imaging.BitmapImage bitmap, Program.IContent item) {
            return bitmap.Brush(item.Stretch).Frozen();
        }

        public static System.Windows.Media.ImageBrush? Brush(this System.Windows.Media.Imaging.BitmapImage bitmap, Render.Stretch stretch) {
            return bitmap.Brush(stretch.Value()).Frozen();
        }

        /// <summary>
        /// The other image-brush overloads build on this one and freeze its result.
        /// </summary>
        public static System.Windows.Media.ImageBrush? Brush(this System.Windows.Media.Imaging.BitmapImage bitmap, System.Windows.Media.Stretch stretch) {
            return new System.Windows.Media.ImageBrush(bitmap) {
                Stretch = stretch,
            };
        }

        /// <summary>
        /// Prefers the interaction's background image, sized to the block; otherwise the
        /// interaction's back_color, falling back to the block's. A missing or unreadable colour
        /// gives Transparent, so the result is never null.
        /// </summary>
        public static System.Windows.Media.Brush? Brush(this Interaction.IElement act, IContext o, Block.IElement block) {
            var color = act.Schema.todo.args.back_color ?? block.Schema.back_color;
            System.Windows.Media.Brush? brush = act.BG is Program.IMedia bg && bg.Bitmap(o, block) is System.Windows.Media.Imaging.BitmapImage bitmap
                ? bitmap.Brush(block)
                : null;
            return brush ?? color?.HtmlColorBrush() ?? System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// Loads a data URI or http image at the block's size; text of neither kind gives null.
        /// </summary>
        public static System.Windows.Media.Brush? Brush(this string text, IContext o, Block.IElement block) {
            return text.Bitmap(block) is not System.Windows.Media.Imaging.BitmapImage bitmap ? null : bitmap.Brush(block);
        }

        /// <summary>
        /// A program's background image is always stretched to fill its area; without one, or if it
        /// does not load, back_color is used, giving null when that is unset or unreadable.
        /// </summary>
        public static System.Windows.Media.Brush? Brush(this Program.IElement prog, IContext o) {
            System.Windows.Media.Brush? brush = (prog.BG is not Program.IMedia media || media.Bitmap(o, prog.Size) is not System.Windows.Media.Imaging.BitmapImage bitmap) ? null
                : bitmap.Brush(System.Windows.Media.Stretch.Fill).Frozen();
            return brush
                ?? (prog.Schema.back_color is not string color ? null
                : color.HtmlColorBrush());
        }

        /// <summary>
        /// An interaction fore_color that is missing or unreadable falls back to the block's own
        /// colour.
        /// </summary>
        public static System.Windows.Media.Brush? Foreground(this Block.IElement block, Interaction.IElement act) {
            return (act.Schema.todo.args?.fore_color is not string color ? null : color.HtmlColorBrush()) ?? block.Foreground();
        }

        public static System.Windows.Media.Brush? Foreground(this Block.IElement block) {
            return block.Schema.fore_color is not string color ? null : color.HtmlColorBrush();
        }

        public static System.Windows.Media.Brush? Foreground(this Program.IContent item) {
            return item.Media.Schema.fore_color is not string color ? null : color.HtmlColorBrush();
        }

        /// <summary>
        /// With a loaded background image, its brush and the solid colour (Transparent if none) go
        /// to Common.Paint, and a null result falls back to the solid colour; otherwise the solid
        /// colour alone is used, which may be null.
        /// </summary>
        public static System.Windows.Media.Brush? Background(this Block.IElement block, IContext o) {
            var solid = block.Schema.back_color?.HtmlColorBrush();
            return block.BG is Program.IMedia bg && bg.Bitmap(o, block.Size) is System.Windows.Media.Imaging.BitmapImage dest
                ? Common.Paint(dest.Brush(block.Stretch ?? Render.Stretch.Fill), solid ?? System.Windows.Media.Brushes.Transparent, block.Schema) ?? solid
                : solid;
        }

        /// <summary>
        /// Only Visual media is drawn as an image, at the block's size; other media types use only
        /// the solid colour.
        /// </summary>
        public static System.Windows.Media.Brush? Background(this Program.IContent item, IContext o) {
            var solid = item.Media.Schema.back_color?.HtmlColorBrush();
            return item.Media.Type is Program.Media.Visual && item.Media is Program.IMedia media && media.Bitmap(o, item.Block.Size) is System.Windows.Media.Imaging.BitmapImage bitmap
                ? Common.Paint(bitmap.Brush(item), solid ?? System.Windows.Media.Brushes.Transparent, item.Block.Size) ?? solid
                : solid;
        }

        /// <summary>
        /// Same as above, but the image is loaded through Common.Bitmap for the given view block,
        /// and that view is passed to Common.Paint.
        /// </summary>
        public static System.Windows.Media.Brush? Background(this Program.IContent item, IContext o, IProgram.Skd.Block view) {
            var solid = item.Media.Schema.back_color?.HtmlColorBrush();
            return item.Media.Type is Program.Media.Visual && item.Media is Program.IMedia media && Common.Bitmap(media, o, view) is System.Windows.Media.Imaging.BitmapImage bitmap
                ? Common.Paint(bitmap.Brush(item), solid ?? System.Windows.Media.Brushes.Transparent, view) ?? solid
                : solid;
        }

        /// <summary>
        /// Freezes when WPF allows it and returns the same instance either way, so calls can be
        /// chained; a frozen object is read-only and usable from any thread, while one that cannot
        /// be frozen stays mutable and tied to its thread.
        /// </summary>
        public static V Frozen<V>(this V freezable) where V : System.Windows.Freezable, new() {
            if (freezable.CanFreeze)
                freezable.Freeze();
            return freezable;
        }

        public record Photo {
            /// <summary>
            /// Orientation below reports Unknown (0) when the image has no orientation tag.
            /// </summary>
            public enum Orientation : int {
                Unknown = 0,
                Normal = 1,
                FlipHorizontal = 2,  // left right reversed mirror
                Rotate180 = 3,
                FlipVertical = 4,    // upside down mirror
                Transpose = 5,       // flipped about top-left <--> bottom-right axis
                Rotate270 = 6, // rotate 90 cw to right it
                Transverse = 7,      // flipped about top-right <--> bottom-left axis
                Rotate90 = 8,  // rotate 270 to right it
            }
        }

        public static Photo.Orientation Orientation(this System.Windows.Media.Imaging.BitmapMetadata metadata) { // Metadata > Orientation (int) code
            // A missing tag gives Unknown; otherwise the boxed value is unboxed as ushort and cast
            // to the enum, so values outside 0 to 8 pass through without a named member.
            const string tag = "System.Photo.Orientation";
            return (metadata.ContainsQuery(tag) ? metadata.GetQuery(tag) : null) is not Object code ? Photo.Orientation.Unknown : (Photo.Orientation)(ushort)code;
        }
    }
}
