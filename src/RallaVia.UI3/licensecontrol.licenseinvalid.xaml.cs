/*
 * Shows a centered popup reporting an invalid license and returns a task that finishes when the
 * popup closes. The result is true when its own close button is used, and false when the popup
 * closes any other way, such as a click outside, since StaysOpen is false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace RallaVia.UI3
{
    /// <summary>
    /// Interaction logic for LicenseControl.LicenseInvalid.xaml
    /// </summary>
    public partial class LicenseInvalid : UserControl
    {
        #region Logics

        public event System.EventHandler Closed;

        public static Task<bool> Show(System.Windows.FrameworkElement root)
        {
            var elem = new LicenseInvalid();
            var popup = new System.Windows.Controls.Primitives.Popup
            {
                Placement = System.Windows.Controls.Primitives.PlacementMode.Center,
                PlacementTarget = root,
                Child = elem,
                StaysOpen = false,
                IsOpen = true
            };
            elem.Closed += (_, e) =>
            {
                popup.IsOpen = false;
            };
            popup.Closed += (_, e) =>
            {
                popup.Child = null;
                // This TrySetResult(false) is ignored when the button has already completed the
                // task.
                elem.Close();
            };
            return elem.Wait();
        }

        public Task<bool> Wait()
        {
            return Completion.Task;
        }

        public void Close()
        {
            Completion.TrySetResult(false);
        }

        public TaskCompletionSource<bool> Completion = new TaskCompletionSource<bool>();

        #endregion

        public LicenseInvalid()
        {
            // Subscribed in the constructor, before Show's handler, so the button's true is set
            // before the popup-close path tries false.
            this.Closed += (_, e) => Completion.TrySetResult(true);
            InitializeComponent();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Closed(this, e);
        }
    }

}
