/*
 * Converts enum members to the text of their DescriptionAttribute for display, and maps such text
 * back to the member. Convert reads the attribute off the member's field, and ConvertBack searches
 * the target type's public fields for a matching description.
 */
using System;
using System.Windows.Data;
using System.ComponentModel;
using System.Reflection;

namespace Q_Midi.Converters
{    
    public class EnumToDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The field is found by the value's string form, so a combined flags value or a
            // non-enum value names no field and yields null.
            FieldInfo fi = value.GetType().GetField(value.ToString());
            if (fi == null) return null;
            DescriptionAttribute attribute =
                        Attribute.GetCustomAttribute(fi,
                        typeof(DescriptionAttribute)) as DescriptionAttribute;
            if (attribute != null)
            {
                return attribute.Description;
            }
            return value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return null;

            string description = value.ToString();
            bool flag = false;
            object result = null;
            // Only fields carrying a Description can match, so a bare member name sent back throws
            // ArgumentException. The first match ends the search.
            FieldInfo[] fields = targetType.GetFields();
            foreach (FieldInfo field in fields)
            {
                Attribute attribute =
                        Attribute.GetCustomAttribute(field,
                        typeof(DescriptionAttribute));

                if (attribute != null)
                {
                    if ((attribute as DescriptionAttribute).Description == description)
                    {
                        result = field.GetValue(null);
                        flag = true;
                        break;
                    }
                }

            }
            if (flag)
                return result;
            throw new ArgumentException("Not found.", "Description");            
        }
    }
}
