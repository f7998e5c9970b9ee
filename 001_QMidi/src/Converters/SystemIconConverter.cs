/*
 * Turns a SystemIcons property name, such as Warning, into a WPF BitmapSource. It reads that
 * static property through reflection and wraps its icon handle, and it converts one way only.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Q_Midi.Converters
{
    [ValueConversion(typeof(string), typeof(BitmapSource))]
    public class SystemIconConverter : IValueConverter
    {
        public object Convert(object value, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            // A name with no public static match makes GetProperty return null, so the call
            // throws.
            return Imaging.CreateBitmapSourceFromHIcon(
                ((System.Drawing.Icon)typeof(System.Drawing.SystemIcons).GetProperty(
                    value.ToString(), BindingFlags.Static | BindingFlags.Public).GetValue(null, null)).Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }

        public object ConvertBack(object value, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
