/*
 * Builds a one-line instrument label from two bound values, the instrument number and an optional
 * pitch range. With a range it reads like "GM005  Min:C2  Max:C6", and without one like "Perc005".
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Q_Midi.Converters
{
    public class InstrumentInformationConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string str = string.Empty;
            if(values.Length == 2)
            {
                // Any numeric type is accepted, and a null number becomes 0 through
                // Convert.ToDecimal and prints as "000".
                decimal instNum = System.Convert.ToDecimal(values[0]);
                str = string.Format("{0:000}", instNum);
                var intRange = values[1] as Range;
                
                if (intRange != null)
                {
                    // The range ends are truncated to int and named through the extended table, so
                    // values outside 0–143 throw.
                    string minPitch = PitchTable.GetPitchStringByIntFromExtendPitchTable((int)intRange.Start);
                    string maxPitch = PitchTable.GetPitchStringByIntFromExtendPitchTable((int)intRange.End);
                    str = "GM" + str + "  Min:" + minPitch + "  Max:" + maxPitch;
                }
                else//Percであれば、GMは空にする
                {
                    str = "Perc" + str;
                }


                
            }
            return str;

            
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
