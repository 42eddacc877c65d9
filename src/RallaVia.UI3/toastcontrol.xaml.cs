/*
 * Shows text in a toast Popup that is placed relative to the owner's window, 36 units from its top
 * and horizontally centered using the control's Width, and then closed after three seconds;
 * Successful and Error choose which ToastControl subclass renders the text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RallaVia.UI3
{
    /// <summary>
    /// Toast control shown for three seconds.
    /// This control is represented by a Popup control that appears horizontally centered near the top of the owner's window.
    /// </summary>
    public partial class ToastControl : UserControl
    {
        public static async Task Show<T>(FrameworkElement owner, Object text) where T : ToastControl, new()
        {
            // The owner must sit inside a Window, since its ActualWidth positions the popup.
            Window window = Window.GetWindow(owner);

            T control = new T();
            control.TEXT.Content = text;

            // For example, an 800-wide window and a 300-wide toast give an X of (800 - 300) / 2 =
            // 250.
            Popup popup = new Popup
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                PlacementRectangle = new System.Windows.Rect(new System.Windows.Point((window.ActualWidth - control.Width) / 2, 36), new System.Windows.Size()),
                Placement = PlacementMode.Relative,
                PlacementTarget = window,
                StaysOpen = true,
                IsOpen = true,
                Child = control,
            };

            // The returned task completes only after the popup closes, so callers that await it
            // show toasts one at a time.
            await Task.Delay(3000);
            popup.IsOpen = false;
        }

        public class Successful : ToastControl
        {
            public static Task Show(FrameworkElement owner, Object text) => ToastControl.Show<Successful>(owner, text);
        }

        public class Error : ToastControl
        {
            public static Task Show(FrameworkElement owner, Object text) => ToastControl.Show<Error>(owner, text);
        }

        public ToastControl()
        {
            InitializeComponent();
        }
    }
}
