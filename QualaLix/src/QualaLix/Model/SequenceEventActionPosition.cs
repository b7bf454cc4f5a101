/*
 * Places the display of a sequence event action relative to the maximum and minimum step levels,
 * with explicit values 0 to 4.
 */
namespace QualaLix.Model
{
    using System.ComponentModel;

    /// <summary>
    /// Positions for displaying a sequence event action.
    /// </summary>
    public enum SequenceEventActionPosition
    {
        // Set with attributes for string conversion
        [StringValue("Above Maximum Step Level")]
        [Description("0.5 Above Maximum Step Level")]
        AboveMax = 0,
        /// <summary>
        /// With a maximum of 10 and a minimum of 2, the descriptions give AboveMax 10.5, BelowMax
        /// 9.5, Centre 6, AboveMin 2.5 and BelowMin 1.5.
        /// </summary>
        [StringValue("Below Maximum Step Level")]
        [Description("0.5 Below Maximum Step Level")]
        BelowMax = 1,
        [StringValue("Centred")]
        [Description("Halfway between Max and Min Step Levels")]
        Centre = 2,
        [StringValue("Above Minimum Step Level")]
        [Description("0.5 Above Minimum Step Level")]
        AboveMin = 3,
        [StringValue("Below Minimum Step Level")]
        [Description("0.5 Below Minimum Step Level")]
        BelowMin = 4
    }
}
