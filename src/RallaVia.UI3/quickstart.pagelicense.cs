/*
 * Drives the license step of the wizard: key activation, the trial offer, and the expiry notices.
 * On load, Setup runs first. It disables Next through the model's wait action, installs a
 * validation check, and watches License so Next is re-enabled once a license exists. License
 * validation starts only after that. Errors are shown as a validation error on the key text box,
 * and activation results also appear as a toast.
 */
#nullable enable

using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RallaVia.UI3
{
public partial class PageLicense : Page
{

    /// <summary>
    /// Returns the failure instead of throwing it, so the caller can show it inline. The finally
    /// block re-enables the button on both success and failure.
    /// </summary>
    public async Task<Exception?> Activate(ViewModel model, string key)
    {
        try
        {
            ActivateButton.IsEnabled = false;
            await model.LicenseActivate(key);
            return null;
        }
        catch (Exception ex)
        {
            return ex;
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    public async Task Activate(ViewModel model)
    {
        if (Validation.GetHasError(KeyEdit)) {
            return;
        }
        // An empty key is marked invalid on the key box. The check just below then sees that error
        // and returns, so no activation is attempted.
        if (model.Key == string.Empty) {
            Show(new ArgumentException("cannot be empty"));
        }
        if (Validation.GetHasError(KeyEdit)) {
            return;
        }
        var failed = await Activate(model, model.Key);
        if (failed is not null) {
            // error
            Show(failed);
            var message = FindResource("ec_pri_csp_lic_msg_0004");
            await ToastControl.Error.Show(this, message);
        } else {
            // success
            var message = FindResource("ec_pri_csp_lic_msg_0003");
            await ToastControl.Successful.Show(this, message);
        }
    }

    public void LicenseExpiration(ViewModel model)
    {
        // The trial button stays disabled on every path. Without an expiry date, the first text
        // pair is used. With one, the second pair is used and the date is appended after a space.
        TrialButton.IsEnabled = false;
        if (string.IsNullOrEmpty(model.LicenseExpiration))
        {
            TrialButton.Content = FindResource("ec_licence_trial_btn_0001");
            TrialText.Text = FindResource("ec_licence_trial_help_desc_0001") as string;

            return;
        }

        TrialButton.Content = FindResource("ec_licence_trial_btn_0002");
        TrialText.Text = FindResource("ec_licence_trial_help_desc_0002") as string;
        TrialText.Text += " " + model.LicenseExpiration;
    }

    public void LicenseExpired(ViewModel model)
    {
        // Setup calls this after LicenseExpiration, so when both apply, these expired texts
        // replace the expiry texts.
        TrialButton.IsEnabled = false;
        TrialButton.Content = FindResource("ec_licence_trial_btn_0003");
        TrialText.Text = FindResource("ec_licence_trial_help_desc_0003") as string;
    }

    /// <summary>
    /// Uses the failure's Detail for the error text, where the Exception overload uses Message.
    /// Both mark the key binding invalid and move focus to the box.
    /// </summary>
    public void Show(OperationFailed ex)
    {
        var bindingExpression = KeyEdit.GetBindingExpression(TextBox.TextProperty);
        var validationError = new ValidationError(new DataErrorValidationRule(), bindingExpression.ParentBinding, ex.Detail, ex);
        Validation.MarkInvalid(bindingExpression, validationError);
        KeyEdit.Focus();
    }

    public void Show(Exception ex)
    {
        var bindingExpression = KeyEdit.GetBindingExpression(TextBox.TextProperty);
        var validationError = new ValidationError(new DataErrorValidationRule(), bindingExpression.ParentBinding, ex.Message, ex);
        Validation.MarkInvalid(bindingExpression, validationError);
        KeyEdit.Focus();
    }

    public void Setup(ViewModel model)
    {
        object? prev = null;
        // With null text, the wait action installed by ViewNavigation keeps the Next label and
        // disables the button. It stays disabled until CancelWait runs: either a license is
        // already present or appears later, or a trial starts.
        model.WaitCompleted(prev);
        model.ValidationFailed = () =>
        {
            // An existing license never blocks Next. Otherwise an empty key is marked invalid, and
            // Next is blocked whenever the key box has an error.
            if (model.License != string.Empty) {
                return false;
            }
            if (model.Key == string.Empty) {
                Show(new InvalidOperationException("not activated"));
            }
            return Validation.GetHasError(KeyEdit);
        };
        PropertyChangedEventHandler changed = (_, e) =>
        {
            if (e.PropertyName == nameof(model.License)) {
                if (model.License != string.Empty) {
                    model.CancelWait();
                }
            }
        };
        model.PropertyChanged += changed;
        // Removed again on unload, so a reloaded or dropped page leaves no handler behind.
        Unloaded += Unhook;
        void Unhook(object sender, RoutedEventArgs e) { model.PropertyChanged -= changed; Unloaded -= Unhook; }
        // Covers a license that already exists when the page loads, since the handler only sees
        // later changes.
        if (model.License != string.Empty) {
            model.CancelWait();
            TrialButton.IsEnabled = false;
        }
        if (!string.IsNullOrEmpty(model.LicenseExpiration)) {
            LicenseExpiration(model);
        }
        if (model.LicenseExpired) {
            LicenseExpired(model);
        }
    }

    public PageLicense()
    {
        Loaded += OnLoaded;

        InitializeComponent();
    }

    /// <summary>
    /// As an async void handler, any exception it let escape could not be caught by the caller, so
    /// it is shown on the key box here.
    /// </summary>
    async void OnActivate(object sender, RoutedEventArgs e)
    {
        try
        {
            await Activate(this.DataContext<ViewModel>());
        }
        catch (Exception ex)
        {
            Show(ex);
        }
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var model = this.DataContext<ViewModel>();
        // Setup must run before validation, so the License handler is already attached when
        // validation updates the model.
        Setup(model);
        await model.LicenseValidate();
    }

    async void OnTrial(object sender, RoutedEventArgs e)
    {
        try
        {
            var model = this.DataContext<ViewModel>();
            ActivateButton.IsEnabled = false;
            TrialButton.IsEnabled = false;
            // On success, the wait is released and the wizard moves to the next page. On failure,
            // only the trial button is re-enabled here, and Activate is re-enabled in finally.
            await model.LicenseTrial();
            model.CancelWait();
            model.Next();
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

} // RallaVia.UI3
