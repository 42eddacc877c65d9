/*
 * Paints an image content item into a view block. The first Paint builds a DataContext from the
 * item's bitmap and stretch mode, fails with a 409 NotAvailable when no bitmap comes back, marks
 * GIF sources, and swaps in an animated draw action when an effect is set. The second Paint then
 * creates a WPF Image control inside View.Draw, fills it from that DataContext, and passes it to
 * the context's Draw action. DataContext is the only state the two calls share.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace RallaVia.Drawing
{
    internal record Image
    {
        public record DrawContext(View View) : Render.IContent<Program.IContent>
        {
            public Task Paint(IContext o, Program.IContent item)
            {
                // The bitmap request is given the view block's size, so the loaded image is tied
                // to the block it is drawn into.
                var imgctx = new DataContext(WPF.Bitmap(item.Media, o, View.Block.Size))
                { Stretch = WPF.Value(item.Stretch) };
                if (imgctx.Bitmap is null)
                    throw new NotAvailable(o, 409) { Detail = "unable to load image" };
                // The decoder is built only so its type can be checked. With no UriSource it stays
                // null, and the image is then treated as not a GIF.
                var image_decoder = imgctx.Bitmap?.UriSource is null ? null : BitmapDecoder.Create(imgctx.Bitmap.UriSource, BitmapCreateOptions.None, BitmapCacheOption.None);
                // With no effect, the DataContext keeps its default Draw, which places the element
                // without any animation.
                if (item.Effect != Program.Effect.None)
                    imgctx.Draw = (dc, elem) =>
                    {
                        var animation = new DoubleAnimation();
                        animation.FillBehavior = FillBehavior.Stop;
                        // The duration comes from the item, and the animation object is handed to
                        // Common.Draw, which applies the effect.
                        animation.Duration = Common.AnimateDuration(item);
                        animation.From = 0.0; // means no movement
                        animation.To = 0.0; // no animate
                        animation.EasingFunction = WPF.CircleEaseOut;

                        Common.Draw(dc, elem, item, animation);
                    };
                imgctx.Gif = image_decoder is GifBitmapDecoder;
                return Paint(o, imgctx);
            }
            public Task Paint(IContext o, Image.DataContext datactx)
            {
                return View.Draw(o, dc =>
                {
                    var image = new System.Windows.Controls.Image
                    { Stretch = datactx.Stretch };
                    // A decode or load failure raised by the control cancels the whole context as
                    // a 500, carrying the original exception.
                    image.ImageFailed += (_, e) => o.Cancel(new OperationFailed(o, 500, "OperationFailed", e.ErrorException));
                    // Gif is nullable, and only an explicit true takes the animated-source path;
                    // null or false sets a static Source.
                    if (datactx.Bitmap is not null && datactx.Gif == true)
                        AnimatedImage.Wpf.ImageBehavior.SetAnimatedSource(image, datactx.Bitmap);
                    else
                        image.Source = datactx.Bitmap;
                    datactx.Draw(dc, image);
                });
            }
        }
        public record DataContext(System.Windows.Media.Imaging.BitmapImage Bitmap)
        {
            /// <summary>
            /// This default is replaced by the effect lambda when the item has an effect.
            /// </summary>
            public Action<Canvas, FrameworkElement> Draw = (dc, elem) => Common.Draw(dc, elem);
            public Stretch Stretch = Stretch.Fill;
            public bool? Gif;
        }
    }
}
