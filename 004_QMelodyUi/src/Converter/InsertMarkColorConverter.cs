/*
 * Turns a SolidColorBrush into a radial gradient: white at the centre, blending into the brush's
 * colour by 10% of the radius, with that colour filling the rest. A null value returns gray, and
 * any brush that is not a SolidColorBrush makes the cast throw. ConvertBack throws, so bindings
 * must be one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace QMelody.Ui.Converter;

class InsertMarkColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var color = (SolidColorBrush)value;
        if (color == null)
        {
            return Brushes.Gray;
        }
        var startColor = new GradientStop()
        {
            Offset = 0,
            Color = Brushes.White.Color
        };
        var middleColor = new GradientStop()
        {
            Offset = 0.1,
            Color = color.Color
        };
        return new RadialGradientBrush()
        {
            GradientStops = new GradientStopCollection()
            {
                startColor,
                middleColor,
            }
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
