using QualaLix.Model;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// The traces that the two logging graphs can show. Each trace has one ChannelPickerModel
    /// and one data list, and its ColourValue is the colour it starts with.
    /// </summary>
    public enum Lines
    {
        [ColourValue("#cc0000")] Line1,
        [ColourValue("#4e9a06")] Line2,
        [ColourValue("#3465a4")] Line3,
        [ColourValue("#c4a000")] Line4,
        [ColourValue("#75507b")] Line5,
        [ColourValue("#ce5c00")] Line6,
        [ColourValue("#06989a")] Line7,
        [ColourValue("#8f5902")] Line8
    }
}
