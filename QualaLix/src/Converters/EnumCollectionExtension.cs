/*
 * XAML markup extension that yields the values of the enum named by EnumType as a list, or null
 * while EnumType is unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;

namespace Converters
{
    public class EnumCollectionExtension : MarkupExtension
    {
        public Type EnumType { get; set; }

        public override object ProvideValue(IServiceProvider x)
        {
            return this.EnumType == null ? null : CreateEnumValueList(this.EnumType);
        }

        private List<object> CreateEnumValueList(Type enumType)
        {
            // There is one entry per declared name, so two names sharing a value add that value
            // twice.
            return Enum.GetNames(enumType).Select(name => Enum.Parse(enumType, name)).ToList();
        }
    }
}
