using System;

namespace QualaLix.Model
{
    /// <summary>
    /// The display text of an enum member, read by Extensions.GetStringValue and
    /// EnumStringValueConverter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            StringValue = value;
        }

        public string StringValue { get; protected set; }
    }
}
