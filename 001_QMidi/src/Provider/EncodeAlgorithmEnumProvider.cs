/*
 * Builds display lists of encoding algorithm names for three device families from an enum type
 * passed in by the caller. Each method walks its own fixed list of field names and looks each name
 * up on the enum by reflection. It drops any field marked Browsable(false) and yields the field's
 * Description text or, if there is none, the bare name. Output order follows the fixed list, not
 * the enum, and names the enum does not define are skipped without error. The three methods differ
 * only in their name lists.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;

namespace Q_Midi.Provider
{
    /// <summary>
    /// Provider to convert detail description of EncodeAlgorithm to string list.
    /// </summary>
    public class EncodeAlgorithmEnumProvider
    {        
        /// <summary>
        /// Gets Ny6 encode algorithms string array.
        /// </summary>
        /// <param name="enumeration">The enumeration of EncodeAlgorithm value list.</param>
        /// <returns>The encode algorithm string array.</returns>
        public static Array GetNy6EncodeAlgorithms(Type enumeration)
        {
            // Names must match enum field names exactly and case-sensitively, since GetField looks
            // them up by name; the result keeps this order.
            string[] arrEnumValue = { "ADPCM5", "PCM" };
            ArrayList arrList = new ArrayList();

            foreach (string tmpEncodeAlgorithm in arrEnumValue)
            {
                // GetField returns null when the enum has no field of this name, so a missing name
                // is skipped rather than failing.
                FieldInfo fieldInfo = enumeration.GetField(tmpEncodeAlgorithm);
                if (null != fieldInfo)
                {
                    BrowsableAttribute[] arrBrowsableAttributes = fieldInfo.GetCustomAttributes(typeof(BrowsableAttribute), true) as BrowsableAttribute[];
                    // A field with no BrowsableAttribute is shown; only an explicit
                    // Browsable(false) hides it.
                    if (arrBrowsableAttributes.Length == 0 || arrBrowsableAttributes[0].Browsable)
                    {
                        DescriptionAttribute[] arrDescriptionAttributes = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), true) as DescriptionAttribute[];
                        // Falls back to the raw field name when no DescriptionAttribute exists, so
                        // every entry is a string.
                        if (arrDescriptionAttributes.Length == 0)
                        {
                            arrList.Add(tmpEncodeAlgorithm);
                        }
                        else
                        {
                            arrList.Add(arrDescriptionAttributes[0].Description);
                        }
                    }
                }
            }

            // ToArray yields an object array whose elements are all strings; it is empty if no
            // listed name survives the filters.
            return arrList.ToArray();
        }

        /// <summary>
        /// Gets Ny7 encode algorithms string array.
        /// </summary>
        /// <param name="enumeration">The enumeration of EncodeAlgorithm value list.</param>
        /// <returns>The encode algorithm string array.</returns>
        public static Array GetNy7EncodeAlgorithms(Type enumeration)
        {
            // Same lookup as the Ny6 list but with DPCM in place of ADPCM5; e.g. an enum lacking
            // DPCM yields just the PCM entry.
            string[] arrEnumValue = { "DPCM", "PCM" };
            ArrayList arrList = new ArrayList();

            foreach (string tmpEncodeAlgorithm in arrEnumValue)
            {
                FieldInfo fieldInfo = enumeration.GetField(tmpEncodeAlgorithm);
                if (null != fieldInfo)
                {
                    BrowsableAttribute[] arrBrowsableAttributes = fieldInfo.GetCustomAttributes(typeof(BrowsableAttribute), true) as BrowsableAttribute[];
                    if (arrBrowsableAttributes.Length == 0 || arrBrowsableAttributes[0].Browsable)
                    {
                        DescriptionAttribute[] arrDescriptionAttributes = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), true) as DescriptionAttribute[];
                        if (arrDescriptionAttributes.Length == 0)
                        {
                            arrList.Add(tmpEncodeAlgorithm);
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
        /// Gets Nx series encode algorithms string array.
        /// </summary>
        /// <param name="enumeration">The enumeration of EncodeAlgorithm value list.</param>
        /// <returns>The encode algorithm string array.</returns>
        public static Array GetNxpEncodeAlgorithms(Type enumeration)
        {
            // Three candidates in this order; if the enum defines M_LAW with Browsable(false), the
            // result has two entries, ADPCM5 then PCM, each as name or description.
            string[] arrEnumValue = { "ADPCM5","M_LAW", "PCM" };
            ArrayList arrList = new ArrayList();

            foreach (string tmpEncodeAlgorithm in arrEnumValue)
            {
                FieldInfo fieldInfo = enumeration.GetField(tmpEncodeAlgorithm);
                if (null != fieldInfo)
                {
                    BrowsableAttribute[] arrBrowsableAttributes = fieldInfo.GetCustomAttributes(typeof(BrowsableAttribute), true) as BrowsableAttribute[];
                    if (arrBrowsableAttributes.Length == 0 || arrBrowsableAttributes[0].Browsable)
                    {
                        DescriptionAttribute[] arrDescriptionAttributes = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), true) as DescriptionAttribute[];
                        if (arrDescriptionAttributes.Length == 0)
                        {
                            arrList.Add(tmpEncodeAlgorithm);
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
    }
}
