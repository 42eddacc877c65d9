/*
 * Creates one LibVLC instance per process from the VLC install folder in the Windows registry,
 * builds media players from schedule media, and shows them in a view. Lib caches that library in a
 * lazy task. The Play overloads turn a URI or media record into a configured player with mute,
 * volume, aspect ratio and a deferred seek. DrawContext.Paint gets the library, builds the player,
 * wires its events to the context through Setup, and draws a VideoView whose Loaded event starts
 * playback and whose Unloaded event disposes the player and then the view.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using V4 = IProgram.Skd.View4;

namespace RallaVia.WPF
{
    internal record VLC(LibVLCSharp.Shared.LibVLC LibVLC) : IRender3.LibVLC
    {
        // start singleton

        public static Lazy<Task<VLC>> LazyLib = new();

        public static Task<VLC> Lib(IContext o)
        {
            // The lazy is replaced only before its value is first read, and Lib reads it at once,
            // so every later call gets the same task, including a failed one.
            if (!LazyLib.IsValueCreated)
                LazyLib = new(async () =>
                {
                    // Awaiting a completed task does not yield, so the registry lookup and library
                    // creation run synchronously on the first caller of Value.
                    await Task.CompletedTask;
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VideoLAN\VLC");
                    // A missing key or InstallDir value throws NotAvailable with 404, which faults
                    // the cached task.
                    var path = key?.GetValue("InstallDir")
                        ?? throw new NotAvailable(o, 404)
                        {
                            Detail = "there is no VideoLAN"
                        };
                    // Loads the native VLC libraries from the install folder; this must happen
                    // before the LibVLC constructor below.
                    Core.Initialize(path as string);
                    // The setting holds space-separated options, each passed as its own argument.
                    var args = new List<string>(
                        (o.Get(IExpress.RALLAVIA_LIBVLCOPTIONS) ?? String.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    );
                    // For example, the setting "--no-osd --quiet" gives two arguments; a missing
                    // setting gives none.
                    var lib = new LibVLCSharp.Shared.LibVLC(args.ToArray());
                    return new VLC(lib)
                    {
                        Version = lib.Version!
                    };
                });
            return LazyLib.Value;
        }

        // start player

        public Media Open(Uri uri)
        {
            return new Media(LibVLC, uri.ToString(), FromType.FromLocation);
        }

        public MediaPlayer Play(Uri uri)
        {
            // The player keeps its own reference to the media, so this one is released here.
            using var media = Open(uri);
            return new MediaPlayer(media)
            {
                EnableHardwareDecoding = true,
                EnableMouseInput = false,
                EnableKeyInput = false,
            };
        }

        public MediaPlayer Play(IProgram.Skd.Media media)
        {
            // Falls back to the content string parsed as a URI when the media has no Uri.
            return Play(media.Uri ?? new Uri(media.content ?? String.Empty));
        }

        public MediaPlayer Play(IProgram.Skd.Media media, IProgram.Skd.Playitem item, IProgram.Skd.Block block)
        {
            // Tries the media Uri, then the content formatted as an absolute URL, and otherwise
            // throws with the content or a fixed message.
            var url = media.Uri
                ?? (media.content is string content ? Format.Url(content, UriKind.Absolute) : null)
                ?? throw new ArgumentException(media.content ?? "empty url to play");
            var player = Play(url);
            player.Mute = Common.Mute(media);
            // A block without a volume plays at 100.
            player.Volume = block.volume ?? 100;
            // With stretch 1 and a 1920 by 1080 block, the ratio is "1920:1080"; otherwise null
            // leaves the source aspect.
            player.AspectRatio = item.stretch == 1 ? $"{block.width}:{block.height}" : null;
            // A seek before playback starts is ignored, so it runs once the first play has begun, on
            // another task as LibVLC event handlers must not call back into LibVLC.
            if (item.position != null)
            {
                void seek(object? _, EventArgs e)
                {
                    // Unsubscribing limits the seek to the first Playing event, so later replays
                    // start from the beginning.
                    player.Playing -= seek;
                    _ = Task.Run(() => player.SeekTo(TimeSpan.FromSeconds((double)item.position)));
                }
                player.Playing += seek;
            }
            return player;
        }

        #region producer-consumer

        public record DrawContext(V4.View View, IProgram.Skd.Playitem Item) : IDrawContext<IProgram.Skd.Media>
        {
            public void Setup(IContext o, MediaPlayer player)
            {
                // A player error cancels the context with a 500 failure that asks for a retry
                // after five seconds.
                player.EncounteredError += (_, e) => o.Cancel(new OperationFailed(o, 500, "OperationFailed")
                {
                    Detail = e.ToString() ?? e.GetType().Name,
                    Retrydelay = TimeSpan.FromSeconds(5)
                });
                player.Playing += (_, e) => o.Emit<StreamOpened>(new("VLC")
                {
                    FPS = player.Fps,
                });
                player.EndReached += (_, e) => o.Emit<StreamClosed>(new());
                // A duration of -1 restarts playback at each end unless the context was cancelled;
                // 0 cancels the context at the end; other durations add no end handler here.
                if (Item.duration == -1)
                {
                    player.EndReached += (_, e) =>
                    {
                        if (o.Cancelled())
                            return;
                        _ = Task.Run(() => player.Play());
                    };
                }
                else if (Item.duration == 0)
                {
                    player.EndReached += (_, e) => o.Cancel();
                }
            }
            public async Task Paint(IContext o, IProgram.Skd.Media media)
            {
                var lib = await VLC.Lib(o);
                var player = lib.Play(media, Item, View.Data!);
                Setup(o, player);

                // The thumbnail factory returns null when the media has no thumb or it cannot be
                // loaded; the result is frozen so it can be used on other threads.
                var bitmap = View.Layer.Bitmap(media, () =>
                {
                    if (media.Thumb == null)
                        return null;
                    var image = Common.Bitmap(media.Thumb!, o, View.Data!);
                    if (image == null)
                        return null;
                    return Common.Frozen(image);
                });
                // Without a thumbnail the video background is transparent.
                var thumb = bitmap switch { null => null, _ => (System.Windows.Media.Brush)Common.Frozen(Common.Brush(bitmap, Item)) } ?? System.Windows.Media.Brushes.Transparent;
                await View.Draw(o, canvas =>
                {
                    var elem = new VideoView()
                    {
                        Background = thumb,
                        MediaPlayer = player,
                    };
                    elem.Unloaded += (_, e) => // Dispose() does not work here!
                    {
                        player.Dispose(); // must be unloaded first
                        elem.Dispose();
                    };
                    elem.Loaded += (_, e) =>
                    {
                        // Playback starts only once the view is loaded; if Play returns false, the
                        // context is cancelled with a 500 failure.
                        if (!player.Play())
                            o.Cancel(new OperationFailed(o, 500, "OperationFailed")
                            {
                                Detail = "failed to play media in VLC"
                            });
                    };
                    Common.Draw(canvas, elem);
                });
            }
        }

        #endregion
    }
}
