/*
 * XAML markup extension that builds, for one enum type, an array of value and description pairs
 * for list sources such as combo boxes. The type is fixed in the constructor, which unwraps a
 * nullable enum and rejects any type that is not an enum. ProvideValue then pairs each value with
 * its DescriptionAttribute text, or with its name when the attribute is missing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;

namespace Converters
{
    public class EnumerationExtension : MarkupExtension
    {
        private Type _enumType;

        public EnumerationExtension(Type enumType)
        {
            if (enumType == null)
                throw new ArgumentNullException("enumType");

            EnumType = enumType;
        }

        public Type EnumType
        {
            get
            {
                return this._enumType;
            }
            private set
            {
                // Setting the same type again skips validation; the comparison is made against the
                // stored type, which is already unwrapped.
                if (this._enumType == value)
                    return;

                // A nullable enum is accepted, and its underlying enum type is stored, so its
                // values can be listed.
                var enumType = Nullable.GetUnderlyingType(value) ?? value;

                if (enumType.IsEnum == false)
                    throw new ArgumentException("Type must be an Enum.");

                this._enumType = enumType;
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The order follows Enum.GetValues, which sorts the values by their underlying value.
            return Enum.GetValues(this.EnumType)
                .Cast<object>()
                .Select(enumValue => new EnumerationMember
                {
                    Value = enumValue,
                    Description = GetDescription(enumValue)
                })
                .ToArray();
        }

        private string GetDescription(object enumValue)
        {
            var descriptionAttribute = this.EnumType.GetField(enumValue.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            return descriptionAttribute == null ? enumValue.ToString() : descriptionAttribute.Description;
        }

        /// <summary>
        /// Item type of the array: Value holds the boxed enum value to bind to, and Description
        /// holds the text to display.
        /// </summary>
        public class EnumerationMember
        {
            public string Description { get; set; }
            public object Value { get; set; }
        }
    }
}
