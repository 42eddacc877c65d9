// Stands in for AnimatedImage.Wpf's ImageBehavior (that package is not served): plays the frames of
// a GIF on an Image through WPF's own GIF decoder and a key-frame animation of Image.Source. Only
// the member 011 Drawing calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace AnimatedImage.Wpf;

public static class ImageBehavior
{
    public static void SetAnimatedSource(Image image, ImageSource source)
    {
        image.Source = source;

        if (source is not BitmapImage { UriSource: { } uri })
            return;

        var decoder = new GifBitmapDecoder(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

        if (decoder.Frames.Count < 2)
            return;

        var (width, height) = (decoder.Frames[0].PixelWidth, decoder.Frames[0].PixelHeight);

        if (decoder.Metadata?.GetQuery("/logscrdesc/Width") is ushort w && decoder.Metadata.GetQuery("/logscrdesc/Height") is ushort h)
            (width, height) = (w, h);

        var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        var at = TimeSpan.Zero;
        BitmapSource? prev = null;

        // Each frame is a part of the picture at its own offset: it is drawn over the one before.
        foreach (var frame in decoder.Frames)
        {
            var meta = frame.Metadata as BitmapMetadata;
            var rect = new Rect(Query(meta, "/imgdesc/Left", 0), Query(meta, "/imgdesc/Top", 0), frame.PixelWidth, frame.PixelHeight);

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                if (prev is not null)
                    dc.DrawImage(prev, new Rect(0, 0, width, height));
                dc.DrawImage(frame, rect);
            }

            var full = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            full.Render(visual);
            full.Freeze();

            animation.KeyFrames.Add(new DiscreteObjectKeyFrame(full, KeyTime.FromTimeSpan(at)));

            // The delay is in hundredths of a second; 0 plays as 0.1 s, as browsers do.
            var delay = Query(meta, "/grctlext/Delay", 10);
            at += TimeSpan.FromMilliseconds((delay < 2 ? 10 : delay) * 10);

            // Disposal 2 clears the frame's area before the next one; the others keep it.
            prev = Query(meta, "/grctlext/Disposal", 0) == 2 ? Clear(full, rect) : full;
        }

        animation.Duration = at;
        animation.Freeze();

        image.BeginAnimation(Image.SourceProperty, animation);
    }

    static int Query(BitmapMetadata? meta, string name, int fallback)
        => meta?.ContainsQuery(name) == true && meta.GetQuery(name) is ushort or byte ? Convert.ToInt32(meta.GetQuery(name)) : fallback;

    static BitmapSource Clear(BitmapSource full, Rect rect)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, full.PixelWidth, full.PixelHeight)), new RectangleGeometry(rect)));
            dc.DrawImage(full, new Rect(0, 0, full.PixelWidth, full.PixelHeight));
        }

        var bitmap = new RenderTargetBitmap(full.PixelWidth, full.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
