/*
 * Asks in a centered popup whether to replace the active license and returns a task with the
 * answer. Submit gives true, Cancel gives false, and dismissing the popup by clicking outside also
 * gives false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace RallaVia.UI3
{
    /// <summary>
    /// Interaction logic for LicenseControl.OverwriteConfirm.xaml
    /// </summary>
    public partial class OverwriteConfirm : UserControl
    {
        #region Logics

        public event System.EventHandler Cancelled;
        public event System.EventHandler Submitted;

        public static Task<bool> Show(System.Windows.FrameworkElement root)
        {
            var elem = new OverwriteConfirm();
            var popup = new System.Windows.Controls.Primitives.Popup
            {
                Placement = System.Windows.Controls.Primitives.PlacementMode.Center,
                PlacementTarget = root,
                Child = elem,
                StaysOpen = false,
                IsOpen = true
            };
            // Either button closes the popup. The constructor's handlers, added first, have
            // already set the result, so the Cancel from popup.Closed changes nothing.
            elem.Cancelled += (_, e) => popup.IsOpen = false;
            elem.Submitted += (_, e) => popup.IsOpen = false;
            popup.Closed += (_, e) =>
            {
                popup.Child = null;
                elem.Cancel();
            };
            return elem.Wait();
        }

        public async Task<bool> Wait()
        {
            return await Completion.Task;
        }

        public void Cancel()
        {
            Completion.TrySetResult(false);
        }

        public TaskCompletionSource<bool> Completion = new TaskCompletionSource<bool>();

        #endregion

        public OverwriteConfirm()
        {
            // Each button maps to one result. TrySetResult keeps only the first, so later calls
            // cannot change an answer.
            this.Cancelled += (_, e) => Completion.TrySetResult(false);
            this.Submitted += (_, e) => Completion.TrySetResult(true);
            InitializeComponent();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // The constructor's subscriptions keep Cancelled and Submitted non-null when they are
            // raised.
            Cancelled(this, e);
        }

        private void OnSubmit(object sender, RoutedEventArgs e)
        {
            Submitted(this, e);
        }
    }

}
