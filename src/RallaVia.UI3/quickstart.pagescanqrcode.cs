/*
 * The wizard step that waits for a QR code lookup. On load, if the model has no lookup result yet,
 * it disables Next with a waiting label, runs the lookup, and then releases the button. On
 * success, or if a lookup already succeeded, it finishes the wizard through the model's Done
 * action. Unloading cancels any pending lookup.
 */
#nullable enable

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace RallaVia.UI3
{

public partial class PageScanQRcode : Page
{

    public async Task Setup()
    {
        var datactx = this.DataContext<ViewModel>();
        if (!datactx.Lookuped) {
            var text = FindResource("ew_wiz_waiting_for_scanning_btn");
            datactx.WaitCompleted(text);
            // A non-null result means the lookup failed. The page then stays open with Next
            // enabled again and the wizard is not finished.
            var failed = await datactx.Lookup().Catch();
            datactx.CancelWait();
            if (failed is not null) {
                // do nothing
                return;
            }
        }
        datactx.Done();
    }

    public async Task Close()
    {
        await this.DataContext<ViewModel>().LookupCancel();
    }

    public PageScanQRcode()
    {
        Unloaded += async (_, e) =>
        {
            await Close();
        };
        Loaded += async (_, e) =>
        {
            await Setup();
        };

        InitializeComponent();
    }

    void OnLink(object sender, MouseButtonEventArgs e)
    {
        if (sender is Run run) {
            DictionaryLink.LaunchCommand(run.Tag);
        }
    }

    void OnClick(object sender, RoutedEventArgs e)
    {
        var dc = this.DataContext<ViewModel>();
        // Only an absolute http or https address is opened; any other lookup code is ignored.
        if (Uri.TryCreate(dc.LookupCode, UriKind.Absolute, out var uri)) {
            if (uri.Scheme == Uri.UriSchemeHttps) {
                DictionaryLink.LaunchCommand(dc.LookupCode);
            } else if (uri.Scheme == Uri.UriSchemeHttp) {
                DictionaryLink.LaunchCommand(dc.LookupCode);
            }
        }
    }

}

} // RallaVia.UI3
