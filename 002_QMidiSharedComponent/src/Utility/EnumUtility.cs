using System;
using System.ComponentModel;


namespace Q_Midi.SharedComponent.Utility
{
    /// <summary>
    /// Utility for common processing.
    /// </summary>
    public static class EnumUtility
    {
        /// <summary>
        /// Gets the description of enumeration value.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            if (field == null)
                return value.ToString();

            var attribute = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attribute.Length == 0)
                return value.ToString();

            return attribute[0].Description;
        }
    }
}
