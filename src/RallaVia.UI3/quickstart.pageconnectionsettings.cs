/*
 * A wizard page for server connection settings. It installs the model's validation check, opens
 * linked text, and switches the server between the HTTPS and HTTP presets.
 */
#nullable enable

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace RallaVia.UI3
{
public partial class PageConnectionSettings : Page
{

    public PageConnectionSettings()
    {
        Unloaded += (_, e) => { };
        Loaded += (_, e) => { };

        InitializeComponent();
    }

    void OnInit(object sender, RoutedEventArgs e)
    {
        // Returning true stops the Next button from advancing. If an element has failed
        // validation, it gets focus so the user lands on the field to correct.
        this.DataContext<ViewModel>().ValidationFailed = () =>
        {
            if (this.FailedElement() is not UIElement failed)
                return false;
            failed.Focus();
            return true;
        };
    }

    void OnLink(object sender, MouseButtonEventArgs e)
    {
        // Only inline text runs carry a link; their Tag is handed on as is.
        if (sender is Run run) {
            DictionaryLink.LaunchCommand(run.Tag);
        }
    }

    void OnHTTPS(object sender, RoutedEventArgs e)
    {
        var dc = this.DataContext<ViewModel>();
        dc.Server.Port = 443;
        dc.Server.Scheme = "https";
        // The scheme and port are set on the existing Server object, so the change is reported for
        // Server as a whole.
        dc.PropertyUpdated("Server");
    }

    void OnHTTP(object sender, RoutedEventArgs e)
    {
        var dc = this.DataContext<ViewModel>();
        dc.Server.Port = 80;
        dc.Server.Scheme = "http";
        dc.PropertyUpdated("Server");
    }

}

} // RallaVia.UI3
