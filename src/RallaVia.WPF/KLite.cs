/*
 * Detects an installed codec pack from the machine registry and plays a media file in a WPF
 * MediaElement. Lib hands out one cached lookup task. DrawContext.Paint first checks the file,
 * then resolves mute, volume, a thumbnail brush, start position and stretch, and builds the player
 * inside View.Draw. Player events become emitted stream events or a cancellation of the context.
 */
using System.Diagnostics.CodeAnalysis;

using IProgram.Skd;

using View = V4.View;
using System.Windows.Media;
using System.Windows;
using Vanara.PInvoke;

namespace RallaVia.WPF
{
    [SuppressMessage("", "CA1001")]
    record KLite : IRender3.LibKlite
    {
        public static Lazy<Task<KLite>> LazyLib = new();
        public static Task<KLite> Lib(IContext o)
        {
            // The factory is replaced only until Value is first read; after that, every call
            // shares the first task, including a faulted one and the first caller's context.
            if (!LazyLib.IsValueCreated)
                LazyLib = new(async () =>
                {
                    // Because the lambda is async, the throw below faults the returned task
                    // instead of throwing out of LazyLib.Value.
                    await Task.CompletedTask;
                    using var regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\KLCodecPack");
                    var version = regkey?.GetValue("version");
                    var type = regkey?.GetValue("type");
                    // Only the install directory decides availability; version and type may stay
                    // null.
                    _ = regkey?.GetValue("installdir") ?? throw new NotAvailable(o, 404) { Detail = $"there is no K-Lite" };
                    return new KLite() { Version = version, Type = type };
                });
            return LazyLib.Value;
        }

        public record DrawContext(View View, Playitem Item) : IDrawContext<IProgram.Skd.Media>
        {
            public Task Paint(IContext o, IProgram.Skd.Media media)
            {
                if (!File.Exists(media.Uri?.LocalPath))
                    throw new NotFound(o, 404) { Detail = $"media is missing" };
                var mute = Common.Mute(media);
                var volume = Common.Volume(View.Data) ?? 1.0;
                var thumbImage = View.Layer.Bitmap(media, () => media.Thumb is { } uri ? Common.Bitmap(uri, o, View.Data) is { } bitmap ? Common.Frozen(bitmap) : default : default);
                Brush? thumb = thumbImage is not null ? Common.Frozen(Common.Brush(thumbImage, Item)) : default;
                thumb ??= Brushes.Transparent;

                // A position of 2.5 gives a start of 2.5 seconds; null starts at zero.
                var position = Item.position is { } sec ? TimeSpan.FromSeconds(sec) : TimeSpan.Zero;
                // Only 2 selects Uniform; null or any other value fills.
                var stretch = Item.stretch == 2 ? Stretch.Uniform : Stretch.Fill;

                return View.Draw(o, canvas =>
                {
                    var elem = new System.Windows.Controls.MediaElement
                    {
                        Position = position,
                        Stretch = stretch,
                        Source = media.Uri,
                        Volume = volume,
                        IsMuted = mute
                    };

                    elem.MediaFailed += (_, e) =>
                    {
                        // The failure becomes HRESULT text without trailing newlines, and the
                        // context is cancelled with a one-second retry delay.
                        var hr = HRESULT.FromException(e.ErrorException);
                        o.Cancel(new OperationFailed(o, 500, "OperationFailed")
                        {
                            Detail = $"{hr}".Trim('\r', '\n'),
                            Retrydelay = TimeSpan.FromSeconds(1),
                        });
                    };
                    elem.MediaOpened += (_, e) => o.Emit(new StreamOpened("WPF"));
                    elem.MediaEnded += (_, e) => o.Emit(new StreamClosed());
                    // With -1, MediaEnded emits StreamClosed and then seeks to 1 ms to loop; with
                    // 0 it cancels; other durations just end.
                    if (Item.duration == -1)
                        elem.MediaEnded += (_, e) => elem.Position = TimeSpan.FromMilliseconds(1);
                    else if (Item.duration == 0)
                        elem.MediaEnded += (_, e) => o.Cancel();

                    // The Border shows the thumbnail behind the video, or stays transparent when
                    // there is none.
                    Common.Draw(canvas, new System.Windows.Controls.Border
                    {
                        Child = elem,
                        Background = thumb,
                    });
                });
            }
        }
    }
}
