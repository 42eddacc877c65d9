/*
 * Steps through the wizard pages. The frame's Tag holds the list of page paths, and the radio
 * buttons in Step mark the current page. When loaded, it gives the shared model Back, Next,
 * WaitCompleted and CancelWait actions. Going back from the first page exits, and going past the
 * last page finishes. Each page loaded into the frame gets this view's data context, because frame
 * content does not inherit it.
 */
#nullable enable

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace RallaVia.UI3
{
public partial class ViewNavigation
{

    public int CurrentIndex { get; set; } = 0;

    public bool Goto(int index)
    {
        // If Tag is not a list of paths, nothing changes and true is returned. Step must hold at
        // least as many radio buttons as there are pages, because the button at the same index is
        // checked.
        if (Frame.Tag is System.Collections.Generic.IList<string> pages)
        {
            if (index >= pages.Count) {
                return false;
            }
            if (index < 0) {
                return false;
            }
            var source = pages.ElementAt(index);
            Frame.Source = new(source, System.UriKind.Relative);
            var steps = Step.Children.OfType<RadioButton>();
            steps.ElementAt(index).IsChecked = true;
            CurrentIndex = index;
        }
        return true;
    }

    public ViewNavigation()
    {
        Unloaded += (_, e) =>
        {
            // NOTE: unload current page
            DataContext = null;
        };
        // Handlers run in the order they were added, so the first page is requested before the
        // model's actions are set.
        Loaded += (_, e) =>
        {
            Goto(0);
        };
        Loaded += (_, e) =>
        {
            var datactx = this.DataContext<ViewModel>();
            datactx.Back = () =>
            {
                // From index 0, Goto(-1) fails and the wizard exits. Otherwise a step back also
                // releases any wait left by the page being left.
                if (!Goto(CurrentIndex - 1)) {
                    datactx.Exit();
                } else {
                    datactx.CancelWait();
                }
            };
            datactx.Next = () =>
            {
                if (!Goto(CurrentIndex +1)) {
                    datactx.Done();
                }
            };
            datactx.WaitCompleted = (text) =>
            {
                // CancelWait restores the label captured by the most recent WaitCompleted call.
                // Null text keeps the current label and only disables the button.
                var prev = NextButton.Content;
                NextButton.Content = text ?? prev;
                NextButton.IsEnabled = false;
                datactx.CancelWait = () =>
                {
                    NextButton.Content = prev;
                    NextButton.IsEnabled = true;
                };
            };
        };

        InitializeComponent();
    }

    void OnBack(object sender, RoutedEventArgs e)
    {
        var datactx = this.DataContext<ViewModel>();
        // Validation is replaced with one that never blocks. The page shown next installs its own
        // check again when it initializes or loads.
        datactx.ValidationFailed = () => false;
        datactx.Back();
    }

    void OnNext(object sender, RoutedEventArgs e)
    {
        var datactx = this.DataContext<ViewModel>();
        // A true result from the current page's check keeps the wizard on that page.
        if (!datactx.ValidationFailed()) {
            datactx.Next();
        }
    }

    void OnLoad(object sender, NavigationEventArgs e)
    {
        if (e.Content is FrameworkElement element) {
            element.DataContext = DataContext;
        }
    }

}

} // RallaVia.UI3
