/*
 * Drives the license page: it validates at load, reflects trial and expiration state in the trial
 * button and text, and runs key activation, trial start and license checks against the view model.
 * Errors are shown by marking the key box's Text binding invalid, so they appear as that box's
 * validation error and the box takes focus. Activation asks for overwrite confirmation when a
 * license is already active. The key last sent is remembered, so retrying with it clears the
 * earlier error. While loaded, the page follows the model's LicenseExpiration and LicenseExpired
 * changes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RallaVia.UI3
{
    /// <summary>
    /// Interaction logic for LicenseControl.xaml
    /// </summary>
    public partial class LicenseControl : UserControl
    {
        /// <summary>
        /// Holds the key last passed to LicenseActivate. Entering that key again lets Activate
        /// clear the error the earlier attempt left, instead of stopping on it.
        /// </summary>
        string TryUsed = string.Empty;

        /// <summary>
        /// Any exception from the check counts as not activated, so callers only branch on a bool.
        /// </summary>
        static async System.Threading.Tasks.Task<bool> Activated(ViewModel model)
        {
            try
            {
                return await model.LicenseActivated();
            }
            catch
            {
                return false;
            }
        }

        public async System.Threading.Tasks.Task Activate(ViewModel model)
        {
            if (model.Key == string.Empty)
            {
                Show(new System.ArgumentException("cannot be empty"));
            }
            else if (model.Key == TryUsed)
            {
                // Clears the manually marked error so the same key can be sent again.
                Validation.ClearInvalid(this.KeyEdit.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty));
            }
            // Any error still on the box, from the empty check or any other validation, stops
            // activation.
            if (Validation.GetHasError(this.KeyEdit))
                return;

            // Overwrite confirmation is asked only when a license is already active; declining or
            // clicking away returns without activating.
            if (await Activated(model))
            {
                if ( false == await OverwriteConfirm.Show(this))
                    return;
            }
            try
            {
                ActivateButton.IsEnabled = false;
                // Recorded before the call, so a key that fails is recognized on the next try.
                TryUsed = model.Key;
                await model.LicenseActivate(model.Key);
            }
            catch (OperationFailed ex)
            {
                // The failure's Detail becomes the message shown on the key box.
                Show(new Exception(ex.Detail));
            }
            catch (Exception ex)
            {
                Show(ex);
            }
            finally
            {
                // Re-enabled after success and failure alike.
                ActivateButton.IsEnabled = true;
            }
        }

        public async System.Threading.Tasks.Task Confirm(ViewModel model)
        {
            if (await Activated(model))
            {
                object key = FindResource("ec_pri_csp_lic_msg_0003");
                await LicenseValid.Show(this, key);
            }
            else
            {
                await LicenseInvalid.Show(this);
            }
        }

        public void Show(OperationFailed ex)
        {
            System.Windows.Data.BindingExpression be = KeyEdit.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
            // The DataErrorValidationRule only fills the rule slot; MarkInvalid is what makes the
            // text box show Detail as an error. KeyEdit's Text must be data-bound, otherwise be is
            // null.
            var err = new System.Windows.Controls.ValidationError(new System.Windows.Controls.DataErrorValidationRule(), be.ParentBinding, ex.Detail, ex);
            System.Windows.Controls.Validation.MarkInvalid(be, err);
            this.KeyEdit.Focus();
        }

        public void Show(Exception ex)
        {
            System.Windows.Data.BindingExpression be = KeyEdit.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
            var err = new System.Windows.Controls.ValidationError(new System.Windows.Controls.DataErrorValidationRule(), be.ParentBinding, ex.Message, ex);
            System.Windows.Controls.Validation.MarkInvalid(be, err);
            this.KeyEdit.Focus();
        }

        public LicenseControl()
        {
            this.Loaded += this.OnLoaded;
            InitializeComponent();
        }

        /// <summary>
        /// The trial button stays disabled in both cases. With no expiration, the first text pair
        /// is shown; otherwise the second pair is shown, with the model's expiration value appended
        /// after a space.
        /// </summary>
        public void LicenseExpiration(ViewModel model)
        {
           // Trial button deactivation
            TrialButton.IsEnabled = false;

           // Activation text
            if ( string.IsNullOrEmpty(model.LicenseExpiration) )
            {
                TrialButton.Content = FindResource("ec_licence_trial_btn_0001");
                TrialText.Text = FindResource("ec_licence_trial_help_desc_0001") as string;
            }
            else
            {
                TrialButton.Content = FindResource("ec_licence_trial_btn_0002");
                TrialText.Text = FindResource("ec_licence_trial_help_desc_0002") as string;
                TrialText.Text = TrialText.Text + " " + model.LicenseExpiration;
            }
        }

        /// <summary>
        /// Switches to the expired texts. OnLoaded applies this after the expiration texts, so it
        /// overrides them.
        /// </summary>
        public void LicenseExpired(ViewModel model)
        {
            // Trial button deactivation
            TrialButton.IsEnabled = false;

            // Activation text
            TrialButton.Content = FindResource("ec_licence_trial_btn_0003");
            TrialText.Text = FindResource("ec_licence_trial_help_desc_0003") as string;
        }

        private async void OnActivate(object sender, RoutedEventArgs e)
        {
            var datactx = this.DataContext<ViewModel>();
            await Activate(datactx);
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            var model = this.DataContext<ViewModel>();

            // Only these two property names trigger an update; every other change is ignored.
            PropertyChangedEventHandler handle = (_, item) =>
            {
                if ( (item as PropertyChangedEventArgs)?.PropertyName == "LicenseExpiration" )
                {
                    this.LicenseExpiration(model);
                }
                else if ((item as PropertyChangedEventArgs)?.PropertyName == "LicenseExpired")
                {
                    this.LicenseExpired(model);
                }
            };
            model.PropertyChanged += handle;
            // Removed again on unload, so a reloaded or dropped page leaves no handler behind.
            this.Unloaded += Unhook;
            void Unhook(object s, RoutedEventArgs a) { model.PropertyChanged -= handle; this.Unloaded -= Unhook; }
            // Validation failures are swallowed, so the page still applies whatever state the
            // model holds.
            try
            {
                await model.LicenseValidate();
            }
            catch
            {
            }
            // An existing license keeps the trial button disabled.
            if (string.IsNullOrEmpty(model.License)==false)
            {
                TrialButton.IsEnabled = false;
            }

            if (string.IsNullOrEmpty(model.LicenseExpiration) == false)
            {
                LicenseExpiration(model);
            }

            if ( model.LicenseExpired == true  )
            {
                LicenseExpired(model);
            }
        }

        private async void OnCheck(object sender, RoutedEventArgs e)
        {
            var datactx = this.DataContext<ViewModel>();
            await Confirm(datactx);
        }

        /// <summary>
        /// Both buttons are locked during the request. On failure, the trial button comes back and
        /// the error is shown; on success, it stays disabled. The activate button is re-enabled in
        /// every case.
        /// </summary>
        private async void OnTrial(object sender, RoutedEventArgs e)
        {
            try
            {
                var datactx = this.DataContext<ViewModel>();
                ActivateButton.IsEnabled = false;
                TrialButton.IsEnabled = false;
                await datactx.LicenseTrial();
            }
            catch (OperationFailed ex)
            {
                TrialButton.IsEnabled = true;
                Show(ex);
            }
            catch (Exception ex)
            {
                TrialButton.IsEnabled = true;
                Show(ex);
            }
            finally
            {
                ActivateButton.IsEnabled = true;
            }
        }
    }

}
