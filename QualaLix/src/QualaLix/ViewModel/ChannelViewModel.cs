namespace QualaLix.ViewModel
{
    using System;
    using System.ComponentModel;
    using System.Windows.Input;
    using System.Windows.Media;
    using Instrument;
    using Model;
    using MvvmHelper;

    /// <summary>
    /// A channel of an instrument
    /// </summary>
    public class ChannelViewModel : MvvmHelper.ObservableObject
    {
        private readonly InstrumentBase instrumentBase;

        /// <summary>
        /// The instrument channel
        /// </summary>
        private Channel channel;
        private readonly SolidColorBrush colour;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelViewModel"/> class.
        /// </summary>
        /// <param name="pInstrumentBase">The instrument</param>
        /// <param name="channel">The channel of the instrument</param>
        public ChannelViewModel(InstrumentBase pInstrumentBase, Channel channel)
        {
            this.instrumentBase = pInstrumentBase;
            // The Channel setter is used, rather than the field, so the change handler is
            // attached. The colour switch below reads channel directly, so a null channel throws
            // there.
            this.Channel = channel;
            // Channels 1 to 4 have fixed colours, and any other number falls back to HotPink.
            switch (channel.Number)
            {
                case 1:
                    colour = new SolidColorBrush(Color.FromRgb(251, 175, 26));   // ch1: orange
                    break;
                case 2:
                    colour = new SolidColorBrush(Color.FromRgb(98, 187, 70));    // ch2: green
                    break;
                case 3:
                    colour = new SolidColorBrush(Color.FromRgb(28, 117, 188));   // ch3: blue
                    break;
                case 4:
                    colour = new SolidColorBrush(Color.FromRgb(228, 8, 126));    // ch4: pink
                    break;
                default:
                    colour = Brushes.HotPink;
                    break;
            }
        }

        /// <summary>
        /// Occurs when the channel changes
        /// </summary>
        /// <param name="sender">The sender of the event, usually the instrument</param>
        /// <param name="e">The arguments of the event</param>
        private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Exceptions from property-change notification are swallowed, so a failing binding
            // cannot break the channel's update path.
            try
            {
                switch (e.PropertyName)
                {
                    // Value and units changes both refresh the same formatted string, since
                    // Primary joins the two.
                    case "PrimaryValue":
                    case "PrimaryUnits":
                        this.RaisePropertyChanged("Primary");
                        break;
                    case "SecondaryValue":
                    case "SecondaryUnits":
                        this.RaisePropertyChanged("Secondary");
                        break;
                    case "IsCC":
                        this.RaisePropertyChanged("IsCC");
                        break;
                    case "IsCV":
                        this.RaisePropertyChanged("IsCV");
                        break;
                    case "IsCP":
                        this.RaisePropertyChanged("IsCP");
                        break;
                    // Trip and warning flags also change the summary message and whether reset is
                    // available.
                    case "IsOVP":
                        this.RaisePropertyChanged("IsOVP");
                        UpdateButtonsAndControls();
                        break;
                    case "IsOCP":
                        this.RaisePropertyChanged("IsOCP");
                        UpdateButtonsAndControls();
                        break;
                    case "IsOTP":
                        this.RaisePropertyChanged("IsOTP");
                        UpdateButtonsAndControls();
                        break;
                    case "IsOPP":
                        this.RaisePropertyChanged("IsOPP");
                        UpdateButtonsAndControls();
                        break;
                    case "IsTrip":
                        this.RaisePropertyChanged("IsTrip");
                        UpdateButtonsAndControls();
                        break;
                    case "IsFault":
                        this.RaisePropertyChanged("IsFault");
                        UpdateButtonsAndControls();
                        break;
                    case "IsSenseTrip":
                        this.RaisePropertyChanged("IsSenseTrip");
                        UpdateButtonsAndControls();
                        break;
                    case "IsTripLink":
                        this.RaisePropertyChanged("IsTripLink");
                        UpdateButtonsAndControls();
                        break;
                    case "IsDropOut":
                        this.RaisePropertyChanged("IsDropOut");
                        UpdateButtonsAndControls();
                        break;
                    case "IsInputLimiting":
                        this.RaisePropertyChanged("IsInputLimiting");
                        UpdateButtonsAndControls();
                        break;
                    case "IsInputSaturated":
                        this.RaisePropertyChanged("IsInputSaturated");
                        UpdateButtonsAndControls();
                        break;
                    case "IsInputDisabled":
                        this.RaisePropertyChanged("IsInputDisabled");
                        UpdateButtonsAndControls();
                        break;
                    case "IsPower600WWarning":
                        this.RaisePropertyChanged("IsPower600WWarning");
                        UpdateButtonsAndControls();
                        break;
                    // These properties are derived from IsOn, so they are raised along with it.
                    case "IsOn":
                        this.RaisePropertyChanged("IsOn");
                        this.RaisePropertyChanged("IsOnColor");
                        this.RaisePropertyChanged("TextColor");
                        break;
                    // These properties are derived from IsEnabled, so they are raised along with
                    // it.
                    case "IsEnabled":
                        this.RaisePropertyChanged("IsToggleEnabled");
                        this.RaisePropertyChanged("IsEnabled");
                        this.RaisePropertyChanged("IsDisabled");
                        this.RaisePropertyChanged("IsEnabledColor");
                        this.RaisePropertyChanged("TextColor");
                        break;
                }
            }
            catch
            {
                // suppress errors
            }
        }

        /// <summary>
        /// Gets the command to select the channel
        /// </summary>
        public RelayCommand SelectChannel
        {
            // Each get builds a new command instance.
            get
            {
                return new RelayCommand(this.SelectChannelExecute, this.CanSelectChannelExecute);
            }
        }

        /// <summary>
        /// Gets the command to toggle the output
        /// </summary>
        public ICommand ToggleChannel
        {
            get
            {
                return new RelayCommand(this.ToggleChannelExecute, this.CanToggleChannelExecute);
            }
        }

        /// <summary>
        /// Gets the command to reset (OPP or OVP) of the channel
        /// </summary>
        public RelayCommand ResetCommand
        {
            get
            {
                return new RelayCommand(this.ResetExecute, this.CanResetExecute);
            }
        }

        /// <summary>
        /// Gets or sets the instrument channel
        /// </summary>
        public Channel Channel
        {
            get
            {
                return channel;
            }

            set
            {
                // The handler is detached from the previous channel first, so the old channel can
                // no longer raise updates on this view model. No previous channel exists on the
                // first assignment.
                if (this.channel != null)
                {
                    this.channel.PropertyChanged -= this.Channel_PropertyChanged;
                }

                this.channel = value;
                // A null channel throws here, so a channel must always be supplied.
                this.channel.PropertyChanged += this.Channel_PropertyChanged;
            }
        }

        /// <summary>
        /// This cast assumes Number maps to a member of ChannelNumber.
        /// </summary>
        public ChannelNumber ChannelNumber => (ChannelNumber) this.Number;

        /// <summary>
        /// Reset is offered only when the instrument defines a reset command and some trip or
        /// warning is active.
        /// </summary>
        public bool CanReset => this.HasReset && this.TripOrWarningMessage != "";

        /// <summary>
        /// An empty ResetCommand in the settings means the instrument has no reset.
        /// </summary>
        public bool HasReset => this.instrumentBase.InstrumentSettings.ResetCommand != "";

        public string TripOrWarningMessage
        {
            get
            {
                // Codes are appended in the fixed order below, warnings first, then trips.
                var tripOrWarningMessage = "";
                if (IsDropOut)
                {
                    AddMessage(ref tripOrWarningMessage, "DO");
                }
                if (IsInputLimiting)
                {
                    AddMessage(ref tripOrWarningMessage, "PL");
                }
                if (IsInputSaturated)
                {
                    AddMessage(ref tripOrWarningMessage, "LV");
                }
                if (IsPower600WWarning)
                {
                    AddMessage(ref tripOrWarningMessage, "OPW");
                }
                if (IsFault)
                {
                    AddMessage(ref tripOrWarningMessage, "Fault");
                }
                if (IsOVP)
                {
                    AddMessage(ref tripOrWarningMessage, "OVP");
                }
                if (IsOCP)
                {
                    AddMessage(ref tripOrWarningMessage, "OCP");
                }
                if (IsOTP)
                {
                    AddMessage(ref tripOrWarningMessage, "OTP");
                }
                if (IsOPP)
                {
                    AddMessage(ref tripOrWarningMessage, "OPP");
                }
                if (IsSenseTrip)
                {
                    AddMessage(ref tripOrWarningMessage, "Sense");
                }
                if (IsTripLink)
                {
                    AddMessage(ref tripOrWarningMessage, "Trip Link");
                }
                if (IsTrip)
                {
                    AddMessage(ref tripOrWarningMessage, "Trip");
                }
                // The prefix is added only when at least one flag is set, so no flags gives an
                // empty string, which CanReset relies on. For example, OVP and OCP on channel 2
                // give "CH2: OVP,OCP".
                if (tripOrWarningMessage != "")
                {
                    tripOrWarningMessage = $"CH{this.Number}: " + tripOrWarningMessage;
                }
                return tripOrWarningMessage;
            }
        }

        /// <summary>
        /// Gets a value indicating whether whether the channel is visible to the user.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                // A channel is shown only while its number is within the instrument's channel
                // count. For example, channel 3 on a 2-channel instrument is hidden.
                return this.instrumentBase.Channels.Count >= this.Number;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument has tripped.
        /// </summary>
        public bool IsTrip
        {
            get
            {
                return this.channel.IsTrip;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is operating in constant current mode.
        /// </summary>
        public bool IsCC
        {
            get
            {
                return this.channel.IsCC;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is operating in constant voltage mode.
        /// </summary>
        public bool IsCV
        {
            get
            {
                return this.channel.IsCV;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is operating in constant power mode.
        /// </summary>
        public bool IsCP
        {
            get
            {
                return this.channel.IsCP;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is in over voltage protect condition.
        /// </summary>
        public bool IsOVP
        {
            get
            {
                return this.channel.IsOVP;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is in over current protect condition.
        /// </summary>
        public bool IsOCP
        {
            get
            {
                return this.channel.IsOCP;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is in over temperature protect condition.
        /// </summary>
        public bool IsOTP
        {
            get
            {
                return this.channel.IsOTP;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is in over power protect condition.
        /// </summary>
        public bool IsOPP
        {
            get
            {
                return this.channel.IsOPP;
            }
        }

        /// <summary>
        /// Gets a value indicating the instrument has a fault
        /// </summary>
        public bool IsFault
        {
            get
            {
                return this.channel.IsFault;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument has a sense trip
        /// </summary>
        public bool IsSenseTrip
        {
            get
            {
                return this.channel.IsSenseTrip;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument has a trip link trip.
        /// </summary>
        public bool IsTripLink
        {
            get
            {
                return this.channel.IsTripLink;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is in drop out mode.
        /// </summary>
        public bool IsDropOut
        {
            get
            {
                return this.channel.IsDropOut;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is in input limiting mode.
        /// </summary>
        public bool IsInputLimiting
        {
            get
            {
                return this.channel.IsInputLimiting;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is in input saturated mode.
        /// </summary>
        public bool IsInputSaturated
        {
            get
            {
                return this.channel.IsInputSaturated;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the input is disabled
        /// </summary>
        public bool IsInputDisabled
        {
            get
            {
                return this.channel.IsInputDisabled;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the instrument is in over power mode.
        /// </summary>
        public bool IsPower600WWarning
        {
            get
            {
                return this.channel.IsPower600WWarning;
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsTripToolTip
        {
            get
            {
                return "Instrument channel has tripped.";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsCCToolTip
        {
            get
            {
                return "Instrument channel in constant current mode (CC or CI).";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsCVToolTip
        {
            get
            {
                return "Instrument channel in constant voltage mode (CV).";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsCPToolTip
        {
            get
            {
                return "Instrument channel in constant power mode (CP or UNREG).";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsOVPToolTip
        {
            get
            {
                return "Over Voltage Protection Trip (OVP).";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsOCPToolTip
        {
            get
            {
                return "Over Current Protection Trip (OCP).";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsOTPToolTip
        {
            get
            {
                return "Over Temperature Protection Trip (OTP).";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsOPPToolTip
        {
            get
            {
                return "Over Power Protection Trip (OPP).";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsFaultToolTip
        {
            get
            {
                return "Fault has occured.";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsSenseTripToolTip
        {
            get
            {
                return "Sense trip";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsTripLinkToolTip
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsDropOutToolTip
        {
            get
            {
                return "Instrument in voltage dropout mode.\r\n" +
                    "Voltage below Dropout: the load is not conducting current because the source voltage is below the dropout voltage setting.";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsInputLimitingToolTip
        {
            get
            {
                return "Instrument in power limit mode.\r\n" +
                    "Input nonlinearity: the load is not conducting the current expected because the power limit circuit is restricting it.";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsInputSaturatedToolTip
        {
            get
            {
                return "Instrument in low voltage mode.\r\n" +
                    "Input saturation: the load cannot conduct the current required because there is insufficient voltage from the source.";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsInputDisabledToolTip
        {
            get
            {
                return "Input is disabled.";
            }
        }

        /// <summary>
        /// Gets the text displayed in the tool tip.
        /// </summary>
        public string IsPower600WWarningToolTip
        {
            get
            {
                return "Instrument in over power warning mode.\r\n" +
                    "Duty cycle protect: Set in 600W mode if the permitted power and time limit is exceeded. If no action is taken, an Over Power Protect Trip will follow 10 seconds later.";
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the channel is on.
        /// </summary>
        /// <remarks>Affects enable/disable buttons</remarks>
        public bool IsOn
        {
            get
            {
                // With OpAlwaysOn set, the output always reports on, whatever the channel says.
                return this.instrumentBase.InstrumentSettings.OpAlwaysOn || this.channel.IsOn;
            }

            set
            {
                // The change is sent only when the state differs, and the display is refreshed
                // only when SetChannelIsOn reports success. When OpAlwaysOn is set, IsOn stays
                // true, so a false value still reaches the instrument. The getter then keeps
                // reporting on.
                if ((this.IsOn != value) && this.instrumentBase.SetChannelIsOn(this.Number, value))
                {
                    UpdateSelectedChannelState();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the channel output can be toggled.
        /// </summary>
        public bool IsToggleEnabled
        {
            get
            {
                // Toggling is offered only for an enabled channel whose output is not fixed on.
                return this.channel.IsEnabled && !this.instrumentBase.InstrumentSettings.OpAlwaysOn;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the channel is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                // Check should not be needed, but for some reason some Single Channel PSU, return values in response to the IsOn etc check
                // for Ch2 and Ch3 etc.
                return (this.instrumentBase.Channels.Count >= this.Number && this.channel.IsEnabled) ||
                (this.instrumentBase.InstrumentSettings.OpAlwaysOn && this.Number == 1);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the channel is disabled.
        /// </summary>
        public bool IsDisabled
        {
            get
            {
                return !this.IsEnabled;
            }
        }

        /// <summary>
        /// Gets the colour associated with the channel number.
        /// </summary>
        public SolidColorBrush ChannelColor
        {
            get
            {
                return colour;
            }
        }

        /// <summary>
        /// Gets the color of the LED for enabled.
        /// </summary>
        public SolidColorBrush IsEnabledColor
        {
            get
            {
                // Gray marks a disabled channel.
                return this.IsEnabled ? this.colour : Brushes.Gray;
            }
        }

        /// <summary>
        /// Gets the color of the LED for on.
        /// </summary>
        public SolidColorBrush IsOnColor
        {
            get
            {
                return this.IsOn ? this.colour : Brushes.Gray;
            }
        }

        /// <summary>
        /// Gets the color of the channel text.
        /// </summary>
        public SolidColorBrush TextColor
        {
            get
            {
                // An enabled channel is coloured only while its output is on. A disabled channel
                // keeps its own colour.
                if (this.IsEnabled)
                {
                    return this.IsOn ? this.colour : Brushes.Gray;
                }
                else
                {
                    return this.colour;
                }
            }
        }

        /// <summary>
        /// Gets the channel number
        /// </summary>
        public int Number
        {
            get
            {
                return this.channel.Number;
            }
        }

        /// <summary>
        /// Gets the channel name
        /// </summary>
        public string Name
        {
            get
            {
                return $"CH{this.channel.Number}";
            }
        }

        /// <summary>
        /// Gets the primary display value from the instrument channel.
        /// </summary>
        public string Primary
        {
            get
            {
                if (this.instrumentBase.Connected)
                {
                    var pUnits = GetPrimaryUnits(true);
                    // An empty unit string means the channel has no reading to show, so the value
                    // is blanked rather than shown without units. A channel Number of 0 or less,
                    // or a unit of "NONE", both lead here.
                    if (pUnits != "")
                    {
                        return this.instrumentBase.InstrumentSettings.GetPrimaryDisplayAsEng
                            ? (GetPrimary().ToEngineeringNotation(this.instrumentBase.InstrumentSettings.GetPrimaryDisplayAsEngDecimalPlaces)) + pUnits
                            : (GetPrimary().ToString(this.instrumentBase.InstrumentSettings.GetPrimaryDisplayFormat)) + pUnits;
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    // While disconnected, a fixed placeholder is shown instead of touching channel
                    // values, and it carries no units.
                    return "0.000";
                }
            }
        }

        /// <summary>
        /// Gets the secondary display value from the instrument channel.
        /// </summary>
        public string Secondary
        {
            get
            {
                if (this.instrumentBase.Connected)
                {
                    var sUnits = GetSecondaryUnits(true);
                    // An empty unit string blanks the reading, in the same way as Primary.
                    if (sUnits != "")
                    {
                        return this.instrumentBase.InstrumentSettings.GetSecondaryDisplayAsEng
                            ? (GetSecondary().ToEngineeringNotation(this.instrumentBase.InstrumentSettings.GetSecondaryDisplayAsEngDecimalPlaces)) + sUnits
                            : (GetSecondary().ToString(this.instrumentBase.InstrumentSettings.GetSecondaryDisplayFormat)) + sUnits;
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    // This is the same fixed placeholder as Primary while disconnected.
                    return "0.000";
                }
            }
        }

        public bool HasSecondary => this.instrumentBase.HasSecondaryValue;

        /// <summary>
        /// Gets or sets a value indicating whether the channel is selected.
        /// </summary>
        public bool ChannelSelected { get; set; }

        /// <summary>
        /// Updates the buttons and controls of the channel
        /// </summary>
        private void UpdateButtonsAndControls()
        {
            this.RaisePropertyChanged("TripOrWarningMessage");
            this.RaisePropertyChanged("CanReset");
        }

        /// <summary>
        /// Adds hte message to teh exsiting message
        /// </summary>
        /// <param name="msg">The main message</param>
        /// <param name="text">The text to add to the main message</param>
        /// <param name="delimiter">The delimiter to add to the message</param>
        private void AddMessage(ref string msg, string text, string delimiter = ",")
        {
            // The delimiter goes only between entries, never before the first, e.g. "" then "OVP"
            // gives "OVP", and adding "OCP" gives "OVP,OCP".
            if (msg != "")
            {
                msg += delimiter;
            }

            msg += text;
        }

        /// <summary>
        /// Updates the selected channel property
        /// </summary>
        private void UpdateSelectedChannelState()
        {
            this.RaisePropertyChanged("IsOn");
            this.RaisePropertyChanged("IsOnColor");
            this.RaisePropertyChanged("TextColor");
        }

        /// <summary>
        /// Updates all the properties which may affect enabled/isOn etc.
        /// </summary>
        public void UpdateEnabled()
        {
            // display
            this.RaisePropertyChanged("IsOn");
            this.RaisePropertyChanged("IsOnColor");
            this.RaisePropertyChanged("TextColor");
            this.RaisePropertyChanged("IsVisible");

            // enabled / disabled
            this.RaisePropertyChanged("IsToggleEnabled");
            this.RaisePropertyChanged("IsEnabled");
            this.RaisePropertyChanged("IsEnabledColor");
            this.RaisePropertyChanged("IsDisabled");

            // values
            this.RaisePropertyChanged("IsCV");
            this.RaisePropertyChanged("IsCC");
            this.RaisePropertyChanged("IsOVP");
            this.RaisePropertyChanged("IsOCP");
            this.RaisePropertyChanged("IsOTP");
            this.RaisePropertyChanged("IsOPP");
            this.RaisePropertyChanged("IsFault");
            this.RaisePropertyChanged("IsDropOut");
            this.RaisePropertyChanged("IsInputLimiting");
            this.RaisePropertyChanged("IsInputSaturated");
            this.RaisePropertyChanged("IsTrip");
            this.RaisePropertyChanged("IsSenseTrip");
            this.RaisePropertyChanged("IsTripLink");
        }

        /// <summary>
        /// This raises the same set as UpdateEnabled plus HasReset, for when instrument settings
        /// may have changed.
        /// </summary>
        public void UpdateDisplay()
        {
            this.RaisePropertyChanged("IsOn");
            this.RaisePropertyChanged("IsOnColor");
            this.RaisePropertyChanged("TextColor");
            this.RaisePropertyChanged("IsVisible");

            // enabled / disabled
            this.RaisePropertyChanged("IsToggleEnabled");
            this.RaisePropertyChanged("IsEnabled");
            this.RaisePropertyChanged("IsEnabledColor");
            this.RaisePropertyChanged("IsDisabled");

            // values
            this.RaisePropertyChanged("IsCV");
            this.RaisePropertyChanged("IsCC");
            this.RaisePropertyChanged("IsOVP");
            this.RaisePropertyChanged("IsOCP");
            this.RaisePropertyChanged("IsOTP");
            this.RaisePropertyChanged("IsOPP");
            this.RaisePropertyChanged("IsFault");
            this.RaisePropertyChanged("IsDropOut");
            this.RaisePropertyChanged("IsInputLimiting");
            this.RaisePropertyChanged("IsInputSaturated");
            this.RaisePropertyChanged("IsTrip");
            this.RaisePropertyChanged("IsSenseTrip");
            this.RaisePropertyChanged("IsTripLink");
            this.RaisePropertyChanged("HasReset");
        }

        /// <summary>
        /// Only readings and status flags are refreshed here, not enabled or on state.
        /// </summary>
        public void UpdateReadings()
        {
            // data
            this.RaisePropertyChanged("Primary");
            this.RaisePropertyChanged("Secondary");
            this.RaisePropertyChanged("IsCV");
            this.RaisePropertyChanged("IsCC");
            this.RaisePropertyChanged("IsOVP");
            this.RaisePropertyChanged("IsOCP");
            this.RaisePropertyChanged("IsOTP");
            this.RaisePropertyChanged("IsOPP");
            this.RaisePropertyChanged("IsFault");
            this.RaisePropertyChanged("IsDropOut");
            this.RaisePropertyChanged("IsInputLimiting");
            this.RaisePropertyChanged("IsInputSaturated");
            this.RaisePropertyChanged("IsTrip");
            this.RaisePropertyChanged("IsSenseTrip");
            this.RaisePropertyChanged("IsTripLink");
        }

        /// <summary>
        /// Gets the primary units of the channel using the units.
        /// </summary>
        /// <param name="abreviation">Whether to use abreviation or long type name</param>
        /// <returns>The units as a string</returns>
        private string GetPrimaryUnits(bool abreviation, bool output = false)
        {
            // Channel numbers below 1 have no units, and the empty result blanks the reading.
            if (this.Number <= 0)
            {
                return "";
            }

            // Handheld instruments take their units from the instrument settings, not the channel,
            // unless output units are asked for. The long form for a handheld is the soft-key
            // label rather than a unit name.
            if (this.instrumentBase.InstrumentSettings.Type == InstrumentType.Handheld &&
                !output)
            {
                if (abreviation)
                {
                    return GetUnitAbreviation(this.instrumentBase.InstrumentSettings.PrimaryUnits);
                }
                else
                {
                    return this.instrumentBase.InstrumentSettings.SoftKeyOne.Label;
                }
            }
            else
            {
                //  ChannelUnits shall also define the output units if the instrument does not have configurable units for inputs
                if (this.channel.PrimaryUnits != null && this.channel.PrimaryUnits != "")
                {
                    if (abreviation)
                    {
                        return GetUnitAbreviation(this.channel.PrimaryUnits);
                    }
                    else
                    {
                        return GetUnitName(this.channel.PrimaryUnits);
                    }
                }
                else
                {
                    if (abreviation)
                    {
                        return GetUnitAbreviation(this.instrumentBase.InstrumentSettings.PrimaryUnits);
                    }
                    else
                    {
                        return GetUnitName(this.instrumentBase.InstrumentSettings.PrimaryUnits);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the primary value from the instrument channel.
        /// </summary>
        private double GetPrimary()
        {
            // Loads, handhelds and the TGen type always show the measured value. Every other type,
            // such as a supply, shows the measured value while on and the set point while off, so
            // an off supply still displays what it will output.
            switch (this.instrumentBase.Type)
            {
                case InstrumentType.DCEL:
                case InstrumentType.ACEL:
                case InstrumentType.Handheld:
                case InstrumentType.TGen:
                    return this.channel.PrimaryValue;
                default:
                    if (this.IsOn)
                    {
                        return this.channel.PrimaryValue;
                    }
                    else
                    {
                        return this.channel.SetPrimary;
                    }
            }
        }

        /// <summary>
        /// Gets the secondary value from the instrument channel.
        /// </summary>
        internal double GetSecondary()
        {
            // This follows the same rule as GetPrimary: measured values for loads, handhelds and
            // TGen, and for other types the set point while off.
            switch (this.instrumentBase.Type)
            {
                case InstrumentType.DCEL:
                case InstrumentType.ACEL:
                case InstrumentType.Handheld:
                case InstrumentType.TGen:
                    return this.channel.SecondaryValue;
                default:
                    if (this.IsOn)
                    {
                        return this.channel.SecondaryValue;
                    }
                    else
                    {
                        return this.channel.SetSecondary;
                    }
            }
        }

        /// <summary>
        /// Gets the secondary units of the channel using the units.
        /// </summary>
        /// <param name="abreviation">Whether to use abreviation or long type name</param>
        /// <returns>The units as a string</returns>
        private string GetSecondaryUnits(bool abreviation, bool output = false)
        {
            // Channel numbers below 1 have no units, and the empty result blanks the reading.
            if (this.Number <= 0)
            {
                return "";
            }

            // Handheld instruments take their units from the instrument settings, not the channel,
            // unless output units are asked for. The long form for a handheld is the soft-key
            // label rather than a unit name.
            if (this.instrumentBase.InstrumentSettings.Type == InstrumentType.Handheld &&
                !output)
            {
                if (abreviation)
                {
                    return GetUnitAbreviation(this.instrumentBase.InstrumentSettings.SecondaryUnits);
                }
                else
                {
                    return this.instrumentBase.InstrumentSettings.SoftKeyTwo.Label;
                }
            }
            else
            {
                //  ChannelUnits shall also define the output units if the instrument does not have configurable units for inputs
                if (this.channel.SecondaryUnits != null && this.channel.SecondaryUnits != "")
                {
                    if (abreviation)
                    {
                        return GetUnitAbreviation(this.channel.SecondaryUnits);
                    }
                    else
                    {
                        return GetUnitName(this.channel.SecondaryUnits);
                    }
                }
                else
                {
                    if (abreviation)
                    {
                        return GetUnitAbreviation(this.instrumentBase.InstrumentSettings.SecondaryUnits);
                    }
                    else
                    {
                        return GetUnitName(this.instrumentBase.InstrumentSettings.SecondaryUnits);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the abreviation for the units
        /// </summary>
        /// <param name="unitName">The name of the unit</param>
        /// <returns>The unit abreviation</returns>
        private string GetUnitAbreviation(string unitName)
        {
            // The match ignores case because of ToUpper, so "volts", "Volts" and "VOLTS" all give
            // "V". A null unit name throws here, so callers must pass a non-null string.
            switch (unitName.ToUpper())
            {
                case "VOLTS":
                case "DIODE":
                case "VDC":
                case "VAC":
                case "V DC":
                case "V AC":
                case "V AC+DC":
                case "MODE V":
                    return "V";
                case "IDC":
                case "IAC":
                case "AMPS":
                case "I DC":
                case "I AC":
                case "I AC+DC":
                case "MODE C":
                    return "A";
                case "OHMS":
                case "CONT":
                case "2WOHMS":
                case "4WOHMS":
                case "MODE R":
                case "R":
                    return "Ω";
                case "L":
                    return "H";
                case "FREQ":
                case "HZ":
                    return "Hz";
                case "CAP":
                case "C":
                    return "F";
                case "MODE P":
                    return "W";
                case "TEMPC":
                    return "ºC";
                case "TEMPF":
                    return "ºF";
                case "MODE G":
                    return "A/V";
                // "NONE" maps to an empty string, and Primary and Secondary treat an empty unit
                // string as "display nothing". Setting a unit to NONE therefore hides that
                // reading.
                case "NONE":
                    return "";
                // D and Q are dimensionless factors, so they return a single space rather than an
                // empty string. A non-empty result keeps Primary and Secondary showing the number,
                // while an empty string would blank the reading.
                case "D":
                case "Q":
                    return " ";
                default:
                    // Any name not matched above is shown by its first character only, e.g.
                    // "Watts" gives "W". An empty name would throw here, because Substring(0, 1)
                    // needs at least one character.
                    return unitName.Substring(0, 1);
            }
        }

        /// <summary>
        /// Gets the full name of the units.
        /// </summary>
        /// <param name="unitName">The name of the unit</param>
        /// <returns>The full name of the units</returns>
        private string GetUnitName(string unitName)
        {
            switch (unitName.ToUpper())
            {
                case "VOLTS":
                case "DIODE":
                case "VDC":
                case "V DC":
                case "MODE V":
                    return "Voltage (V DC)";
                case "VAC":
                case "V AC":
                    return "Voltage (V AC)";
                case "V AC+DC":
                    return "Voltage (V AC+DC)";
                case "IDC":
                case "AMPS":
                case "I DC":
                case "MODE C":
                    return "Current (A DC)";
                case "IAC":
                case "I AC":
                    return "Current (A AC)";
                case "I AC+DC":
                    return "Current (A AC+DC)";
                case "OHMS":
                case "CONT":
                case "2WOHMS":
                case "4WOHMS":
                case "MODE R":
                case "R":
                    return "Resistance (Ω)";
                case "FREQ":
                case "HZ":
                    return "Frequency (Hz)";
                case "MODE P":
                    return "Power (W)";
                case "Q":
                    return "Q Factor";
                case "D":
                    return "D Factor";
                case "CAP":
                case "C":
                    return "Capacitance (F)";
                case "L":
                    return "Inductance (H)";
                case "TEMPC":
                    return "Temperature (ºC)";
                case "TEMPF":
                    return "Temperature (ºF)";
                case "MODE G":
                    return "Conductance (A/V)";
                case "NONE":
                    return "";
                default:
                    // Unknown names are returned unchanged, so the long form of an unrecognised
                    // unit is the raw name itself.
                    return unitName;
            }
        }

        /// <summary>
        /// Executes the SelectChannel command.
        /// </summary>
        /// <remarks>Selects the channel. Note: no actual function needed on the view model
        /// since the SelectedChannel is bound to the IsSelected part of the item, which selects
        /// it.</remarks>
        public void SelectChannelExecute()
        {
            // Selection itself comes through the binding, and this only notifies listeners.
            this.RaisePropertyChanged("ChannelSelected");
        }

        private bool CanSelectChannelExecute()
        {
            return this.IsEnabled;
        }

        /// <summary>
        /// Toggles the state of the channel powersupply output.
        /// </summary>
        public void ToggleChannelExecute()
        {
            this.IsOn = !this.IsOn;
        }

        private bool CanToggleChannelExecute()
        {
            return this.instrumentBase.Type != InstrumentType.None;
        }

        /// <summary>
        /// Resets the over voltage or over power protectoin using the appropriate reset command
        /// </summary>
        public void ResetExecute()
        {
            this.channel.SendReset();
        }

        private bool CanResetExecute()
        {
            return true;
        }
    }
}
