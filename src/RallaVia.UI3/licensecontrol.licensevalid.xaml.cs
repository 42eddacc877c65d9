/*
 * Shows a centered popup with a given message and returns a task that finishes when the popup
 * closes. The result is true when its own close button is used, and false when the popup is
 * dismissed another way, such as a click outside.
 */
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace RallaVia.UI3
{
    /// <summary>
    /// Interaction logic for LicenseControl.LicenseValid.xaml
    /// </summary>
    public partial class LicenseValid : UserControl
    {
        #region Logics

        public event System.EventHandler Closed;

        public static Task<bool> Show(System.Windows.FrameworkElement root, object text)
        {
            var elem = new LicenseValid();
            // The message is written to DESC on Loaded, after the XAML content exists, using
            // text.ToString(), so text must not be null.
            elem.Loaded += (_, e) => elem.DESC.Text = text.ToString();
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

        public LicenseValid()
        {
            // Subscribed before Show's handler, so the button's true wins over the false set from
            // popup.Closed.
            this.Closed += (_, e) => Completion.TrySetResult(true);
            InitializeComponent();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Closed(this, e);
        }
    }

}
