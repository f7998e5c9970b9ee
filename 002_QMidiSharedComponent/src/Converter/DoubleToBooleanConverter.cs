using System;
using System.Linq;
using System.Windows.Data;


namespace Q_Midi.SharedComponent.Converter
{
    /// <summary>
    /// Converter between double and boolean.
    /// </summary>
    public class DoubleToBooleanConverter : IValueConverter
    {
        /// <summary>
        /// Converts from double value to boolean value.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || parameter == null)
                return false;

            string svalue = System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            string sparam = System.Convert.ToString(parameter, System.Globalization.CultureInfo.InvariantCulture);

            return svalue.Equals(sparam, StringComparison.InvariantCultureIgnoreCase);

        }

        /// <summary>
        /// Converts back from boolean value to double value.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool && !(bool)value)
                return Binding.DoNothing;

            return System.Convert.ToDouble(parameter, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
