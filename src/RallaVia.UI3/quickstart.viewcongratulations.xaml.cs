/*
 * The congratulations view. On load it forces its settings and runs the countdown; its button can
 * end the countdown early.
 */
#nullable enable

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RallaVia.UI3
{
public partial class ViewCongratulations : UserControl
{

    /// <summary>
    /// Completing this task is what lets Countdown stop waiting; the button and Countdown both
    /// complete it with TrySetResult, so a second completion does nothing.
    /// </summary>
    public TaskCompletionSource Done = new();

    public ViewCongratulations()
    {
        Loaded += async (_, e) =>
        {
            ForceDefaultSetting();
            await Countdown();
        };

        InitializeComponent();
    }

    void OnDone(object sender, RoutedEventArgs e)
    {
        Done.TrySetResult();
    }

}

} // RallaVia.UI3
