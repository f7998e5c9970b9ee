/*
 * Shows an envelope's duration as the abscissa span from its first to its last node, rounded to a
 * whole number with group separators. Anything but a list of at least two nodes gives an empty
 * string.
 */
using System;
using System.Collections.Generic;

namespace Q_Midi.Converters
{    
    public class EnvTimeConverter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter メンバ

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string time = string.Empty;
            if(value is List<INode>)
            {
                List<INode> nodes = value as List<INode>;
                if(nodes.Count >= 2)
                {
                    INode firstNode = nodes[0];
                    INode lastNode = nodes[nodes.Count - 1];
                    double tm = lastNode.Abscissa - firstNode.Abscissa;
                    // Adds 0.5 and truncates, so a span of 1234.6 becomes 1235 and prints as
                    // "1,235" in a culture using commas.
                    tm = (int)(tm + 0.5);
                    time = tm.ToString("N0");
                }
            }
            return time;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
