using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace Converters
{
    /// <summary>
    /// Converts a boolean to one of two values of type T, and back.
    /// </summary>
    public class BooleanConverter<T> : IValueConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BooleanConverter{T}"/> class.
        /// </summary>
        public BooleanConverter(T valueForTrue, T valueForFalse)
        {
            True = valueForTrue;
            False = valueForFalse;
        }

        public T True { get; set; }
        public T False { get; set; }

        /// <summary>
        /// True gives the value for true; false or anything that is not a boolean gives the value
        /// for false.
        /// </summary>
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool && (bool)value ? True : False;
        }

        /// <summary>
        /// The value for true gives true; anything else gives false.
        /// </summary>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is T && EqualityComparer<T>.Default.Equals((T)value, True);
        }
    }
}
