/*
 * Builds a pitch summary for a WPF multi-binding from three values, read as base, minimum and
 * maximum pitch. Each value is named through PitchTable's extended table, and conversion runs one
 * way only.
 */
using System;
using System.Windows.Data;

namespace Q_Midi.Converters
{
    public class SubpatchNodeInfoConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string strReturn = string.Empty;

            // Any count other than three yields the empty string.
            if (3 == values.Length)
            {
                int intBasePitch = System.Convert.ToInt32(values[0]);
                int intMinPitch = System.Convert.ToInt32(values[1]);
                int intMaxPitch = System.Convert.ToInt32(values[2]);
                string strBasePitch = PitchTable.GetPitchStringByIntFromExtendPitchTable(intBasePitch);

                // A zero in either bound drops the range, so inputs 60, 0, 72 give the Base form.
                if (0 != intMinPitch && 0 != intMaxPitch)
                {
                    string strMinPitch = PitchTable.GetPitchStringByIntFromExtendPitchTable(intMinPitch);
                    string strMaxPitch = PitchTable.GetPitchStringByIntFromExtendPitchTable(intMaxPitch);
                    strReturn = string.Format("{0} ~ {1} : {2}", strMinPitch, strMaxPitch, strBasePitch);
                }
                else
                {
                    strReturn = string.Format("Base : {0}", strBasePitch);
                }
            }

            return strReturn;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
