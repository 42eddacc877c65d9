/*
 * Runs the closing countdown of the congratulations view and applies its forced window settings.
 * The countdown lasts up to three seconds, or less if Done completes early; it then raises
 * CountdownEnded.
 */
#nullable enable

using System;
using System.Threading.Tasks;
using System.Windows;

namespace RallaVia.UI3
{

public partial class ViewCongratulations
{

    public event EventHandler? CountdownEnded;

    public async Task Countdown()
    {
        // The template is read once, so each pass replaces the placeholder in the original text.
        // For example, "in %1$s" shows 3, 2 and then 1.
        var format = Remain.Content as string;
        for (int time = 3; time > 0; time--) {
            if (format is not null) {
                Remain.Content = format.Replace("%1$s", $"{time}");
            }
            try {
                // A timeout throws and is swallowed, so the next second begins. Once Done is
                // complete, the wait returns at once and the remaining passes finish immediately.
                // If Done is cancelled, the loop stops.
                await Done.Task.WaitAsync(TimeSpan.FromSeconds(1));
            } catch (OperationCanceledException) {
                break;
            } catch {
            }
        }
        // Has no effect if the Done button already completed the task.
        Done.TrySetResult();
        CountdownEnded?.Invoke(this, EventArgs.Empty);
    }

    public void ForceDefaultSetting()
    {
        var model = this.DataContext<ViewModel>();
        model.Topmost = true;
        model.HideTaskbar = true;
    }

}

} // RallaVia.UI3
