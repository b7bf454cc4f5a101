using System.Windows;

namespace Converters
{
    /// <summary>
    /// Converts a boolean to a <see cref="Visibility"/> value.
    /// </summary>
    public sealed class ClassBooleanToVisibilityInvertConverter : BooleanConverter<Visibility>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClassBooleanToVisibilityInvertConverter"/> class.
        /// </summary>
        public ClassBooleanToVisibilityInvertConverter() :
		    base(Visibility.Collapsed, Visibility.Visible)
		{ }
    }
}
