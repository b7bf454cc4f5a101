using System.Windows;

namespace Converters
{
    /// <summary>
    /// Converts a boolean to a <see cref="Visibility"/> value.
    /// </summary>
    public sealed class ClassBooleanToVisibilityConverter : BooleanConverter<Visibility>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClassBooleanToVisibilityConverter"/> class.
        /// </summary>
        public ClassBooleanToVisibilityConverter() :
		    base(Visibility.Visible, Visibility.Collapsed)
		{ }
    }
}
