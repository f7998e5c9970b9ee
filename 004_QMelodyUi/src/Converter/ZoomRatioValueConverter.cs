/*
 * Shows as text the zoom ratio chosen by index from a list. Ratios below 1 become "1:n" with n =
 * floor(1 / ratio), and other ratios become "ratio:1". For example, 0.25 shows "1:4", 0.3 shows
 * "1:3" because 1/0.3 floors to 3, and 2 shows "2:1". Wrong types or a bad index return an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace QMelody.Ui.Converter;

class ZoomRatioValueConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            var selectedIndex = (int)values[0];
            if (values[1] is not List<double> ratioListSource)
            {
                return string.Empty;
            }
            // An index equal to Count passes this test, but the lookup below then throws and the
            // catch returns an empty string.
            if(selectedIndex < 0 || selectedIndex > ratioListSource.Count)
            {
                return string.Empty;
            }
            var selectedRatioNumber = ratioListSource[selectedIndex];
            if(selectedRatioNumber < 1)
            {
                var baseNumber = (int)Math.Floor(1 / selectedRatioNumber);
                return $"1:{baseNumber}";
            }
            return $"{selectedRatioNumber}:1";
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
