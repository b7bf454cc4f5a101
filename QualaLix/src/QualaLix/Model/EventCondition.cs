/*
 * Enumerates how the latest measurement is compared with an event's threshold value, with a
 * display label and a description per member; values run 0 to 4 by position.
 */
namespace QualaLix.Model
{
    using System.ComponentModel;

    /// <summary>
    /// Whether the event is less than or more than the value.
    /// </summary>
    public enum EventCondition
    {
        // Set with attributes for string conversion
        [StringValue("Greater Than")]
        [Description("Action will execute if latest measurement is greater than the measured value.")]
        GreaterThan,
        /// <summary>
        /// With a threshold of 5, a reading of 5 satisfies this, LessThanOrEqual and EqualTo, but
        /// not GreaterThan or LessThan.
        /// </summary>
        [StringValue("Greater Than or Equal To")]
        [Description("Action will execute if latest measurement is greater than or equal to the measured value.")]
        GreaterThanOrEqual,
        [StringValue("Less Than")]
        [Description("Action will execute if latest measurement is less than the measured value.")]
        LessThan,
        [StringValue("Less Than or Equal To")]
        [Description("Action will execute if latest measurement is less than or equal to the measured value.")]
        LessThanOrEqual,
        [StringValue("Equal To")]
        [Description("Action will execute if latest measurement is equal to the measured value.")]
        EqualTo
    }
}
