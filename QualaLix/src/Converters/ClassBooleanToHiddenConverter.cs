using System.Windows;

namespace Converters
{
    /// <summary>
    /// Converts a boolean to a <see cref="Visibility"/> value.
    /// </summary>
    public sealed class ClassBooleanToHiddenConverter : BooleanConverter<Visibility>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClassBooleanToHiddenConverter"/> class.
        /// </summary>
        public ClassBooleanToHiddenConverter() :
		    base(Visibility.Visible, Visibility.Hidden)
		{ }
    }
}
