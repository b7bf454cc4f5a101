namespace QualaLix.Model
{
    /// <summary>
    /// Enumerated type for the <see cref="SequenceParameter"/> type.
    /// </summary>
    public enum SequenceParameterType
    {
        /// <summary>
        /// Each type carries a hex colour used to draw its parameter.
        /// </summary>
        [ColourValue("#4e9a06")] Primary,
        [ColourValue("#c88d00")] Secondary,
        [ColourValue("#cc0000")] EventPrimary,
        [ColourValue("#204a87")] EventSecondary
    }
}
