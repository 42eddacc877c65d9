/*
 * Turns validation callbacks that throw into WPF ValidationResults. Each overload feeds the Func
 * version, which passes non-strings as empty text and turns any exception into an invalid result
 * carrying its message. CloudValidateRule uses this to require a non-empty absolute URI.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RallaVia.UI3;

public class CloudValidateRule : FieldValidateRule
{
    public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo) {
        return Validate(value, delegate (string text, Application app) {
            if (string.IsNullOrEmpty(text))
                throw new ArgumentException(app.FindResource("ec_server_msg_0001") as string);

            // Text without a scheme, such as a bare host name, is not absolute and fails with the
            // same message as empty input.
            if (!Uri.TryCreate(text, UriKind.Absolute, out _))
                throw new ArgumentException(app.FindResource("ec_server_msg_0001") as string);
        });
    }
}

public abstract class FieldValidateRule : ValidationRule
{
    internal static ValidationResult Validate(object value, Action<string> cb) {
        return Validate(value, delegate (string text) {
            cb.Invoke(text);
            return ValidationResult.ValidResult;
        });
    }

    internal static ValidationResult Validate(object value, Action<string, Application> cb) {
        // This body returns nothing, so it binds to the Action<string> overload, which then
        // supplies the valid result.
        return Validate(value, delegate (string text) {
            cb.Invoke(text, Application.Current);
        });
    }

    internal static ValidationResult Validate(object value, Func<string, ValidationResult> cb) {
        try {
            return cb.Invoke(value as string ?? string.Empty);
        } catch (Exception exc) {
            return new ValidationResult(false, exc.Message); //object message (may be null) - simple string or complex validation message
        }
    }
}
