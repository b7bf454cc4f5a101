namespace QualaLix.Model
{
    using System.ComponentModel;

    /// <summary>
    /// Which channels jump when a jump event is triggered.
    /// </summary>
    public enum JumpChannels
    {
        // Set with attributes for string conversion
        [StringValue("This Channel")]
        [Description("Only the active channel will jump.")]
        ThisChannel,
        /// <summary>
        /// Only AllChannels and AllChannelsAllInstruments widen a jump beyond the active channel.
        /// Their numbers come from declaration order.
        /// </summary>
        [StringValue("All Channels in this instrument.")]
        [Description("All channels in this instrument will jump to the start time of the selected step.")]
        AllChannels,
        /// <summary>
        /// This value extends the jump to every instrument, which StopSequence-like actions also
        /// affect across instruments.
        /// </summary>
        [StringValue("All Channels in all instruments.")]
        [Description("All channels in all instruments will jump to the start time of the selected step.")]
        AllChannelsAllInstruments
    }
}
