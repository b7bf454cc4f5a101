using System;
using System.Windows.Media;

namespace QualaLix.Model
{
    /// <summary>
    /// Custom Attribute to store UI colours for the MeasurementColours FIFO buffers 
    /// This allows UI colours to be stored cleanly in the Model without the 
    /// clunky if/then/else for 10 different colours used in the version 1 app.
    /// </summary>
    public class ColourValueAttribute : Attribute
    {
        /// <summary>
        /// Gets the colour
        /// </summary>
        public Color ColourValue { get; protected set; }

        /// <summary>
        /// Constructor for Colour Attribute.
        /// </summary>
        /// <param name="value">Colour Name</param>
        public ColourValueAttribute(string value)
        {
            // The value must be a colour name or hex string that ColorConverter accepts; otherwise
            // construction throws.
            ColourValue = (Color) ColorConverter.ConvertFromString(value);
        }

    }
}
