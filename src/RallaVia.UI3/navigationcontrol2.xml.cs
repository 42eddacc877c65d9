/*
 * A navigation bar that turns each button click into a matching public event raised with
 * EventArgs.Empty. Because events are raised with ?., a button with no subscriber does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RallaVia.UI3
{
    /// <summary>
    /// Interaction logic for NavigationControl2.xaml
    /// </summary>
    public partial class NavigationControl2 : UserControl
    {
        public NavigationControl2()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Play, Setting, Advance and License only forward the click; none of them changes the bar
        /// itself.
        /// </summary>
        private void OnClick_Play(object sender, RoutedEventArgs e)
        {
            this.PlayPressed?.Invoke(this, System.EventArgs.Empty);
        }

        private void OnClick_Setting(object sender, RoutedEventArgs e)
        {
            this.SettingPressed?.Invoke(this, System.EventArgs.Empty);
        }

        private void OnClick_Advance(object sender, RoutedEventArgs e)
        {
            this.AdvancePressed?.Invoke(this, System.EventArgs.Empty);
        }

        private void OnClick_License(object sender, RoutedEventArgs e)
        {
            this.LicensePressed?.Invoke(this, System.EventArgs.Empty);
        }

        private void OnClick_Exit(object sender, RoutedEventArgs e)
        {
            // Exit collapses the bar before notifying, so the bar is hidden even when nothing
            // handles ExitPressed, and handlers see it already collapsed.
            this.Visibility = Visibility.Collapsed;
            ExitPressed?.Invoke(this, System.EventArgs.Empty);
        }

        #region Events

        public event System.EventHandler ExitPressed;
        public event System.EventHandler PlayPressed;
        public event System.EventHandler SettingPressed;
        public event System.EventHandler AdvancePressed;
        public event System.EventHandler LicensePressed;

        #endregion
    }
}
