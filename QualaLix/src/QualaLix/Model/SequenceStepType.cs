namespace QualaLix.Model
{
    /// <summary>
    /// Defines the type of sequence step to execute.
    /// </summary>
    public enum SequenceStepType
    {
        /// <summary>
        /// Explicit values fix each waveform's number independent of declaration order.
        /// </summary>
        Step = 0,
        Sine = 1,
        Ramp = 2,
        Saw = 3,
        Square = 4,
    }
}
