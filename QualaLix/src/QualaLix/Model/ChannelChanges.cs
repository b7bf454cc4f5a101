namespace QualaLix.Model
{
    /// <summary>
    /// The changes one poll pass found on one channel. Callers only set the flags; Reset clears
    /// them at the start of each pass.
    /// </summary>
    public class ChannelChanges
    {
        /// <summary>
        /// Initializes a new instance of the ChannelChanges class.
        /// </summary>
        /// <param name="channelNumber">The channel number, starting at 1.</param>
        public ChannelChanges(int channelNumber)
        {
            ChannelNumber = channelNumber;
        }

        #region Public Properties
        /// <summary>
        /// Gets the channel number, starting at 1.
        /// </summary>
        public int ChannelNumber { get; }

        /// <summary>
        /// Gets whether any flag is set.
        /// </summary>
        public bool AnyChanges
        {
            get
            {
                return Enabled ||
                    IsOn ||
                    PrimaryValue ||
                    SecondaryValue ||
                    IsCV ||
                    IsCC ||
                    IsCP ||
                    IsOVP ||
                    IsOCP ||
                    IsOTP ||
                    IsOPP ||
                    IsTrip ||
                    IsTripLink ||
                    IsSenseTrip ||
                    IsDropOut ||
                    IsInputLimiting ||
                    IsInputSaturated ||
                    IsInputDisabled ||
                    IsPower600WWarning;
            }
        }

        // One flag per channel value or status flag that changed in this pass; Enabled stands for
        // Channel.IsEnabled.
        public bool Enabled { get; set; }
        public bool IsOn { get; set; }
        public bool PrimaryValue { get; set; }
        public bool SecondaryValue { get; set; }
        public bool IsCV { get; set; }
        public bool IsCC { get; set; }
        public bool IsCP { get; set; }
        public bool IsOVP { get; set; }
        public bool IsOCP { get; set; }
        public bool IsOTP { get; set; }
        public bool IsOPP { get; set; }
        public bool IsTrip { get; set; }
        public bool IsTripLink { get; set; }
        public bool IsSenseTrip { get; set; }
        public bool IsDropOut { get; set; }
        public bool IsInputLimiting { get; set; }
        public bool IsInputSaturated { get; set; }
        public bool IsInputDisabled { get; set; }
        public bool IsPower600WWarning { get; set; }
        #endregion

        /// <summary>
        /// Clears every flag.
        /// </summary>
        public void Reset()
        {
            Enabled = false;
            IsOn = false;
            PrimaryValue = false;
            SecondaryValue = false;
            IsCV = false;
            IsCC = false;
            IsCP = false;
            IsOVP = false;
            IsOCP = false;
            IsOTP = false;
            IsOPP = false;
            IsTrip = false;
            IsTripLink = false;
            IsSenseTrip = false;
            IsDropOut = false;
            IsInputLimiting = false;
            IsInputSaturated = false;
            IsInputDisabled = false;
            IsPower600WWarning = false;
        }
    }
}
