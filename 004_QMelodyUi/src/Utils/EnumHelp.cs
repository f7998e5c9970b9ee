/*
 * Converts between enum values and display text taken from Description attributes. GetValues
 * builds a display list for an enum type and leaves out fields marked Browsable(false).
 * GetValueFromDescription turns text back into a value by matching it against Description text or,
 * for a field with no Description, against the field name. GetString gives the text for a single
 * value.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;

namespace QMelody.Ui.Utils
{
    using Enum = System.Enum;

    static class EnumHelp
    {
        public static Array GetValues(Type enumeration)
        {
            //获取指定枚举类型的所有值
            var enumValues = Enum.GetValues(enumeration);
            var list = new ArrayList();
            foreach (Enum enumValue in enumValues)
            {
                //通过反射,获取成员字段的信息
                var fieldInfo = enumeration.GetField(enumValue.ToString());
                if (fieldInfo == null)
                {
                    continue;
                }
                //检测字段是否有Browsable等于false的特性,如没有,则默认为true
                var attributeArray = (BrowsableAttribute[])fieldInfo.GetCustomAttributes(
                    typeof(BrowsableAttribute), true);
                if (attributeArray != null && attributeArray.Length > 0 && !attributeArray[0].Browsable)
                    continue;
                //在这里,如果没有描述特性,则使用枚举的ToString()值
                var descriptionAttributeArray = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(
                    typeof(DescriptionAttribute), true);
                // The resulting array mixes types: fields with a Description add a string, and the
                // others add the boxed enum value itself.
                if (descriptionAttributeArray != null && descriptionAttributeArray.Length > 0)
                    //如果有描述特性的话,则以描述特性的文本为显示值(这是个ArrayList)
                    list.Add(descriptionAttributeArray[0].Description);
                else
                    list.Add(enumValue);
            }
            //转换成数组返回
            return list.ToArray();
        }

        public static T GetValueFromDescription<T>(string description)
        {
            var type = typeof(T);
            // The boxed field value is unboxed to T, so T must be the enum type passed as the
            // lookup type.
            return (T)GetValueFromDescription(description, type);
        }

        public static object GetValueFromDescription(string description, Type enumType)
        {
            var type = enumType;
            if (!enumType.IsEnum)
            {
                // Any type that is not an enum throws here, before any fields are scanned.
                throw new InvalidOperationException();
            }

            foreach (var field in type.GetFields())
            {
                // A field that has a Description is matched only by that text and never by its
                // name. The first match in declaration order wins.
                if (Attribute.GetCustomAttribute(field,
                    typeof(DescriptionAttribute)) is DescriptionAttribute attribute)
                {
                    if (attribute.Description == description)
                        return field.GetValue(null);
                }
                else
                {
                    if (field.Name == description)
                        return field.GetValue(null);
                }
            }
            // Text that matches nothing throws ArgumentException, using the searched text as the
            // parameter name, or an empty string when the text is null.
            throw new ArgumentException("Not found.", description ?? "");
        }

        public static string GetString(this Enum type)
        {
            // The field is looked up by the value's name. Only attributes declared directly on the
            // field are read, because inherit is false.
            object[] objs = type.GetType().GetField(type.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (objs.Length == 0)
                return type.ToString();
            var da = (DescriptionAttribute)(objs[0]);
            return da.Description;
        }
    }
}
