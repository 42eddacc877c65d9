/*
 * Binds one block of a scene to a WPF Canvas and sends drawing to renderers chosen by item type,
 * media type or block type. Draw(o, item) tries item-type renderers first and then media-type
 * ones. Draw(o, cb) builds the block's canvas on a scene layer the first time and then hands it to
 * callbacks. Draw(o) picks a renderer for the block itself. When and Then connect clicks and
 * interaction value changes to WPF elements, and the volume helpers pass the scene control's
 * volume changes on to callers. The canvas held in Elem is shared by every drawing call on this
 * View.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RallaVia.Drawing;

internal record View(Scene Current, Block.IElement Block) : Render.IElement<Program.IContent>
{
    /// <summary>
    /// In the Draw(o, cb) layer callback this is replaced by a factory that builds and positions
    /// the block's canvas, as long as no value has been created yet. Once a canvas exists it is
    /// reused.
    /// </summary>
    private Lazy<Canvas> Elem = new();

    /// <summary>
    /// Any block alignment other than Left or Right falls back to Center, and the same holds for
    /// Top and Bottom below.
    /// </summary>
    public HorizontalAlignment Horizontal { get; } = Block.Horizontal switch
    {
        Render.Horizontal.Left => HorizontalAlignment.Left,
        Render.Horizontal.Right => HorizontalAlignment.Right,
        _ => HorizontalAlignment.Center,
    };

    public VerticalAlignment Vertical { get; } = Block.Vertical switch
    {
        Render.Vertical.Top => VerticalAlignment.Top,
        Render.Vertical.Bottom => VerticalAlignment.Bottom,
        _ => VerticalAlignment.Center,
    };

    /// <summary>
    /// Only Uniform maps to Uniform. Every other block stretch becomes Fill.
    /// </summary>
    public System.Windows.Media.Stretch Stretch { get; } = Block.Stretch switch
    {
        Render.Stretch.Fill => System.Windows.Media.Stretch.Fill,
        Render.Stretch.Uniform => System.Windows.Media.Stretch.Uniform,
        _ => System.Windows.Media.Stretch.Fill,
    };

    public object Element => Elem.Value;

    public Task Draw(IContext o, Program.IContent item)
    {
        // Item types that have their own renderer are handled here. A null result passes the
        // choice on to the item's media type.
        Render.IContent<Program.IContent>? content = item.Type switch
        {
            Program.Media.Text => new Text.DrawContext(this),
            Program.Media.Image => new Image.DrawContext(this),
            Program.Media.Audio => new Audio.DrawContext(this),
            Program.Media.Video => new Video.DrawContext(this),
            Program.Media.Vlc => new VLC.DrawContext(this),
            _ => null,
        };
        if (content is not null)
        {
            return content.Paint(o, item);
        }

        var media = item.Media;
        // An item with no direct renderer and no media ends with a 404.
        if (media is null)
        {
            throw new NotFound(o, 404, null) { Detail = "media not found" };
        }

        // Browser, Url, WebMedia and Google share the web view, Html and Weather the HTML page,
        // Youtube, Stream and Vimeo one renderer, and a Zip package shows its index page. Any other
        // type raises 409.
        Render.IContent<Program.IMedia> mediaContent = media.Type switch
        {
            Program.Media.Browser => new WebView.DrawContext(this, item),
            Program.Media.Url => new WebView.DrawContext(this, item),
            Program.Media.WebMedia => new WebView.DrawContext(this, item),
            Program.Media.Google => new WebView.DrawContext(this, item),
            Program.Media.Pdf => new PDF.DrawContext(this, item),
            Program.Media.Html => new HTML.DrawContext(this, item),
            Program.Media.Weather => new HTML.DrawContext(this, item),
            Program.Media.Youtube => new Youtube.DrawContext(this, item),
            Program.Media.Stream => new Youtube.DrawContext(this, item),
            Program.Media.Vimeo => new Youtube.DrawContext(this, item),
            Program.Media.Zip => new WebView.ZipContext(this, item),
            _ => throw new NotAvailable(o, 409, null) { Detail = "not supported media type" },
        };
        // The media-based renderers paint the media object rather than the item.
        return mediaContent.Paint(o, media);
    }

    public Task Draw(IContext o, Action<Canvas> cb)
    {
        // The canvas and the callback run inside Current.Draw, which supplies the layer panel that
        // the canvas is added to.
        return Current.Draw(o, layer =>
        {
            if (!Elem.IsValueCreated)
            {
                // The factory is built inside the layer callback so that it can capture this
                // layer. The canvas is added to the layer, given its click handlers, and placed
                // using the block schema's zindex, left and top.
                Elem = new Lazy<Canvas>(() =>
                {
                    var canvas = new Canvas
                    {
                        Background = WPF.Background(Block, o) ?? Brushes.Transparent,
                        Height = Block.Size.h,
                        Width = Block.Size.w,
                    };
                    var schema = ((Program.IElement<IProgram.Skd.Block>)Block).Schema;
                    System.Windows.Controls.Panel.SetZIndex(canvas, schema.zindex);
                    Canvas.SetLeft(canvas, schema.left);
                    Canvas.SetTop(canvas, schema.top);
                    layer.Children.Add(canvas);
                    When(o, canvas);
                    return canvas;
                });
            }
            // Cancellation thrown by cb is swallowed. Any other exception cancels the context o
            // instead of escaping the layer callback.
            try
            {
                cb(Elem.Value);
            }
            catch (OperationCanceledException)
            {
            }
            catch (OperationFailed e)
            {
                o.Cancel(e);
            }
            catch (Exception e)
            {
                o.Cancel(e);
            }
        });
    }

    public Task Draw(IContext o)
    {
        // Clock and Copy blocks have their own renderers. Every other block type starts out as a
        // button.
        Render.IContent content = Block.Type switch
        {
            RallaVia.Block.Type.Clock => new Clock.DrawContext(this),
            RallaVia.Block.Type.Copy => new Copy.DrawContext(this),
            _ => new Button.DrawContext(this),
        };
        // A Custom block whose schema argument names the Table key is drawn as a table. Any other
        // Custom block keeps the button renderer.
        if (Block.Type == RallaVia.Block.Type.Custom)
        {
            if (((Program.IElement<IProgram.Skd.Block>)Block).Schema.argument?.block_type == RallaVia.Block.Key.Table)
            {
                content = new Table.DrawContext(this);
            }
        }
        return content.Paint(o);
    }

    public void When(IContext o, FrameworkElement elem)
    {
        // Blocks that are not clickable get no handlers. A block without Btn clicks on mouse-up,
        // and one with Btn clicks on its Checked event.
        if (!Block.Clickable)
        {
            return;
        }
        if (Block.Btn is null)
        {
            elem.MouseUp += (_, _) => o.Then(() => Block.Click(o));
            return;
        }
        EventHandler<Render.Text> toggled = (_, _) => o.Then(() => Block.Click(o));
        // The subscription to Btn.Checked follows the element's load state, so clicks stop while
        // the element is unloaded and resume when it loads again.
        elem.Unloaded += (_, _) => Block.Btn.Checked -= toggled;
        elem.Loaded += (_, _) => Block.Btn.Checked += toggled;
    }

    public void Then(IContext o, TextBlock elem, Border view)
    {
        // Registers handlers for each interaction in Block.Then according to its action. Each UI
        // update runs through WPF.Draw with o.
        foreach (var act in Block.Then)
        {
            var schema = ((Program.IElement<IProgram.Skd.Interaction>)act).Schema;
            if (schema.todo.action == Interaction.Type.ChangeStyle)
            {
                // The style is computed once, at registration. Every value change reapplies that
                // same style, background brush and effect, whatever the value is.
                Text style = WPF.Textify(Block, act);
                act.ValueChanged(_ =>
                {
                    WPF.Draw(o, () =>
                    {
                        view.Background = WPF.Brush(act, o, Block);
                        WPF.Apply(elem, style);
                        WPF.Effect(elem, act);
                    });
                });
            }
            else if (schema.todo.action == Interaction.Type.ShowFormat)
            {
                act.ValueChanged(value =>
                {
                    WPF.Draw(o, () =>
                    {
                        // Only a string value is used. Any other value sets the text to null.
                        elem.Text = value as string;
                    });
                });
            }
            else if (schema.todo.action == Interaction.Type.ShowValue)
            {
                act.ValueChanged(value =>
                {
                    WPF.Draw(o, () =>
                    {
                        // Non-string values are shown through ToString. A null value leaves the
                        // current text unchanged.
                        elem.Text = value as string ?? value?.ToString() ?? elem.Text;
                    });
                });
            }
            else if (schema.todo.action == Interaction.Type.ShowImage || schema.todo.action == Interaction.Type.DisplayImage)
            {
                // This brush is computed once and used whenever the value is not a string path or
                // no bitmap can be loaded from it.
                Brush bg = WPF.Brush(act, o, Block);
                act.ValueChanged(value =>
                {
                    WPF.Draw(o, () =>
                    {
                        Brush? brush = null;
                        if (value is string path && WPF.Bitmap(path, Block) is BitmapImage bitmap)
                        {
                            brush = WPF.Brush(bitmap, Block);
                        }
                        view.Background = brush ?? bg;
                    });
                });
            }
            else if (schema.todo.action == Interaction.Type.SpeakContents)
            {
                var speech = o.Get<Speech.IControl>();
                o.Get<Sensor.ICache>();
                // For each content item, the text display and the speech run in parallel. The
                // returned task completes once both have finished, and an already cancelled
                // context skips the item.
                act.MultiContent(new Interaction.IElement.Callback<IProgram.Skd.Block.SpeechText>((context, content) =>
                {
                    if (context.Cancelled())
                    {
                        return Task.CompletedTask;
                    }
                    var shown = Play(context, content, elem, view);
                    var spoken = Play(context, content, speech);
                    return Task.WhenAll(shown, spoken);
                }));
            }
            // Sensor-input interactions also call ValueChanged() with no arguments, after the
            // action-specific setup above.
            if (schema.on.evt == Interaction.Type.SensorInput)
            {
                act.ValueChanged();
            }
        }
    }

    /// <summary>
    /// Text is hidden when is_display_text is false or unset, but the step still waits out the
    /// display duration. A missing display_duration means a zero-second wait.
    /// </summary>
    private static Task Play(IContext o, Interaction.IContent<IProgram.Skd.Block.SpeechText> content, TextBlock elem, Border view)
    {
        var format = (IProgram.Skd.Block.FormatText)content.Item;
        var duration = TimeSpan.FromSeconds(format.display_duration.GetValueOrDefault());
        var visible = format.is_display_text.GetValueOrDefault();
        return WPF.Draw(o, () =>
        {
            elem.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            if (!visible)
            {
                return o.Wait(duration);
            }
            // Bold, italic and underline are reset to off when unset. Size, font, color and
            // alignment keep their current values when the format leaves them empty.
            elem.FontWeight = format.font_bold.GetValueOrDefault() ? FontWeights.Bold : FontWeights.Normal;
            elem.FontStyle = format.font_italic.GetValueOrDefault() ? FontStyles.Italic : FontStyles.Normal;
            elem.FontSize = format.font_size ?? elem.FontSize;
            var fontName = format.font_name;
            var foreColor = format.fore_color;
            elem.FontFamily = fontName == null ? elem.FontFamily : new FontFamily(fontName);
            // A color that WPF.HtmlColorBrush cannot turn into a brush leaves the text
            // transparent.
            elem.Foreground = foreColor != null ? WPF.HtmlColorBrush(foreColor) ?? Brushes.Transparent : elem.Foreground;
            elem.TextDecorations = format.font_underline.GetValueOrDefault() ? TextDecorations.Underline : null;
            elem.Text = content.Display;
            // The raw alignment numbers are cast straight to the Render enums and then mapped to
            // WPF alignment through WPF.Value.
            Render.Horizontal? horizontal = format.horizontal_align.HasValue ? (Render.Horizontal)format.horizontal_align.Value : null;
            Render.Vertical? vertical = format.vertical_align.HasValue ? (Render.Vertical)format.vertical_align.Value : null;
            view.HorizontalAlignment = horizontal.HasValue ? WPF.Value(horizontal.Value) : view.HorizontalAlignment;
            view.VerticalAlignment = vertical.HasValue ? WPF.Value(vertical.Value) : view.VerticalAlignment;
            return o.Wait(duration);
        });
    }

    private static Task Play(IContext o, Interaction.IContent<IProgram.Skd.Block.SpeechText> content, Speech.IControl speech)
    {
        // Items that are not flagged for text-to-speech finish immediately without speaking.
        if (!content.Item.is_tts_play.GetValueOrDefault())
        {
            return Task.CompletedTask;
        }
        // The speed is shifted down by 10: a speed of 15 gives a rate of 5, 10 gives 0, and a
        // missing speed gives 0.
        int rate = content.Item.speech_speed.HasValue ? content.Item.speech_speed.Value - 10 : 0;
        // The defaults are en-US, volume 100 and a single play. Repeat is the play count minus
        // one, so a play_count of 3 gives Repeat 2. WaitAsync ends the returned task with
        // cancellation when o's token fires.
        return speech.Speak(new Proto.Scms.V3.Media.Speech.SpeakPrompt
        {
            Culture = content.Item.language ?? "en-US",
            Volume = content.Item.speech_volume.GetValueOrDefault(100),
            Repeat = content.Item.play_count.GetValueOrDefault(1) - 1,
            Ssml = content.Speech,
            Rate = rate,
        }).WaitAsync(o.Cancellation());
    }

    public Program.Volume AudioVolume()
    {
        return Current.Control.AudioVolume.Get();
    }

    public void VolumeChanged(FrameworkElement elem, Action<Program.Volume> cb)
    {
        // The handler reports the current volume on the element's dispatcher and is removed when
        // the element unloads.
        EventHandler changed = (_, _) => elem.Dispatcher.Invoke(() => cb(AudioVolume()));
        elem.Unloaded += (_, _) => Current.Control.VolumeChanged -= changed;
        Current.Control.VolumeChanged += changed;
    }

    public void VolumeChanged(IContext o, Action<Program.Volume> cb)
    {
        // Same as above, but the callback goes through WPF.Draw and the handler is removed when o
        // is cancelled rather than on unload.
        EventHandler changed = (_, _) => WPF.Draw(o, () => cb(AudioVolume()));
        o.Cancelled(() => Current.Control.VolumeChanged -= changed);
        Current.Control.VolumeChanged += changed;
    }
}
