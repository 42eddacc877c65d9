/*
 * Supplies WPF helpers for reading a typed DataContext and for finding the first control in a
 * logical tree that has a validation error. It also provides a converter that renders a string as
 * a grayscale QR bitmap, and the ScanQRcode overlay. ScanQRcode.Show puts the overlay in a
 * centered popup, opens it, and returns a task backed by the overlay's Completion source. Loading
 * the overlay starts the view model's lookup: success sets Lookuped and completes with true,
 * cancellation completes with false, and any other error faults the task. Closing the overlay
 * closes the popup, which cancels the lookup and completes with false if nothing has completed
 * yet.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ZXing.Common;
using ZXing.QrCode;

using CommunityToolkit;
using CommunityToolkit.Mvvm;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RallaVia.UI3
{
    static class DictionaryStyle
    {
        /// <summary>
        /// Returns the element's DataContext cast to M, or the fallback's result when the context
        /// is null or of another type.
        /// </summary>
        public static M DataContext<M>(this System.Windows.FrameworkElement elem, Func<M> or)
            where M : class, new()
        {
            return elem.DataContext as M ?? or();
        }

        public static M DataContext<M>(this System.Windows.FrameworkElement elem)
            where M : class, new()
        {
            // With no fallback, a missing or mistyped DataContext throws NotImplementedException,
            // so callers get either a non-null M or an exception.
            return elem.DataContext<M>(() => { throw new System.NotImplementedException(); });
        }

        /// <summary>
        /// Searches depth-first, checking root before its children and the children in logical
        /// order, so the first error found wins. Logical children that aren't UIElements are
        /// skipped along with their subtrees.
        /// </summary>
        public static System.Windows.UIElement FailedElement (this System.Windows.UIElement root)
        {
            if (System.Windows.Controls.Validation.GetHasError(root))
                return root;
            foreach (var item in LogicalTreeHelper.GetChildren(root).OfType<System.Windows.UIElement>())
            {
                var next = item.FailedElement();
                if (null != next)
                    return next;
            }
            return null;
        }
    }

    /// <summary>
    /// The lookup code as a QR image (ZXing's QR writer, one pixel a module, black on white) for a
    /// phone to scan; an empty code gives no image.
    /// </summary>
    public class QRcode : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is not string text || text.Length == 0)
                return null;
            // A width and height of 0 let the writer choose the size itself. The resulting matrix
            // is indexed [x, y].
            var bits = new QRCodeWriter().encode(text, ZXing.BarcodeFormat.QR_CODE, 0, 0);
            var pixels = new byte[bits.Width * bits.Height];
            for (var y = 0; y < bits.Height; y++)
                for (var x = 0; x < bits.Width; x++)
                    pixels[y * bits.Width + x] = bits[x, y] ? (byte)0 : (byte)255;
            // Gray8 uses one byte per pixel, so the stride equals the width: a matrix 25 modules
            // wide gives 625 bytes with a stride of 25.
            return System.Windows.Media.Imaging.BitmapSource.Create(bits.Width, bits.Height, 96, 96, PixelFormats.Gray8, null, pixels, bits.Width);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Interaction logic for ConfigurationControl.ScanQRcode.xaml
    /// </summary>
    public partial class ScanQRcode : System.Windows.Controls.UserControl
    {
        public ScanQRcode()
        {
            // Any close, including one before the lookup ends, completes with false unless Setup
            // has already completed.
            this.Closed += (_, e) => Completion.TrySetResult(false);
            this.Loaded += async (_, e) => await Setup();
            InitializeComponent();
        }

        private void OnCloseClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Closed always has the constructor's handler, so invoking it directly never hits a
            // null delegate.
            this.Closed(this, e);
        }

        private void OnLink (object sender, MouseButtonEventArgs e)
        {
            if (sender is Run run)
            {
                DictionaryLink.LaunchCommand(run.Tag);
            }
        }

        private void OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var datactx = this.DataContext<ViewModel>();
            // Only an absolute http or https lookup code is launched; other schemes and non-URI
            // text are ignored.
            if (System.Uri.TryCreate(datactx.LookupCode, System.UriKind.Absolute, out var uri))
            {
                if (uri.Scheme == System.Uri.UriSchemeHttps)
                {
                    DictionaryLink.LaunchCommand(datactx.LookupCode);
                }
                else if (uri.Scheme == System.Uri.UriSchemeHttp)
                {
                    DictionaryLink.LaunchCommand(datactx.LookupCode);
                }
            }
        }

        #region Logics

        public event System.EventHandler Closed;

        public static Task<bool> Show(System.Windows.FrameworkElement root, ViewModel data)
        {
            // Brushes.Black is frozen, so it is cloned before its opacity can be set.
            var popup_background = System.Windows.Media.Brushes.Black.Clone();
            popup_background.Opacity = 0.2;

            var elem = new ScanQRcode
            {
                Background = popup_background,
                DataContext = data,
                Width = root.Width,
                Height = root.Height,
            };
            var popup = new System.Windows.Controls.Primitives.Popup
            {
                Placement = System.Windows.Controls.Primitives.PlacementMode.Center,
                PlacementTarget = root,
                StaysOpen = true,
                IsOpen = false,
                Child = elem,
                AllowsTransparency = true
            };
            elem.Closed += (_, e) =>
            {
                popup.IsOpen = false;
            };
            // Clearing Child detaches the overlay before Close awaits the lookup cancellation.
            // This also runs after a normal finish, when the completion is already set and
            // TrySetResult does nothing.
            popup.Closed += async (_, e) =>
            {
                popup.Child = null;
                await elem.Close();
            };
            // The popup starts closed and Wait opens it, so the overlay loads, and Setup runs,
            // only at that point.
            return elem.Wait(popup);
        }

        public async Task<bool> Wait(System.Windows.Controls.Primitives.Popup pop)
        {
            pop.IsOpen = true;
            try
            {
                return await Wait();
            }
            finally
            {
                // Closes the popup whatever the outcome, which in turn runs Close through
                // popup.Closed.
                pop.IsOpen = false;
            }
        }

        public async Task<bool> Wait()
        {
            return await Completion.Task;
        }

        public async Task Setup()
        {
            try
            {
                var datactx = this.DataContext<ViewModel>();

                await datactx.Lookup();

                // Set before the task completes, so code resuming after Show already sees it set.
                datactx.Lookuped = true;       // ok, change to display page

                Completion.TrySetResult(true);
            }
            catch (System.OperationCanceledException)
            {
                Completion.TrySetResult(false);
            }
            catch (Exception e)
            {
                // Any other failure faults the task returned by Show, so the caller's await
                // rethrows it.
                Completion.TrySetException(e);
            }
        }

        public async Task Close()
        {
            await this.DataContext<ViewModel>().LookupCancel();
            Completion.TrySetResult(false);
        }

        /// <summary>
        /// Only the first TrySet call takes effect; later results from Close or the Closed handler
        /// are ignored.
        /// </summary>
        public TaskCompletionSource<bool> Completion = new TaskCompletionSource<bool>();

        #endregion

    }

}
