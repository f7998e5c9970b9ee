using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;

namespace Q_Midi.Provider
{
    /// <summary>
    /// Provider to convert detail description of Nx1SynthesizeMode to string list.
    /// </summary>
    public class Nx1SynthesizeModeEnumDescriptionProvider
    {
        /// <summary>
        /// Gets string array from enumeration without its last value.
        /// </summary>
        /// <param name="enumeration">The enumeration to be converted.</param>
        /// <returns>An Array contains the detail description of enumeration.</returns>
        public static Array GetValues(Type enumeration)
        {
            Array arrEnumValue = Enum.GetValues(enumeration);
            ArrayList arrList = new ArrayList();

            foreach (Enum value in arrEnumValue)
            {
                FieldInfo fieldInfo = enumeration.GetField(value.ToString());
                if (null != fieldInfo)
                {
                    BrowsableAttribute[] arrBrowsableAttributes = fieldInfo.GetCustomAttributes(typeof(BrowsableAttribute), true) as BrowsableAttribute[];
                    if (arrBrowsableAttributes.Length == 0 || arrBrowsableAttributes[0].Browsable)
                    {
                        DescriptionAttribute[] arrDescriptionAttributes = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), true) as DescriptionAttribute[];
                        if (arrDescriptionAttributes.Length == 0)
                        {
                            arrList.Add(value);
                        }
                        else
                        {
                            arrList.Add(arrDescriptionAttributes[0].Description);
                        }
                    }
                }
            }

            arrList.RemoveAt(arrList.Count - 1);
            return arrList.ToArray();
        }
    }
}
