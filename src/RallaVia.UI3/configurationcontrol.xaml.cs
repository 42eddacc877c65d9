using System.Windows;
using System.Windows.Controls;
using System;

namespace RallaVia.UI3
{
    /// <summary>
    /// Interaction logic for ConfigurationControl.xaml
    /// </summary>
    public partial class ConfigurationControl : UserControl
    {
        public event System.EventHandler Submitted;
        public event System.EventHandler Cancelled;

        public ConfigurationControl()
        {
            // Clearing the DataContext on unload keeps the control from holding the view model;
            // with no local value left, a control loaded again inherits its host's view model.
            this.Unloaded += (_, e) => { this.ClearValue(DataContextProperty); };
            this.Loaded += (_, e) =>
            {
                var datactx = this.DataContext<ViewModel>();
                // The view model gets a callback that focuses the first invalid field and reports
                // whether one exists.
                datactx.ValidationFailed = () =>
                {
                    var elem = this.FailedElement();
                    elem?.Focus();
                    return null != elem;
                };
            };
            InitializeComponent();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Cancelled?.Invoke(this, e);
        }

        private void OnSubmit(object sender, RoutedEventArgs e)
        {
            var datactx = this.DataContext<ViewModel>();
            // Submitted is raised only when no field has a validation error.
            if (false == datactx.ValidationFailed())
            {
                Submitted?.Invoke(this, e);
            }
        }
    }

}
