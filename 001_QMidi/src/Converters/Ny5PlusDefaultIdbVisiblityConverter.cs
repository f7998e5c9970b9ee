/*
 * Visibility test for a multi-binding: the element is Visible only when the bound values include
 * the series NY5Plus together with a Ny5PlusDemoSetting whose Type is MIDI, and Collapsed
 * otherwise.
 */
using System;
using System.Windows;

namespace Q_Midi.Converters
{
    public class Ny5PlusDefaultIdbVisiblityConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Visibility retVisibility = Visibility.Collapsed;

            // The series starts as NY7, so a missing series value keeps the element collapsed. If
            // several values share a type, the last one wins.
            IcSeries icseries = IcSeries.NY7;
            IDemoSetting dmSetting = null;

            foreach (var v in values)
            {
                if (v is IcSeries)
                {
                    icseries = (IcSeries)v;
                }
                else if (v is Ny5PlusDemoSetting)
                {
                    dmSetting = (Ny5PlusDemoSetting)v;
                }
            }

            if (icseries == IcSeries.NY5Plus)
            {                
                Ny5PlusDemoSetting setting = dmSetting as Ny5PlusDemoSetting;
                if (setting != null)
                {
                    // The converter parameter is not used here.
                    if(setting.Type == ProjectType.MIDI)
                    {
                        retVisibility = Visibility.Visible;
                    }
                }
            }

            return retVisibility;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
