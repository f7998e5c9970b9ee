/*
 * Accepts a value only when its text parses as a double, and attaches no error content either way.
 */
using System.Windows.Controls;
using System.Globalization;

namespace Q_Midi.ViewModel
{
    public class NumberValidationRule : ValidationRule
    {
        #region Public Properties

        public double Minimum { get; set; }

        public double Maximum { get; set; }

        #endregion

        #region Public methods

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var d = 0.0;

            // The parsed number is discarded; only whether parsing succeeded decides the result.
            return !double.TryParse(value.ToString(), out d) ? new ValidationResult(false, null) : new ValidationResult(true, null);
        }

        #endregion
    }
}
