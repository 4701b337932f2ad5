/*
 * Validation rule for WPF bindings that fails any value whose text is empty, reporting
 * MandatoryFieldErrorMessage; every other value passes.
 */
using System.Globalization;
using System.Windows.Controls;
using ClientPlugins.Timelines.GoogleCalendar.Properties;

namespace ClientPlugins.Timelines.GoogleCalendar {
    public class RequiredValidationRule : ValidationRule {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            var result = new ValidationResult(true, null);
            // Null is turned into an empty string, so null fails too.
            if(value == null)
                value = string.Empty;
            // Whitespace counts as text, so " " passes.
            if(value.ToString().Length <= 0) {
                result = new ValidationResult(false, Resources.MandatoryFieldErrorMessage);
            }
            return result;
        }
    }
}
