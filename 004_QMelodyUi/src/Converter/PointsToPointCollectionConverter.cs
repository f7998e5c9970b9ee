using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace QMelody.Ui.Converter;

/// <summary>
/// 將座標點列表 (List、ObservableCollection) 轉換為 PointCollection，供 Polyline 與 WaveFormPolyLine 繪製
/// </summary>
public class PointsToPointCollectionConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not IEnumerable<Point> points)
        {
            return new PointCollection();
        }
        return new PointCollection(points);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
