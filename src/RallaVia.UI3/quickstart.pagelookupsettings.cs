/*
 * A wizard page for lookup settings. It installs the model's validation check and can fill the
 * cloud address from a JSON server description chosen in a file dialog.
 */
#nullable enable

using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace RallaVia.UI3
{
public partial class PageLookupSettings : Page
{

    public PageLookupSettings()
    {
        InitializeComponent();
    }

    void OnInit(object sender, RoutedEventArgs e)
    {
        this.DataContext<ViewModel>().ValidationFailed = () =>
        {
            // A TextBox's Text binding normally updates its source on focus loss, so the current
            // text is pushed now to validate what is on screen.
            MainSiteTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            if (this.FailedElement() is not UIElement failed)
                return false;
            failed.Focus();
            return true;
        };
    }

    void OnLoadSettings(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Files (*.json)|*.json"
        };
        if (dialog.ShowDialog() is true) {
            var dc = this.DataContext<ViewModel>();
            var url = dc.CloudUrl;
            dc.CloudUrl = null;
            var json = File.ReadAllText(dialog.FileName);
            var info = JSON.Into<ViewModel.PrivateServerInfo>(json, JSON.TEXT);
            var scheme = info?.spHttps is false ? Uri.UriSchemeHttp : Uri.UriSchemeHttps;
            var hostname = info?.spHost;
            var port = info?.spPort ?? 443;
            // A file that fails to parse or names no host gives no host name; the address then
            // stays as it was.
            dc.CloudUrl = string.IsNullOrEmpty(hostname) ? url : new UriBuilder(scheme, hostname, port).Uri.ToString();
        }
    }

}

} // RallaVia.UI3
