using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace RallaVia.UI3
{
    /// <summary>
    /// Interaction logic for welcomecontrol.xaml
    /// </summary>
    public partial class WelcomeControl : UserControl
    {
        public event EventHandler SettingPressed;
        public event EventHandler AdvancePressed;

        /*
         * Loop is a termination point for terminating the loop
         * when the control is unloaded.
         */
        public CancellationTokenSource Loop = new CancellationTokenSource();

        // SecretKnock - Tapping the text five times shows the hidden options.
        public List<Object> HiddenTrigger = Enumerable.Repeat(0, 5).Cast<Object>().ToList();

        public WelcomeControl()
        {
            /*
             * Method to terminate the loop.
             */
            this.Unloaded += (_, e) => Loop.Cancel();

            /*
             * Method to run initialization and periodic loop.
             */
            this.Loaded += async(_, e) =>
            {
                // A control loaded again after unloading gets a fresh Loop, so the slides cycle
                // again.
                if (Loop.IsCancellationRequested) Loop = new CancellationTokenSource();
                // OnInit runs before OnLoop so the hidden options are collapsed and the language
                // is selected before the first slide change.
                OnInit(this, e);
                await OnLoop(this, e);
            };

            // The handlers above only run after loading, by which time InitializeComponent has
            // created the named elements.
            InitializeComponent();
        }

        private async Task OnLoop(Object sender, RoutedEventArgs e)
        {
            Application app = Application.Current;

            // The queue starts at slide 2 because the XAML already shows slide 1 with Radio1
            // checked; the first tick after 2.5 seconds shows slide 2.
            Queue<Action> slides = new Queue<Action>(new Action[]
            {
                () =>
                {
                    ImageTitle.Text = app.FindResource("ec_wiz_landing_demo_title_02") as String;
                    ImageDesc.Text = app.FindResource("ec_wiz_landing_demo_desc_02") as String;
                    Radio2.IsChecked = true;
                },
                () =>
                {
                    ImageTitle.Text = app.FindResource("ec_wiz_landing_demo_title_03") as String;
                    ImageDesc.Text = app.FindResource("ec_wiz_landing_demo_desc_03") as String;
                    Radio3.IsChecked = true;
                },
                () =>
                {
                    ImageTitle.Text = app.FindResource("ec_wiz_landing_demo_title_01") as String;
                    ImageDesc.Text = app.FindResource("ec_wiz_landing_demo_desc_01") as String;
                    Radio1.IsChecked = true;
                },
            });

            // Each pass waits 2.5 seconds and stops once Unloaded has cancelled Loop; the next
            // Loaded starts the cycle again on a fresh Loop.
            while (!await WaitAsync(Loop, TimeSpan.FromSeconds(2.5)))
            {
                // Moving the front action to the back makes the three slides cycle forever: 2, 3,
                // 1, 2...
                Action slide = slides.Dequeue();
                slides.Enqueue(slide);
                slide();
            }
        }

        private void OnInit(Object sender, RoutedEventArgs e)
        {
            HiddenOptions.Visibility = Visibility.Collapsed;

            // Selecting here raises OnChange, which applies that culture again. If no item's Tag
            // matches the current culture name, ignoring case, the selection is cleared.
            LanguageSelection.SelectedItem = LanguageSelection.Items.OfType<ComboBoxItem>().FirstOrDefault((ComboBoxItem item) =>
                item.Tag?.ToString()?.ToLower() == CultureInfo.CurrentCulture.Name.ToLower()
            );
        }

        private void OnSetting(Object sender, RoutedEventArgs e)
        {
            SettingPressed?.Invoke(this, e);
        }

        private void OnAdvance(Object sender, RoutedEventArgs e)
        {
            AdvancePressed?.Invoke(this, e);
        }

        /*
         * Used to navigate to next page.
         */
        private void OnClick(Object sender, MouseButtonEventArgs e)
        {
            if (sender is Canvas)
            {
                DictionaryLink.LaunchCommand(Next.Tag);
            }
        }

        /*
         * Button execution of DictionaryLink commands.
         */
        private void OnClick(Object sender, RoutedEventArgs e)
        {
            if (sender is Button)
            {
                DictionaryLink.LaunchCommand((sender as Button).CommandParameter);
            }
        }

        /*
         * Hyperlink execution of DictionaryLink commands.
         */
        private void OnLink(Object sender, MouseButtonEventArgs e)
        {
            if (sender is System.Windows.Documents.Run)
            {
                DictionaryLink.LaunchCommand((sender as System.Windows.Documents.Run).Tag);
            }
        }

        /*
         * Enables the visibility of the hidden options.
         */
        private void OnHit(Object sender, MouseButtonEventArgs e)
        {
            // No point running hit detection once the hidden options are visible.
            if (HiddenOptions.Visibility == Visibility.Visible){ return; }

            // Trigger is available. Remove one trigger item each click.
            if (HiddenTrigger.Any()){ HiddenTrigger.RemoveAt(0); }

            // No trigger available, make the hidden options visible.
            if (!HiddenTrigger.Any())
            {
                HiddenOptions.Visibility = Visibility.Visible;
            }
        }

        /*
         * Change selected language.
         */
        private void OnChange(Object sender, SelectionChangedEventArgs e)
        {
            // Only items whose Tag is a string change the culture. An unknown culture name makes
            // the CultureInfo constructor throw.
            if (e.AddedItems.OfType<ComboBoxItem>().FirstOrDefault()?.Tag is String culture)
            {
                DictionaryString.Apply(Application.Current, new CultureInfo(culture));
            }
        }

        /*
         * Waits for the timeout and returns whether the loop was cancelled.
         */
        internal static async Task<bool> WaitAsync(CancellationTokenSource cancel, TimeSpan timeout)
        {
            try
            {
                // Any exception is swallowed, so the result depends only on whether cancellation
                // was requested. If cancellation comes after the delay has finished, it still
                // returns true.
                await Task.Delay(timeout, cancel.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }

            return cancel.IsCancellationRequested;
        }
    }
}
