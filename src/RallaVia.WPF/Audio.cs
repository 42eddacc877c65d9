/*
 * Plays an audio media item by placing a WPF MediaElement on the view's canvas, but only after
 * checking that the media's local file exists. Paint reads the mute flag, the volume and the start
 * position first, then builds the element inside View.Draw and wires its events. A playback
 * failure cancels the context with the HRESULT text and a one-second retry delay. Opening and
 * ending emit stream events, and the playitem duration selects looping or ending the context.
 */
using System;
using System.IO;
using System.Threading.Tasks;

#nullable enable
namespace RallaVia.WPF;

record Audio
{
    public record DrawContext(V4.View View, IProgram.Skd.Playitem Play)
        : IDrawContext<IProgram.Skd.Media>
    {
        public Task Paint(IContext o, IProgram.Skd.Media media)
        {
            // A null Uri gives a null path, which File.Exists reports as false, so a missing Uri
            // is also raised as NotFound.
            if (!File.Exists(media.Uri?.LocalPath))
                throw new NotFound(o) { Detail = $"media is missing" };

            var mute = Common.Mute(media);
            // With no volume in the view data, playback is at full volume (1).
            var volume = Common.Volume(View.Data) ?? 1;
            var position = Play.position.HasValue
                ? TimeSpan.FromSeconds(Play.position.Value)
                : TimeSpan.Zero;

            return View.Draw(o, canvas =>
            {
                var elem = new System.Windows.Controls.MediaElement
                {
                    IsMuted = mute,
                    Source = media.Uri,
                    Position = position,
                    Volume = volume,
                };
                elem.MediaFailed += delegate (object _, System.Windows.ExceptionRoutedEventArgs e)
                {
                    var hr = Vanara.PInvoke.HRESULT.FromException(e.ErrorException);
                    // Line breaks are trimmed from the HRESULT text so the detail stays on one
                    // line.
                    o.Cancel(new OperationFailed(o) { Detail = $"{hr}".Trim('\r', '\n'), Retrydelay = TimeSpan.FromSeconds(1) });
                };

                elem.MediaOpened += delegate (object _, System.Windows.RoutedEventArgs e)
                {
                    o.Emit<StreamOpened>(new StreamOpened("WPF"));
                };
                elem.MediaEnded += delegate (object _, System.Windows.RoutedEventArgs e)
                {
                    o.Emit<StreamClosed>(new StreamClosed());
                };
                // Any other duration adds no end handler here.
                switch (Play.duration)
                {
                    // A duration of -1 loops: each time the media ends, the position is moved back
                    // to 1 ms so playback starts again.
                    case -1:
                        elem.MediaEnded += delegate (object _, System.Windows.RoutedEventArgs e)
                        {
                            elem.Position = TimeSpan.FromMilliseconds(1);
                        };
                        break;
                    // A duration of 0 ends the playback context when the media ends.
                    case 0:
                        elem.MediaEnded += delegate (object _, System.Windows.RoutedEventArgs e)
                        {
                            o.Cancel();
                        };
                        break;
                }

                Common.Draw(canvas, elem);
            });
        }
    }
}
