/*
 * Shrinks envelope points for a preview. X is divided by 20, and Y is flipped about 255 and
 * divided by 10, so (400, 255) maps to (20, 0) and (400, 0) maps to (20, 25.5), which puts the
 * highest level at the top. Anything that is not a list of points returns an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace QMelody.Ui.Converter;

class PreviewEnvelopeToPointCollectionConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if(value is not IList<Point> pointDataList)
        {
            return new PointCollection();
        }        
        return new PointCollection(pointDataList.Select(pointData =>
        {
            // Because of Math.Abs, Y values above 255 move down again instead of becoming
            // negative.
            return new Point(pointData.X / 20, Math.Abs(pointData.Y - 255) / 10);
        }).ToList());
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
