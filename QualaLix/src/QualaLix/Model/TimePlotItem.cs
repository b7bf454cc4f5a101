namespace QualaLix.Model
{
    using System;

    /// <summary>
    /// Contians details about each of the plot points.
    /// </summary>
    public class TimePlotItem
    {
        /// <summary>
        /// Gets or sets the time for this point.
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Gets or sets the elapsed Time for this point.
        /// </summary>
        public DateTime ElapsedTime { get; set; }

        /// <summary>
        /// Gets or sets the point index.
        /// </summary>
        public int Point { get; set; }

        /// <summary>
        /// Gets or sets the Y-Axis Value.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// Gets or sets a value to indicate whether the point passes or fails the test.
        /// </summary>
        public bool? Pass { get; set; }

        /// <summary>
        /// Gets or sets to flag that this processed because an event was triggered
        /// </summary>
        public bool OnDemand { get; set; }
    }
}
