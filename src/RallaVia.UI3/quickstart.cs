/*
 * Hosts the setup wizard and swaps its content between stages. Once loaded, it gives the shared
 * view model an Exit action, which raises Exit and clears the content, and a Done action. Done
 * shows a congratulations view on the same model and re-raises that view's CountdownEnded as this
 * control's Done event.
 */
#nullable enable

using System;
using System.Windows;
using System.Windows.Controls;

namespace RallaVia.UI3
{
public partial class QuickStart : UserControl
{

    public event EventHandler? Exit;
    public event EventHandler? Done;

    public void Setup()
    {
        var datactx = this.DataContext<ViewModel>();
        datactx.Exit = () =>
        {
            Exit?.Invoke(this, EventArgs.Empty);
            Content = null;
        };
        datactx.Done = () =>
        {
            ViewCongratulations congrat = new() {
                DataContext = datactx
            };
            congrat.CountdownEnded += (_, e) =>
            {
                Done?.Invoke(this, e);
            };
            Content = congrat;
        };
        // Loaded fires each time the control enters the visual tree, so the check keeps a wizard
        // in progress instead of restarting it. After Exit has cleared the content, the next load
        // starts a new navigation view.
        if (Content is null) {
            Content = new ViewNavigation() { DataContext = datactx };
        }
    }

    public QuickStart()
    {
        Loaded += (_, e) =>
        {
            Setup();
        };

        InitializeComponent();
    }

}

} // RallaVia.UI3
