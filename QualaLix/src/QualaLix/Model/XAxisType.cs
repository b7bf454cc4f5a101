/*
 * Chooses how measurements are laid out on the X axis: by recorded time, by time since the first
 * reading, by point index, or as a histogram.
 */
namespace QualaLix.Model
{
    using System.ComponentModel;

    /// <summary>
    /// Enumerated values of measurement XAxis types.
    /// </summary>
    public enum XAxisType
    {
        /// <summary>
        /// The member is named Date, but its display label is "Time".
        /// </summary>
        [Description("Display the absolute time a measurement was recorded.")]
        [StringValue("Time")]
        Date = 0,
        [Description("Display the time since the first measurement was recorded.")]
        [StringValue("Elapsed Time")]
        ElapsedTime = 1,
        [Description("Display the recorded data point number.")]
        [StringValue("Data Point")]
        Point = 2,
        [Description("Display a histogram of the data. The bins will be automatically calculated.")]
        [StringValue("Histogram")]
        Histogram = 3
    }
}
