using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Q_Midi.Converters
{
    /// <summary>
    /// Hands a view model's list of points to a Polyline or Polygon as the PointCollection that
    /// their Points property takes.
    /// </summary>
    public class PointsToPointCollectionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            IEnumerable<Point> points = value as IEnumerable<Point>;
            if (points == null)
            {
                return new PointCollection();
            }

            return new PointCollection(points);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
