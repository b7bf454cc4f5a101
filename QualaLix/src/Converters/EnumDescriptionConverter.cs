/*
 * One-way binding converter that shows an enum value as the text of its DescriptionAttribute,
 * falling back to the member name when there is none.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Data;
using System.Globalization;

namespace Converters
{
    public class EnumDescriptionConverter : IValueConverter
    {
        private string GetEnumDescription(Enum enumObj)
        {
            // The field is found by the value's name, so the attributes read are the ones declared
            // on that enum member.
            FieldInfo fieldInfo = enumObj.GetType().GetField(enumObj.ToString());

            object[] attribArray = fieldInfo.GetCustomAttributes(false);

            if (attribArray.Length == 0)
            {
                return enumObj.ToString();
            }
            else
            {
                foreach (Object attrib in attribArray)
                {
                    // The type must match exactly, so an attribute derived from
                    // DescriptionAttribute is not used, and the first match wins.
                    if (attrib.GetType() == typeof(DescriptionAttribute))
                    {
                        return (attrib as DescriptionAttribute).Description;
                    }
                }
            }
            return enumObj.ToString();
        }

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Enum myEnum = (Enum)value;
            string description = GetEnumDescription(myEnum);
            return description;
        }

        /// <summary>
        /// There is no way back: any incoming value maps to an empty string, so this converter
        /// suits one-way bindings.
        /// </summary>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
