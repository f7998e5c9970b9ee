/*
 * Formats the pitch settings of a subpatch item for display, using extended-table note names. A
 * PitchSection, or a SubpatchNode tagged with one, shows as "min ~ max : base"; a Timbre, or a
 * node tagged with a Percussion, shows as "Base : name". Any other value, any other tag, or null
 * gives null, and the binding is one-way.
 */
using System;
using System.Windows.Data;
using Q_Midi.ViewModel;

namespace Q_Midi.Converters
{
    public class SubpatchInfoStringConverter : IValueConverter
    {
        #region IValueConverter メンバ

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string str = null;

            if (value != null)
            {
                if (value is PitchSection)
                {
                    PitchSection ps = value as PitchSection;
                    string minStr = PitchTable.GetPitchStringByIntFromExtendPitchTable(ps.MinPitch);
                    string maxStr = PitchTable.GetPitchStringByIntFromExtendPitchTable(ps.MaxPitch);
                    string baseStr = PitchTable.GetPitchStringByIntFromExtendPitchTable(ps.BasePitch);

                    // Example: min 48, max 59 and base 60 give "C3 ~ B3 : C4"; any pitch outside
                    // 0–143 throws in the lookup.
                    str = string.Format("{0} ~ {1} : {2}", minStr, maxStr, baseStr);
                }
                else if (value is Timbre)
                {
                    string baseStr = PitchTable.GetPitchStringByIntFromExtendPitchTable((value as Timbre).BasePitch);
                    str = string.Format("Base : {0}",baseStr);
                }
                else if (value is SubpatchNode)
                {
                    SubpatchNode node = value as SubpatchNode;
                    // The node's Tag decides the format, and a tag of neither type leaves str
                    // null.
                    if (node.Tag is PitchSection)
                    {
                        PitchSection ps = node.Tag as PitchSection;
                        string minStr = PitchTable.GetPitchStringByIntFromExtendPitchTable(ps.MinPitch);
                        string maxStr = PitchTable.GetPitchStringByIntFromExtendPitchTable(ps.MaxPitch);
                        string baseStr = PitchTable.GetPitchStringByIntFromExtendPitchTable(ps.BasePitch);

                        str = string.Format("{0} ~ {1} : {2}", minStr, maxStr, baseStr);
                    }
                    else if (node.Tag is Percussion)
                    {
                        // The Percussion tag is read as a Timbre to get its BasePitch.
                        string baseStr = PitchTable.GetPitchStringByIntFromExtendPitchTable((node.Tag as Timbre).BasePitch);
                        str = string.Format("Base : {0}", baseStr);
                    }
                }
                
                else
                {
                    str = null;
                }
            }
            else
            {
                str = null;
            }
            return str;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    #endregion
}
