/*
 * Builds the same kind of white-edged vertical gradient as the mark converter, but with a wider
 * fade. The brush colour is solid only from 30% to 70% of the height and blends to white over the
 * outer 30% on each side. A null value returns gray, and a brush that is not a SolidColorBrush
 * makes the cast throw.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace QMelody.Ui.Converter;

class MidiNoteColorConverter : IValueConverter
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
            Offset = 0.0,
            Color = Brushes.White.Color
        };
        var middleColor = new GradientStop()
        {
            Offset = 0.5,
            Color = color.Color
        };
        var endColor = new GradientStop()
        {
            Offset = 1.0,
            Color = Brushes.White.Color
        };
        var firstColor = new GradientStop()
        {
            Offset = 0.3,
            Color = color.Color
        };
        var lastColor = new GradientStop()
        {
            Offset = 0.7,
            Color = color.Color
        };
        // X is fixed at 0.5 for both points, so only the vertical position picks the colour.
        return new LinearGradientBrush()
        {
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 1.0),
            GradientStops = new GradientStopCollection() 
            {
                startColor,
                middleColor,
                endColor,
                firstColor,
                lastColor
            }
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
