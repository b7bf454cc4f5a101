/*
 * Enumerates the five responses to a triggered event. Each member carries a StringValue display
 * label and a Description of its effect, and takes an implicit value from 0 to 4 in declaration
 * order.
 */
namespace QualaLix.Model
{
    using System.ComponentModel;

    /// <summary>
    /// The action to take when an event is triggered.
    /// </summary>
    public enum EventAction
    {
        // Set with attributes for string conversion
        [StringValue("Turn Off This Channel")]
        [Description("Turn output off for the active channel.")]
        TurnOffChannel,
        [StringValue("Turn Off This Instrument's Channels")]
        [Description("Turn output off all channels in the instrument.")]
        TurnOffThisInstrument,
        /// <summary>
        /// Only this action's description refers to a target step and to a channel choice.
        /// </summary>
        [StringValue("Jump to Step")]
        [Description("Execution will jump to the start time of the step set in 'Jump to Step'.\r\n'Channel Behaviour' selects which channels to change.")]
        JumpToStep,
        [StringValue("Turn Off All Instruments Channels")]
        [Description("Turn output off for all channels in all instruments.")]
        TurnOffAll,
        [StringValue("Stop The Sequence")]
        [Description("Stop the sequence for all instruments.")]
        StopSequence
    }
}
