/*
 * Turns any enum type into a display list by reflection, one entry per visible member. Every
 * method does the same walk: fetch all values, look up each member's field, drop fields marked
 * Browsable(false), and emit the DescriptionAttribute text, or the enum value itself when there is
 * none. Some variants then reverse the list or strip specific display strings after the walk.
 * Because undescribed members are added as boxed enum values, not strings, the returned array can
 * mix both kinds, so the later string filters mostly match described entries.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;

namespace Q_Midi.Provider
{
    /// <summary>
    /// Provider to convert detail description of Enumeration to string list.
    /// </summary>
    public class EnumDescriptionProvider
    {
        #region Public Method
        /// <summary>
        /// Gets string array from enumeration.
        /// Display order is by definition order.
        /// </summary>
        /// <param name="enumeration">The enumeration to be converted.</param>
        /// <returns>The detail description of enumeration.</returns>
        public static Array GetValues(Type enumeration)
        {
            // Enum.GetValues orders values by their underlying numeric value, which equals
            // definition order only when the declared values rise.
            Array arrEnumValue = Enum.GetValues(enumeration);
            ArrayList arrList = new ArrayList();

            foreach (Enum value in arrEnumValue)
            {
                // Looking the field up by the value's name lets the attributes on that member be
                // read; a null result skips the member.
                FieldInfo fieldInfo = enumeration.GetField(value.ToString());
                if (null != fieldInfo)
                {
                    BrowsableAttribute[] arrBrowsableAttributes = fieldInfo.GetCustomAttributes(typeof(BrowsableAttribute), true) as BrowsableAttribute[];
                    if (arrBrowsableAttributes.Length == 0 || arrBrowsableAttributes[0].Browsable)
                    {
                        DescriptionAttribute[] arrDescriptionAttributes = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), true) as DescriptionAttribute[];
                        if (arrDescriptionAttributes.Length == 0)
                        {
                            // Without a description the boxed enum value itself is stored, so its
                            // display falls back to the member name via ToString.
                            arrList.Add(value);
                        }
                        else
                        {
                            arrList.Add(arrDescriptionAttributes[0].Description);
                        }
                    }
                }
            }

            return arrList.ToArray();
        }

        /// <summary>
        /// Gets reverse string array from enumeration.
        /// Display order is opposite with definition order.
        /// </summary>
        /// <param name="enumeration">The enumeration to be converted.</param>
        /// <returns>The detail description of enumeration.</returns>
        public static Array GetReverseValues(Type enumeration)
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

            // Reversal happens after filtering, so hidden members never appear; e.g. values A, B,
            // C with B hidden give C, A.
            arrList.Reverse();
            return arrList.ToArray();
        }

        /// <summary>
        /// Gets Nx1 SilenceMode/TonePlacement string array from enumeration.
        /// The target must not contain "Tail Only".
        /// </summary>
        /// <param name="enumeration">The enumeration to be converted.</param>
        /// <returns>An ArrayList contains the detail description of enumeration.</returns>
        public static Array GetNx1Values(Type enumeration)
        {
            // Same walk as GetValues; one display string is stripped afterward.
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

            // Scans for a single entry to delete; an enum member name cannot contain a space, so
            // only a description can equal "Tail Only".
            foreach (object obj in arrList)
            {
                if (obj.ToString() == "Tail Only")
                {
                    arrList.Remove(obj);
                    // Leaving the loop right after Remove is required, because continuing to
                    // enumerate an ArrayList after changing it throws InvalidOperationException;
                    // only the first match is removed.
                    break;
                }
            }

            return arrList.ToArray();
        }

        /// <summary>
        /// Gets TonePlacement string array from enumeration.
        /// The target must not contain "Head Only" and "Head+Tail"
        /// </summary>
        /// <param name="enumeration">The enumeration to be converted.</param>
        /// <returns>An ArrayList contains the detail description of enumeration.</returns>
        public static Array GetNy5PlusToneValues(Type enumeration)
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

            // Contains and Remove compare with Equals, so a boxed enum value never equals these
            // strings and only described entries are dropped; Remove deletes the first occurrence
            // only.
            if (arrList.Contains("Head Only"))
            {
                arrList.Remove("Head Only");
            }

            if (arrList.Contains("Head+Tail"))
            {
                arrList.Remove("Head+Tail");
            }

            // e.g. entries X, Head Only, Head+Tail, Y come out as X, Y.
            return arrList.ToArray();
        }
        #endregion
    }
}
