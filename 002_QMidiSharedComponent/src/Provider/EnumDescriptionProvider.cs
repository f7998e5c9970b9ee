/*
 * Turns an enumeration type into an array for use as an items source. Each browsable member adds
 * its Description text, or the member value itself when it has none, so the result can mix strings
 * and boxed enum values. All three methods run the same scan over Enum.GetValues, reading
 * BrowsableAttribute and DescriptionAttribute from each member's field by reflection.
 * GetReverseValues then reverses the filtered order, and GetNx1Values drops the first entry whose
 * text is "Tail Only". The methods are static and keep no state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;


namespace Q_Midi.SharedComponent.Provider
{
    /// <summary>
    /// Gets enumeration descriptions as a list.
    /// </summary>
    public class EnumDescriptionProvider
    {
        /// <summary>
        /// Value to return to item data sourse.
        /// </summary>
        /// <param name="enumeration"></param>
        public static Array GetValues(Type enumeration)
        {
            // Enum.GetValues throws when the type is not an enumeration, so callers must pass an
            // enum type.
            Array values = Enum.GetValues(enumeration);
            ArrayList alResult = new ArrayList();

            foreach (Enum value in values)
            {
                // The member name from ToString is used to find the field that carries the
                // attributes; when no field matches that name, the value is skipped entirely.
                System.Reflection.FieldInfo field = enumeration.GetField(value.ToString());

                if (null != field)
                {
                    BrowsableAttribute[] ba;

                    // The type check guards the cast; if the returned array is not typed as
                    // BrowsableAttribute[], the member is treated as having no such attribute.
                    if (field.GetCustomAttributes(typeof(BrowsableAttribute), true) is BrowsableAttribute[])
                    {
                        ba = (BrowsableAttribute[])field.GetCustomAttributes(typeof(BrowsableAttribute), true);
                    }
                    else
                    {
                        ba = new BrowsableAttribute[0];
                    }

                    // Members without BrowsableAttribute are kept, and only an explicit
                    // Browsable(false) hides one; only the first attribute found is consulted.
                    if (ba.Length == 0 || ba[0].Browsable)
                    {
                        DescriptionAttribute[] da;
                        // The same guarded cast as for BrowsableAttribute; a member whose
                        // attributes cannot be read this way counts as having no Description.
                        if (field.GetCustomAttributes(typeof(DescriptionAttribute), true) is DescriptionAttribute[])
                        {
                            da = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), true);
                        }
                        else
                        {
                            da = new DescriptionAttribute[0];
                        }

                        // Example: a member marked Description("Tail Only") adds that string,
                        // while an undecorated member adds the enum value itself, which a list
                        // then displays through its ToString.
                        if (da.Length > 0)
                            alResult.Add(da[0].Description);
                        else
                            alResult.Add(value);
                    }
                }
            }
            // ToArray returns an object array whose elements are strings or enum values in
            // Enum.GetValues order, minus hidden members.
            return alResult.ToArray();
        }

        /// <summary>
        /// Value to return to item data sourse with Reverse.
        /// </summary>
        /// <param name="enumeration"></param>
        public static Array GetReverseValues(Type enumeration)
        {
            Array values = Enum.GetValues(enumeration);
            ArrayList alResult = new ArrayList();

            foreach (Enum value in values)
            {
                System.Reflection.FieldInfo field = enumeration.GetField(value.ToString());

                if (null != field)
                {
                    BrowsableAttribute[] ba;

                    if (field.GetCustomAttributes(typeof(BrowsableAttribute), true) is BrowsableAttribute[])
                    {
                        ba = (BrowsableAttribute[])field.GetCustomAttributes(typeof(BrowsableAttribute), true);
                    }
                    else
                    {
                        ba = new BrowsableAttribute[0];
                    }

                    if (ba.Length == 0 || ba[0].Browsable)
                    {
                        DescriptionAttribute[] da;
                        if (field.GetCustomAttributes(typeof(DescriptionAttribute), true) is DescriptionAttribute[])
                        {
                            da = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), true);
                        }
                        else
                        {
                            da = new DescriptionAttribute[0];
                        }

                        if (da.Length > 0)
                            alResult.Add(da[0].Description);
                        else
                            alResult.Add(value);
                    }
                }
            }
            // The list is reversed in place after filtering, so hidden members never affect the
            // order; displayed items A, B, C come back as C, B, A.
            alResult.Reverse();
            return alResult.ToArray();
        }

        /// <summary>
        /// Value to return to NX-1 item data sourse.
        /// </summary>
        /// <param name="enumeration"></param>
        public static Array GetNx1Values(Type enumeration)
        {
            Array values = Enum.GetValues(enumeration);
            ArrayList alResult = new ArrayList();

            foreach (Enum value in values)
            {
                System.Reflection.FieldInfo field = enumeration.GetField(value.ToString());

                if (null != field)
                {
                    BrowsableAttribute[] ba;

                    if (field.GetCustomAttributes(typeof(BrowsableAttribute), true) is BrowsableAttribute[])
                    {
                        ba = (BrowsableAttribute[])field.GetCustomAttributes(typeof(BrowsableAttribute), true);
                    }
                    else
                    {
                        ba = new BrowsableAttribute[0];
                    }

                    if (ba.Length == 0 || ba[0].Browsable)
                    {
                        DescriptionAttribute[] da;
                        if (field.GetCustomAttributes(typeof(DescriptionAttribute), true) is DescriptionAttribute[])
                        {
                            da = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), true);
                        }
                        else
                        {
                            da = new DescriptionAttribute[0];
                        }
                        if (da.Length > 0)
                            alResult.Add(da[0].Description);
                        else
                            alResult.Add(value);
                    }
                }
            }

            // Matching is on the displayed text, so the entry removed is the one whose
            // Description, or member name when it has no Description, is "Tail Only".
            foreach (var result in alResult)
            {
                if (result.ToString() == "Tail Only")
                {
                    // Remove takes out the first equal element. The break right after it is needed
                    // because changing an ArrayList while enumerating it makes the enumerator
                    // throw on its next step.
                    alResult.Remove((object)result);
                    break;
                }
            }

            return alResult.ToArray();
        }
    }
}
