/*
 * WPF value converter that shows an enum member as its Description text and turns such text back
 * into a member. Convert finds the field named by the value's ToString and falls back to that name
 * when the field has no DescriptionAttribute. ConvertBack scans the target type's public fields
 * for a description equal to the incoming text.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Data;

namespace Q_Midi.SharedComponent.Converter
{
    public class EnumToDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A field is found only when ToString names a declared field, as a single enum member
            // does.
            var fieldInfo = value.GetType().GetField(value.ToString());
            var description = Attribute.GetCustomAttribute(fieldInfo, typeof(DescriptionAttribute)) as DescriptionAttribute;

            return description != null ? description.Description : value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return null;
            }

            string description = value.ToString();
            bool isFounded = false;
            object retValue = null;

            // The instance value__ field of an enum has no description, so only members can match.
            // GetValue(null) reads the static member.
            var fieldInfos = targetType.GetFields();

            foreach (var fieldInfo in fieldInfos)
            {
                var attribute = Attribute.GetCustomAttribute(fieldInfo, typeof(DescriptionAttribute));

                // The comparison is ordinal and case-sensitive, and the first matching field found
                // wins.
                if (attribute != null && (attribute as DescriptionAttribute).Description == description)
                {
                    retValue = fieldInfo.GetValue(null);
                    isFounded = true;
                    break;
                }
            }

            if (isFounded)
            {
                return retValue;
            }
            else
            {
                // Any text that matches no description throws ArgumentException, including a
                // member name that Convert produced as its fallback.
                throw new ArgumentException("Not found.", "Description");
            }
        }
    }
}
