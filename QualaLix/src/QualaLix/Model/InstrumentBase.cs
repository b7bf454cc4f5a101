/*
 * Models one connected multi-channel instrument and exposes its state to the UI through
 * property-change notifications. It owns either a serial port or a network client. A configurable
 * command set in GenericInstrument is turned into per-channel set, read-back and status queries
 * whose results are stored on Channel objects. Connect opens the link and starts a poll thread
 * that runs timed sequence cues and reads each enabled channel's values and status registers, at
 * least 250 ms apart per pass. All traffic is serialised by comsLock, and the NoLock helpers
 * expect the caller to hold it already. PrepareSequence builds time-ordered cue and event lists,
 * StartSequence arms them, the poll loop consumes them, and Disconnect stops the loop and restores
 * default settings.
 */
using Instrument;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Xml.Serialization;
using Utility;

namespace QualaLix.Model
{
    /// <summary>
    /// RaisePropertyChanged comes from MvvmHelper.ObservableObject. Tick, CheckState,
    /// UpdateSelected and UpdateUnits always read false, and SequenceStopAll, SequenceTurnOffAll
    /// and SequenceJumpAllChannels are never assigned here. These properties and the NewStepFlag
    /// and UpdateEnabledFlag names serve only as named signals: raising a change on them tells
    /// listeners to re-read other state.
    /// </summary>
    public class InstrumentBase : MvvmHelper.ObservableObject
    {
        private int id;
        /// <summary>
        /// Holds both the link description and the instrument identity. Name, Fullname, Port, Type
        /// and InstrumentSettings all read and write through it, so replacing this object changes
        /// all of them at once.
        /// </summary>
        private PortInterfaceBase connectedPort;
        /// <summary>
        /// Compared against Channel.Number after a cast to int in GetChannelEnabled, so its values
        /// line up with the 1-based channel numbers.
        /// </summary>
        private ChannelNumber selectedChannel;
        /// <summary>
        /// Channel n is expected at index n - 1. Every 1-based accessor in this class subtracts one
        /// before indexing.
        /// </summary>
        private ObservableCollection<Channel> channels;
        /// <summary>
        /// Holds each transmitted and received line, prefixed "--&gt; " or "&lt;-- " by WriteLine
        /// and ReadTo, for a communications view. It is capped by the queue's Limit.
        /// </summary>
        protected FixedSizeConcurrentQueue<string> _messagesInDebug = new FixedSizeConcurrentQueue<string> { Limit = 10000 };
        /// <summary>
        /// Holds status-flag transitions from Channel_PropertyChanged and the EXE/CME entries that
        /// ESRUpdateNoLock adds for failed commands.
        /// </summary>
        protected FixedSizeConcurrentQueue<string> _messagesESR = new FixedSizeConcurrentQueue<string> { Limit = 10000 };
        /// <summary>
        /// Only one of sp and client is used at a time, chosen by connectedPort.PortType: Usb uses
        /// the serial port and any other type uses the network client.
        /// </summary>
        protected SerialPort sp;
        protected EthernetClient client;
        protected Thread _pollLoop;
        /// <summary>
        /// When false, the poll loop keeps cycling every 250 ms but sends nothing to the
        /// instrument.
        /// </summary>
        private bool backgroundEnabled = true;
        /// <summary>
        /// Set true by Connect just before the poll thread starts. It is cleared by Disconnect,
        /// DoDisconnect, or the poll loop's own error handling. The loop re-checks it between
        /// queries so a stop takes effect mid-pass.
        /// </summary>
        private bool runningFlag = false;
        /// <summary>
        /// These two values mirror the decoded error bits of the most recent ESR reply.
        /// </summary>
        private bool cmdExecutionError;
        private bool cmdError;
        /// <summary>
        /// A readonly switch that chooses whether reply parsing and the resulting notifications run
        /// on a new thread or inline on the poll thread.
        /// </summary>
        private readonly bool useThreadForProcessing;
        /// <summary>
        /// runningSequence arms the sequence machinery in the poll loop, and pauseSequence suspends
        /// it without losing the step indices.
        /// </summary>
        private bool runningSequence;
        private bool pauseSequence;
        private bool commsError;
        /// <summary>
        /// Every write-then-read exchange holds this lock so that another thread cannot consume a
        /// query's reply. C# lock is re-entrant on the same thread, so SendCommand and ReadToLocked
        /// can be called from code that already holds it.
        /// </summary>
        protected readonly object comsLock = new object();
        /// <summary>
        /// The last integer parsed from an *ESR? reply.
        /// </summary>
        private int errorStatus;

        /// <summary>
        /// Starts in a not-connected state. InstType None makes Connected false, and a
        /// GenericInstrument is used as settings until a real port is attached. MAX_CHANNELS
        /// channels are pre-created; UpdateInstrument later trims or rebuilds them to the
        /// instrument's channel count.
        /// </summary>
        public InstrumentBase()
        {
            connectedPort = new PortInterfaceBase
            {
                InstName = "Not Connected",
                InstFullname = "Not Connected",
                PortName = "Not Connected",
                InstType = InstrumentType.None,
                InstSettings = new GenericInstrument()
            };
            // The handler is attached before any channel is added, so each Add below passes
            // through Item_CollectionChanged and the new channel's PropertyChanged is hooked.
            channels = new ObservableCollection<Channel>();
            channels.CollectionChanged += Item_CollectionChanged;

            // Channel numbers start at 1, matching the 1-based numbers the set and query methods
            // accept.
            for (int i = 1; i <= SydaNiaInstControlConstants.MAX_CHANNELS; i++)
            {
                channels.Add(new Channel(i));
            }
        }

        /// <summary>
        /// The finalizer releases only the serial port. A network client still held at this point
        /// is not touched here.
        /// </summary>
        ~InstrumentBase()
        {
            if (sp != null)
            {
                sp.Close();
                sp.Dispose();
            }
        }

        /// <summary>
        /// Keeps Channel_PropertyChanged subscribed to exactly the channels that were added or
        /// removed. Add and Remove supply NewItems and OldItems. The casts assume the collection
        /// only ever holds Channel objects.
        /// </summary>
        private void Item_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems)
                    ((Channel)item).PropertyChanged += Channel_PropertyChanged;
            }
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                    ((Channel)item).PropertyChanged -= Channel_PropertyChanged;
            }
        }

        /// <summary>
        /// Turns channel status-flag changes into ESR log lines and UI refresh signals. A message
        /// is logged only on the rising edge, when the flag reads true after the change. Clearing a
        /// flag still raises UpdateSelected. A change named Reset sends the instrument's reset
        /// command instead of logging.
        /// </summary>
        private void Channel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            bool updateSelected = false;
            // The exact-type check means a subclass of Channel would be ignored here.
            if (sender.GetType() == typeof(Channel))
            {
                Channel channel = (Channel)sender;
                switch (e.PropertyName)
                {
                    case nameof(Channel.IsCV):
                        if (channel.IsCV)
                            AddMessageToESR($"CH{channel.Number} Entered CV mode.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsCC):
                        if (channel.IsCC)
                            AddMessageToESR($"CH{channel.Number} Entered CC mode.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsCP):
                        if (channel.IsCP)
                            AddMessageToESR($"CH{channel.Number} Entered CP mode.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsOVP):
                        if (channel.IsOVP)
                            AddMessageToESR($"CH{channel.Number} OVP trip detected.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsOCP):
                        if (channel.IsOCP)
                            AddMessageToESR($"CH{channel.Number} OCP trip detected.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsOTP):
                        if (channel.IsOTP)
                            AddMessageToESR($"CH{channel.Number} OTP trip detected.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsOPP):
                        if (channel.IsOPP)
                            AddMessageToESR($"CH{channel.Number} OPP trip detected.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsFault):
                        if (channel.IsFault)
                            AddMessageToESR($"CH{channel.Number} Fault trip detected.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsSenseTrip):
                        if (channel.IsSenseTrip)
                            AddMessageToESR($"CH{channel.Number} Sense trip detected.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsTripLink):
                        if (channel.IsTripLink)
                            AddMessageToESR($"CH{channel.Number} Trip link detected.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsDropOut):
                        if (channel.IsDropOut)
                            AddMessageToESR($"CH{channel.Number} Drop out detected.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsTrip):
                        if (channel.IsTrip)
                            AddMessageToESR($"CH{channel.Number} Trip detected.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsInputLimiting):
                        if (channel.IsInputLimiting)
                            AddMessageToESR($"CH{channel.Number} Input limit detected.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsInputSaturated):
                        if (channel.IsInputSaturated)
                            AddMessageToESR($"CH{channel.Number} Input Saturated detected.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsInputDisabled):
                        if (channel.IsInputDisabled)
                            AddMessageToESR($"CH{channel.Number} Input disabled detected.");
                        updateSelected = true;
                        break;
                    case nameof(Channel.IsPower600WWarning):
                        if (channel.IsPower600WWarning)
                            AddMessageToESR($"CH{channel.Number} 600W Warning detected.");
                        updateSelected = true;
                        break;
                    // Here a property change is used as a command: the channel's Reset
                    // notification makes the instrument send its configured reset string and
                    // re-read its state.
                    case nameof(Channel.Reset):
                        SendReset();
                        updateSelected = true;
                        break;
                }
            }
            // UpdateSelected is raised once per handled property, whichever flag changed.
            // Unrelated channel properties raise nothing.
            if(updateSelected)
                RaisePropertyChanged(nameof(UpdateSelected));  
        }

        /// <summary>
        /// Name, Fullname and Port store nothing locally. They pass through to connectedPort and
        /// notify only when the value actually differs.
        /// </summary>
        public string Name
        {
            get { return connectedPort.InstName; }
            set
            {
                if (connectedPort.InstName != value)
                {
                    connectedPort.InstName = value;
                    RaisePropertyChanged(nameof(Name));
                }
            }
        }
        public string Fullname
        {
            get { return connectedPort.InstFullname; }
            set
            {
                if (connectedPort.InstFullname != value)
                {
                    connectedPort.InstFullname = value;
                    RaisePropertyChanged(nameof(Fullname));
                }
            }
        }
        public string Port
        {
            get { return connectedPort.PortName; }
            set
            {
                if (connectedPort.PortName != value)
                {
                    connectedPort.PortName = value;
                    RaisePropertyChanged(nameof(Port));
                }
            }
        }
        /// <summary>
        /// Changing the type also changes the colour and the Connected flag derived from it, so
        /// both are re-announced here.
        /// </summary>
        public InstrumentType Type
        {
            get { return connectedPort.InstType; }
            set
            {
                if (connectedPort.InstType != value)
                {
                    connectedPort.InstType = value;
                    RaisePropertyChanged(nameof(Type));
                    RaisePropertyChanged(nameof(InstTypeColor));
                    RaisePropertyChanged(nameof(Connected));
                }
            }
        }
        /// <summary>
        /// Depends only on the instrument type, not on the link. A port that has dropped still
        /// reports Connected until DoDisconnect sets Type to None. IsPortOpen reports the link
        /// itself.
        /// </summary>
        public bool Connected
        {
            get { return Type != InstrumentType.None; }
        }
        /// <summary>
        /// Checks the link object that matches the port type. A missing object counts as closed.
        /// </summary>
        public bool IsPortOpen
        {
            get
            {
                if (connectedPort.PortType == PortType.Ethernet)
                {
                    if (client != null)
                        return client.IsOpen;
                    return false;
                }
                else
                {
                    if (sp != null)
                        return sp.IsOpen;
                    return false;
                }
            }
        }

        /// <summary>
        /// The setter stores the new value but raises no notification.
        /// </summary>
        [XmlIgnore]
        public int ErrorStatus
        {
            get => errorStatus;
            set
            {
                if(errorStatus != value)
                {
                    errorStatus = value;
                }
            }
        }
        /// <summary>
        /// Builds a new brush on each read, either by parsing an ARGB hex string with
        /// BrushConverter or by returning a predefined brush. Several instrument types share a
        /// colour. Types not listed fall to black.
        /// </summary>
        public SolidColorBrush InstTypeColor
        {
            get
            {
                switch (connectedPort.InstType)
                {
                    case InstrumentType.None:
                        return (SolidColorBrush)new BrushConverter().ConvertFrom("#ff303030");
                    case InstrumentType.STATUS:
                        return Brushes.Yellow;
                    case InstrumentType.GENERIC:
                        return (SolidColorBrush)new BrushConverter().ConvertFrom("#ffd2421b");
                    case InstrumentType.QPX:
                        return (SolidColorBrush)new BrushConverter().ConvertFrom("#ff1d71b8");
                    case InstrumentType.QL:
                        return (SolidColorBrush)new BrushConverter().ConvertFrom("#ff1d71b8");
                    case InstrumentType.OPX:
                        return (SolidColorBrush)new BrushConverter().ConvertFrom("#ff1d71b8");
                    case InstrumentType.PLPP:
                    case InstrumentType.PPM:
                    case InstrumentType.PPX:
                        return (SolidColorBrush)new BrushConverter().ConvertFrom("#ff3c3fac");
                    case InstrumentType.KEL:
                        return (SolidColorBrush)new BrushConverter().ConvertFrom("#ff3c3fac");
                    default:
                        return Brushes.Black;
                }
            }
        }

        /// <summary>
        /// A different settings object triggers UpdateInstrument before the notification, so
        /// listeners that react to the change already see a channel list sized for the new
        /// settings.
        /// </summary>
        [XmlIgnore]
        public GenericInstrument InstrumentSettings
        {
            get
            {
                return connectedPort.InstSettings;
            }
            set
            {
                if (connectedPort.InstSettings != value)
                {
                    connectedPort.InstSettings = value;
                    UpdateInstrument();
                    RaisePropertyChanged(nameof(InstrumentSettings));
                }
            }
        }
        /// <summary>
        /// Selecting a channel raises UpdateSelected through ForceUpdate so views reload the newly
        /// selected channel's values.
        /// </summary>
        [XmlIgnore]
        public ChannelNumber SelectedChannel
        {
            get { return selectedChannel; }
            set
            {
                if (selectedChannel != value)
                {
                    selectedChannel = value;
                    ForceUpdate();
                }
            }
        }

        /// <summary>
        /// Raised after step edits; listeners re-read the step lists.
        /// </summary>
        [XmlIgnore]
        public bool NewStepFlag { get; set; }
        [XmlIgnore]
        public bool UpdateEnabledFlag{ get; set; }

        /// <summary>
        /// Like Id, Name and ConnectedPort, this property is not marked XmlIgnore, so XmlSerializer
        /// includes it when the model is saved.
        /// </summary>
        public ObservableCollection<Channel> Channels
        {
            get { return channels; }
            set
            {
                channels = value;
            }
        }
        [XmlIgnore]
        public FixedSizeConcurrentQueue<string> MessagesInDebug
        {
            get { return _messagesInDebug; }
            set { _messagesInDebug = value; }
        }
        [XmlIgnore]
        public FixedSizeConcurrentQueue<string> MessagesESR
        {
            get { return _messagesESR; }
            set { _messagesESR = value; }
        }

        /// <summary>
        /// Stored in seconds. AddRepeat multiplies it by 1000 to place the repeat marker in
        /// milliseconds, and CalculateMaxSequenceDuration adds TimeSpan seconds to it. Written only
        /// by PrepareSequence.
        /// </summary>
        [XmlIgnore]
        public double MaxSequenceDuration { get; private set; }

        /// <summary>
        /// Raised once per completed poll pass, for listeners that refresh live readings.
        /// </summary>
        [XmlIgnore]
        public bool Tick
        {
            get { return false; }
        }
        /// <summary>
        /// Raised at most once a second, and only when the pass that crosses the second recorded
        /// some change.
        /// </summary>
        [XmlIgnore]
        public bool CheckState
        {
            get { return false; }
        }
        [XmlIgnore]
        public bool UpdateSelected
        {
            get { return false; }
        }
        [XmlIgnore]
        public bool UpdateUnits
        {
            get { return false; }
        }
        /// <summary>
        /// The setter raises the change on every write, even when the value is the same, so each
        /// ESR read re-announces both error flags.
        /// </summary>
        [XmlIgnore]
        public bool CmdExecutionError
        {
            get { return cmdExecutionError; }
            set
            {
                cmdExecutionError = value;
                RaisePropertyChanged(nameof(CmdExecutionError));
            }
        }
        [XmlIgnore]
        public bool CmdError
        {
            get { return cmdError; }
            set
            {
                cmdError = value;
                RaisePropertyChanged(nameof(CmdError));
            }
        }
        public int Id
        {
            get { return id; }
            set { id = value; }
        }
        /// <summary>
        /// Lets other model code see whether the poll thread has been told to run.
        /// </summary>
        [XmlIgnore]
        internal bool RunningFlag
        {
            get { return runningFlag; }
        }
        public PortInterfaceBase ConnectedPort
        {
            get { return connectedPort; }
            set { connectedPort = value; }
        }
        /// <summary>
        /// Set by any failed command or query. It is cleared by successful poll-loop reads, by a
        /// serial reopen, or by DoDisconnect. CheckInstrument does nothing while it is set.
        /// </summary>
        public bool CommsError
        {
            get { return commsError; }
            set
            {
                if (commsError != value)
                {
                    commsError = value;
                    RaisePropertyChanged(nameof(CommsError));
                }
            }
        }
        /// <summary>
        /// These three are never assigned. Their change notifications, raised by sequence events,
        /// ask the owner to act beyond this instrument: stop all sequences, turn off all outputs,
        /// or jump every instrument's sequence.
        /// </summary>
        [XmlIgnore]
        public bool SequenceStopAll { get; }
        [XmlIgnore]
        public bool SequenceTurnOffAll { get; }
        [XmlIgnore]
        public bool SequenceJumpAllChannels { get; }
        /// <summary>
        /// JumpToTime writes this before raising SequenceJumpAllChannels, so a listener can read
        /// the shifted start time to apply to other instruments.
        /// </summary>
        [XmlIgnore]
        public DateTime SequenceJumpAllSequencesTime { get; set; }
        /// <summary>
        /// True when the settings define a command for reading a second measured value;
        /// GetSecondaryValue skips polling when it is empty.
        /// </summary>
        [XmlIgnore]
        public bool HasSecondaryValue
        {
            get { return InstrumentSettings.GetSecondaryValue != ""; }
        }

        /// <summary>
        /// An empty ResetCommand means the instrument has no reset, and nothing is sent. After the
        /// reset, CheckInstrument re-reads output states, set points and units so the model matches
        /// the instrument. Any exception is absorbed into CommsError rather than thrown.
        /// </summary>
        public void SendReset()
        {
            if (InstrumentSettings.ResetCommand != "")
            {
                string command = InstrumentSettings.ResetCommand;
                try
                {
                    SendCommand(command, false);
                    CheckInstrument();
                }
                catch
                {
                    CommsError = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds the channel list only when its size differs from NumChannels. It clears the
        /// list and adds channels numbered 1 to NumChannels. For example, with NumChannels 2 and a
        /// different current count, the result is channels 1 and 2. Rebuilt channels start fresh,
        /// so any steps or set points they held are lost.
        /// </summary>
        public void UpdateInstrument()
        {
            if (Channels.Count != InstrumentSettings.NumChannels)
            {
                Channels.Clear();
                for (int i = 1; i <= InstrumentSettings.NumChannels; i++)
                {
                    channels.Add(new Channel(i));
                }
                ForceUpdate();
            }
        }

        /// <summary>
        /// Force update all values returned from the instrument
        /// </summary>
        internal void ForceUpdate()
        {
            // Nothing is read from the instrument here. Views re-read the cached values when
            // UpdateSelected is announced.
            RaisePropertyChanged(nameof(UpdateSelected));
        }
        /// <summary>
        /// Takes a 1-based channel number and returns the last polled reading. For example, 1 reads
        /// Channels[0]. Numbers outside 1 to Count return 0.
        /// </summary>
        internal double GetPrimary(int selectedChannelNum)
        {
            if (selectedChannelNum > 0 && selectedChannelNum <= Channels.Count)
                return Channels[selectedChannelNum - 1].PrimaryValue;
            return 0;

        }
        internal double GetSecondary(int selectedChannelNum)
        {
            if (selectedChannelNum > 0 && selectedChannelNum <= Channels.Count)
                return Channels[selectedChannelNum - 1].SecondaryValue;
            return 0;
        }
        /// <summary>
        /// Switches one output on or off, then reads it back. Returns true only when the read-back
        /// state differs from what was stored before. With SendChannel the toggle format receives
        /// {0} as the channel and {1} as 0 or 1; otherwise {0} is the 0 or 1. For example, "OP{0}
        /// {1}" with channel 2 and true gives "OP2 1". On a bad connection it returns false without
        /// sending.
        /// </summary>
        internal bool SetChannelIsOn(int chanNum, bool value)
        {
            bool changed = false;
            try
            {
                if (IsBadConnection(chanNum))
                {
                    return false;
                }
                string command;
                int x = 0;
                if (value)
                {
                    x = 1;
                }
                if (InstrumentSettings.SendChannel)
                {
                    command = string.Format(InstrumentSettings.ToggleChannelCommand, chanNum, x);
                }
                else
                {
                    command = string.Format(InstrumentSettings.ToggleChannelCommand, x);
                }
                // The command is sent without the ESR check, and QueryChannelIsOn then takes the
                // lock again for the read-back. Poll traffic can therefore run between the two.
                SendCommand(command, false);
                QueryChannelIsOn(chanNum, value, ref changed);
            }
            catch
            {
                CommsError = true;
            }
            return changed;
        }
        internal bool GetChannelIsOn(int chanNum)
        {
            int cNum = chanNum - 1;
            if (cNum >= 0 && cNum < Channels.Count)
            {
                return Channels[cNum].IsOn;
            }
            return false;
        }

        /// <summary>
        /// Reads and stores one channel's output state, setting changed when the stored value
        /// flips. If the instrument cannot report its output, no query is sent: a supplied value is
        /// stored and counted as a change, and the OpAlwaysOn setting is returned instead of a real
        /// state.
        /// </summary>
        internal bool QueryChannelIsOn(int chanNum, bool? value,  ref bool changed)
        {
            if (InstrumentSettings.CanGetOP)
            {
                string rx;
                bool isOn = false;
                try
                {
                    lock (comsLock)
                    {
                        if (this.IsBadConnection(chanNum))
                        {
                            return false;
                        }
                        string command;
                        if (InstrumentSettings.SendChannel)
                            command = string.Format(InstrumentSettings.ToggleChannelCommand, chanNum, " ");
                        else
                            command = string.Format(InstrumentSettings.ToggleChannelCommand, " ");
                        // The query reuses the toggle format with a space in place of the state,
                        // trims it and appends "?". For example, "OP{0} {1}" for channel 1 becomes
                        // "OP1  ", then "OP1", then "OP1?".
                        command = command.Trim() + "?";
                        DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "queryChannelIsOn", connectedPort.PortName + " Cmd : " + command);
                        rx = SendQuery(command,false);
                    }
                    // Any '1' character anywhere in the reply counts as on.
                    isOn = rx.Contains("1");
                    changed = Channels[chanNum - 1].IsOn != isOn;
                    Channels[chanNum - 1].IsOn = isOn;
                }
                catch
                {
                    CommsError = true;
                }
                return isOn;
            }
            else
            {
                // CheckInstrument passes null, so the stored state is left alone when the
                // instrument cannot be asked.
                if(value.HasValue)
                {
                    Channels[chanNum - 1].IsOn = value.Value;
                    changed = true;
                }
                return InstrumentSettings.OpAlwaysOn;
            }
        }
        internal bool HasOpAll()
        {
            return InstrumentSettings.HasOpall;
        }
        /// <summary>
        /// Sends one all-outputs command with 0 or 1, then reads back every channel. Returns true
        /// if any channel's stored state changed. Channel 1 is used only to test that the link
        /// exists, since the command is not channel-specific. Instruments without HasOpall get
        /// false and no traffic.
        /// </summary>
        internal bool SetOpAll(bool value)
        {
            bool changed = false;
            if (!InstrumentSettings.HasOpall || IsBadConnection(1))
            {
                return false;
            }
            int x = 0;
            if (value)
            {
                x = 1;
            }

            string command = string.Format(InstrumentSettings.OpAllCommand, x);
            try
            {
                SendCommand(command, false);
                for (int i = 1; i <= Channels.Count; i++)
                {
                    bool c = false;
                    QueryChannelIsOn(i, value, ref c);
                    changed |= c;
                }
            }
            catch
            {
                CommsError = true;
            }
            return changed;
        }
        /// <summary>
        /// Sends a new primary set point and returns whether the instrument's read-back differs
        /// from the stored one. The send happens inside the lock; the read-back in QuerySetPrimary
        /// takes the lock on its own. The format arguments follow the same SendChannel rule as the
        /// toggle command.
        /// </summary>
        internal bool SetPrimary(int chanNum, double value)
        {
            bool changed = false;
            try
            {
                string command;
                lock (comsLock)
                {
                    if (this.IsBadConnection(chanNum))
                    {
                        return false;
                    }
                    if (InstrumentSettings.SendChannel)
                    {
                        command = string.Format(InstrumentSettings.SoftKeyOne.Command, chanNum, value);
                    }
                    else
                    {
                        command = string.Format(InstrumentSettings.SoftKeyOne.Command, value);
                    }
                    this.SendCommandNoLock(command, false);
                }
                double setPoint = QuerySetPrimary(chanNum, ref changed);
                if(changed)
                    Channels[chanNum - 1].SetPrimary = setPoint;
            }
            catch
            {
                CommsError = true;
            }
            return changed;
        }
        /// <summary>
        /// Returns the cached set point without any instrument traffic; out-of-range numbers give
        /// 0.
        /// </summary>
        internal double GetSetPointPrimary(int chanNum)
        {
            int offCh = chanNum - 1;
            if (offCh >= 0 && offCh < Channels.Count)
                return Channels[offCh].SetPrimary;
            return 0;
        }
        /// <summary>
        /// Reads the primary set point back. An empty SoftKeyOne command means there is no primary
        /// set point, and 0 is returned. The query is the set format with an empty value, trimmed,
        /// plus "?". The result is stored on the channel, and changed is set when it differs. An
        /// empty reply or an exception flags CommsError and returns 0.
        /// </summary>
        internal double QuerySetPrimary(int chanNum, ref bool changed)
        {
            string rx;
            string command;
            string qParam;
            if (InstrumentSettings.SoftKeyOne.Command == "")
            {
                return 0;
            }
            try
            {
                lock (comsLock)
                {
                    if (this.IsBadConnection(chanNum))
                    {
                        return 0;

                    }
                    if (InstrumentSettings.SendChannel)
                    {
                        command = string.Format(InstrumentSettings.SoftKeyOne.Command, chanNum, "").Trim() + "?";
                    }
                    else
                    {
                        command =  string.Format(InstrumentSettings.SoftKeyOne.Command, "").Trim() + "?";
                    }
                    rx = this.SendQuery(command,false);
                }
                DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "GetV", connectedPort.PortName + " : " + rx);
                // qParam is the query without '?', in upper case. The reply is expected to echo it
                // before the value.
                qParam = command.Trim(new char[] { '?' }).ToUpper();
                if (rx != "")
                {
                    // With SendChannel, everything after the echoed name and one separator is
                    // kept. For example, format "V{0} {1}" on channel 1 queries "V1?", qParam is
                    // "V1", and the reply "V1 12.50" leaves "12.50". Without SendChannel the
                    // length taken is reply length - name length - 2, which, when the echo starts
                    // the reply, stops one character short of the end.
                    if (InstrumentSettings.SendChannel)
                        rx = rx.Substring(rx.IndexOf(qParam) + qParam.Length + 1);
                    else
                        rx = rx.Substring(rx.IndexOf(qParam) + qParam.Length + 1, rx.Length - qParam.Length - 2);

                    double r;
                    // An unparsable value becomes 0.0 and is stored like a real reading.
                    if (!double.TryParse(rx, out r))
                    {
                        r = 0.0;
                    }

                    if (r != Channels[chanNum - 1].SetPrimary)
                        changed = true;
                    Channels[chanNum - 1].SetPrimary = r;
                    return r;
                }
                else
                {
                    CommsError = true;
                    return 0;
                }

            }
            catch
            {
                CommsError = true;
                return 0;
            }
        }
        /// <summary>
        /// Asks the instrument which unit the primary value is in, only when the settings enable
        /// GetUnits. The units command is sent as formatted, without an added '?'. The first
        /// comma-separated field of the reply becomes the channel's unit text. A new unit raises
        /// UpdateUnits.
        /// </summary>
        private void QueryPrimaryUnits(int chanNum, ref bool changed)
        {
            string value;
            string command;
            if (!InstrumentSettings.GetUnits)
            {
                return;
            }
            try
            {
                lock (this.comsLock)
                {
                    if (this.IsBadConnection(chanNum))
                    {
                        return;
                    }
                    if (InstrumentSettings.SendChannel)
                        command = string.Format(InstrumentSettings.PrimaryUnitsCommand, chanNum, "").Trim();
                    else
                        command = string.Format(InstrumentSettings.PrimaryUnitsCommand, "").Trim();
                    value = this.SendQuery(command,false);
                }
                DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "GetPrimaryUnits", connectedPort.PortName + " : " + value);
                if (value != "")
                {
                    string uStr = value.Split(new char[] { ',' })[0];
                    if (uStr != Channels[chanNum - 1].PrimaryUnits)
                    {
                        changed = true;
                        RaisePropertyChanged(nameof(UpdateUnits));
                    }
                    Channels[chanNum - 1].PrimaryUnits = uStr;
                }
                else
                {
                    CommsError = true;
                }
            }
            catch
            {
                CommsError = true;
            }
        }
        /// <summary>
        /// For KEL instruments, except when output is requested, the text comes from the settings
        /// rather than the channel: an abbreviation of the configured units, or the soft key label.
        /// Otherwise the channel's own unit text is used when present, falling back to the
        /// settings' units. Channel numbers of 0 or below return an empty string.
        /// </summary>
        internal string GetPrimaryUnits(int channelNumber, bool abreviation, bool output = false)
        {
            if (channelNumber <= 0)
            {
                return "";
            }
            if (InstrumentSettings.Type == InstrumentType.KEL && !output)
            {
                if (abreviation)
                    return GetUnitAbreviation(InstrumentSettings.PrimaryUnits);
                else
                    return InstrumentSettings.SoftKeyOne.Label;
            }
            else
            {
                if (Channels[channelNumber - 1].PrimaryUnits != null && Channels[channelNumber - 1].PrimaryUnits != "")
                {
                    if (abreviation)
                        return GetUnitAbreviation(Channels[channelNumber - 1].PrimaryUnits);
                    else
                        return GetUnitName(Channels[channelNumber - 1].PrimaryUnits);
                }
                else
                {
                    if (abreviation)
                        return GetUnitAbreviation(InstrumentSettings.PrimaryUnits);
                    else
                        return GetUnitName(InstrumentSettings.PrimaryUnits);
                }
            }
        }
        /// <summary>
        /// Maps instrument unit names to short symbols, ignoring case because the name is
        /// upper-cased first. Names not listed return their first character; for example, "Watts"
        /// gives "W". "NONE" gives an empty string, and D and Q give a single space.
        /// </summary>
        private string GetUnitAbreviation(string unitName)
        {
            switch (unitName.ToUpper())
            {
                case "VOLTS":
                case "DIODE":
                case "VDC":
                case "VAC":
                case "V AC+DC":
                case "MODE V":
                    return "V";
                case "IDC":
                case "IAC":
                case "I AC+DC":
                case "MODE C":
                case "AMPS":
                    return "A";
                case "2WOHMS":
                case "4WOHMS":
                case "MODE R":
                case "OHMS":
                case "CONT":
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
                case "NONE":
                    return "";
                case "D":
                case "Q":
                    return " ";
                default:
                    return unitName.Substring(0,1);
            }
        }
        /// <summary>
        /// Maps the same unit names to descriptive labels such as "Voltage (V DC)". Unlisted names
        /// are returned unchanged.
        /// </summary>
        private string GetUnitName(string unitName)
        {
            switch (unitName.ToUpper())
            {
                case "VOLTS":
                case "DIODE":
                case "VDC":
                case "MODE V":
                    return "Voltage (V DC)";
                case "VAC":
                    return "Voltage (V AC)";
                case "V AC+DC":
                    return "Voltage (V AC+DC)";
                case "IDC":
                case "MODE C":
                case "AMPS":
                    return "Current (A DC)";
                case "IAC":
                    return "Current (A AC)";
                case "I AC+DC":
                    return "Current (A AC+DC)";
                case "2WOHMS":
                case "4WOHMS":
                case "MODE R":
                case "OHMS":
                case "CONT":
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
                    return unitName;
            }
        }
        /// <summary>
        /// Works like SetPrimary but with SoftKeyTwo. An empty SoftKeyTwo command returns false
        /// before the link is even checked.
        /// </summary>
        internal bool SetSecondary(int chanNum, double value)
        {
            bool changed = false;
            if (InstrumentSettings.SoftKeyTwo.Command == "")
            {
                return false;
            }
            try
            {
                string command;
                lock (this.comsLock)
                {
                    if (this.IsBadConnection(chanNum))
                    {
                        return false;
                    }
                    if (InstrumentSettings.SendChannel)
                    {
                        command = string.Format(InstrumentSettings.SoftKeyTwo.Command, chanNum, value);
                    }
                    else
                    {
                        command = string.Format(InstrumentSettings.SoftKeyTwo.Command, value);
                    }
                    this.SendCommandNoLock(command, false);
                }
                double setPoint = QuerySetSecondary(chanNum, ref changed);
                if (changed)
                    Channels[chanNum - 1].SetSecondary = setPoint;
            }
            catch
            {
                this.CommsError = true;
            }
            return changed;
        }
        /// <summary>
        /// Returns the cached secondary set point with no instrument traffic.
        /// </summary>
        internal double GetSetPointSecondary(int chanNum)
        {
            int offCh = chanNum - 1;
            if (offCh >= 0 && offCh < Channels.Count)
                return Channels[offCh].SetSecondary;
            return 0;
        }
        /// <summary>
        /// Works like QuerySetPrimary but with SoftKeyTwo, and uses the same echo-stripping rules
        /// on the reply.
        /// </summary>
        internal double QuerySetSecondary(int chanNum, ref bool changed)
        {
            string value;
            string command;
            string qParam;
            if (InstrumentSettings.SoftKeyTwo.Command == "")
            {
                return 0;
            }
            try
            {
                lock (this.comsLock)
                {
                    if (this.IsBadConnection(chanNum))
                    {
                        return 0;
                    }
                    if (InstrumentSettings.SendChannel)
                    {
                        command = string.Format(InstrumentSettings.SoftKeyTwo.Command, chanNum, "").Trim() + "?";
                    }
                    else
                    {
                        command = string.Format(InstrumentSettings.SoftKeyTwo.Command, "").Trim() + "?";
                    }
                    value = this.SendQuery(command,false);
                }
                DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "GetA", connectedPort.PortName + " : " + value);
                qParam = command.Trim(new char[] { '?' }).ToUpper();
                if (value != "")
                {
                    if (InstrumentSettings.SendChannel)
                        value = value.Substring(value.IndexOf(qParam) + qParam.Length + 1);
                    else
                        value = value.Substring(value.IndexOf(qParam) + qParam.Length + 1, value.Length - qParam.Length - 2);
                    double r;
                    if (!double.TryParse(value, out r))
                    {
                        r = 0.0;
                    }

                    if (Channels[chanNum - 1].SetSecondary != r)
                        changed = true;
                    Channels[chanNum - 1].SetSecondary = r;
                    return r;
                }
                else
                {
                    CommsError = true;
                    return 0;
                }

            }
            catch
            {
                CommsError = true;
                return 0;
            }
        }
        /// <summary>
        /// Works like QueryPrimaryUnits but for the secondary value, sending SecondaryUnitsCommand.
        /// </summary>
        private void QuerySecondaryUnits(int chanNum, ref bool changed)
        {
            string value;
            string command;
            if (!InstrumentSettings.GetUnits)
            {
                return;
            }
            try
            {
                lock (this.comsLock)
                {
                    if (this.IsBadConnection(chanNum))
                    {
                        return;
                    }
                    if (InstrumentSettings.SendChannel)
                        command = string.Format(InstrumentSettings.SecondaryUnitsCommand, chanNum, "").Trim();
                    else
                        command = string.Format(InstrumentSettings.SecondaryUnitsCommand, "").Trim();
                    value = this.SendQuery(command,false);
                }
                DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "GetSecondaryUnits", connectedPort.PortName + " : " + value);
                if (value != "")
                {
                    string uStr = value.Split(new char[] { ',' })[0];
                    if (uStr != Channels[chanNum - 1].SecondaryUnits)
                    {
                        changed = true;
                        RaisePropertyChanged(nameof(UpdateUnits));
                    }
                    Channels[chanNum - 1].SecondaryUnits = uStr;
                }
                else
                {
                    CommsError = true;
                }
            }
            catch
            {
                CommsError = true;
            }
        }
        /// <summary>
        /// Works like GetPrimaryUnits but for the secondary value, with SoftKeyTwo's label used for
        /// KEL instruments.
        /// </summary>
        internal string GetSecondaryUnits(int channelNumber, bool abreviation, bool output = false)
        {
            if (channelNumber <= 0)
            {
                return "";
            }
            if (InstrumentSettings.Type == InstrumentType.KEL && !output)
            {
                if (abreviation)
                    return GetUnitAbreviation(InstrumentSettings.SecondaryUnits);
                else
                    return InstrumentSettings.SoftKeyTwo.Label;
            }
            else
            {
                if (Channels[channelNumber - 1].SecondaryUnits != null && Channels[channelNumber - 1].SecondaryUnits != "")
                {
                    if (abreviation)
                        return GetUnitAbreviation(Channels[channelNumber - 1].SecondaryUnits);
                    else
                        return GetUnitName(Channels[channelNumber - 1].SecondaryUnits);
                }
                else
                {
                    if (abreviation)
                        return GetUnitAbreviation(InstrumentSettings.SecondaryUnits);
                    else
                        return GetUnitName(InstrumentSettings.SecondaryUnits);
                }
            }
        }

        /// <summary>
        /// Channel status transitions and ESR command errors both end up in this one queue.
        /// </summary>
        internal void AddMessageToESR(string msg)
        {
            _messagesESR.Enqueue(msg);
        }
        /// <summary>
        /// Attaches a new port and connects at once. A fresh Usb or Ethernet port object is created
        /// rather than keeping newPort, and its identity fields are copied across. Any PortType
        /// other than Usb is treated as Ethernet, and newPort is cast to EthernetPortInterface for
        /// its port number. All identity properties are re-announced before Connect, which throws
        /// if the link cannot be opened.
        /// </summary>
        public void SetPortAndConnect(PortInterfaceBase newPort)
        {
            if(newPort.PortType == PortType.Usb)
                connectedPort = new UsbPortInterface();
            else
            {
                connectedPort = new EthernetPortInterface();
                (connectedPort as EthernetPortInterface).PortNumber = (newPort as EthernetPortInterface).PortNumber;
            }
            connectedPort.PortType = newPort.PortType;
            connectedPort.PortName = newPort.PortName;
            connectedPort.InstType = newPort.InstType;
            connectedPort.InstName = newPort.InstName;
            connectedPort.InstFullname = newPort.InstFullname;
            // Set through the property, so the channel list follows the port's channel count.
            InstrumentSettings = newPort.InstSettings;
            connectedPort.Baud = newPort.Baud;

            if (newPort.PortType == PortType.Ethernet)
            {
                (connectedPort as EthernetPortInterface).PortNumber = (newPort as EthernetPortInterface).PortNumber;
            }
            RaisePropertyChanged(nameof(Name));
            RaisePropertyChanged(nameof(Fullname));
            RaisePropertyChanged(nameof(Port));
            RaisePropertyChanged(nameof(Type));
            RaisePropertyChanged(nameof(InstTypeColor));
            RaisePropertyChanged(nameof(InstrumentSettings));
            Connect();
        }

        /// <summary>
        /// Drops stale serial bytes so the next ReadTo returns the reply to the command about to be
        /// sent, not an earlier line. The network link is not touched.
        /// </summary>
        private void DiscardInBuffer()
        {
            if(connectedPort.PortType != PortType.Ethernet)
            {
                if (sp != null)
                {
                    sp.DiscardInBuffer();
                }
            }
        }
        /// <summary>
        /// True when there is no link object or the channel is outside 1 to Count. A serial link
        /// must also be open. Almost every command path checks this before writing.
        /// </summary>
        private bool IsBadConnection(int chanNum)
        {
            if(connectedPort.PortType == PortType.Ethernet)
            {
                return (client == null || chanNum < 1 || chanNum > Channels.Count);
            }
            else
                return (sp == null || chanNum < 1 || chanNum > Channels.Count || !sp.IsOpen);
        }
        /// <summary>
        /// When addToComsQueue is set, the line is recorded in both DebugQueue and the comms queue
        /// before it is sent. The Ethernet path calls the client directly. The serial path does
        /// nothing when no port object exists.
        /// </summary>
        private void WriteLine(string command, bool addToComsQueue = true)
        {
            if (addToComsQueue)
            {
                DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "WriteLine", "Tx " + command);
                _messagesInDebug.Enqueue("--> " + command);
            }
            if (connectedPort.PortType == PortType.Ethernet)
            {
                client.SendMessage(command);
            }
            else
            {
                if(sp != null)
                    sp.WriteLine(command);
            }
        }

        /// <summary>
        /// Needed where a bare read is done outside a query. Calling it while the lock is already
        /// held is allowed because lock is re-entrant.
        /// </summary>
        private string ReadToLocked(string endMarker, bool addToComsQueue = true)
        {
            string value;
            lock (comsLock)
            {
                value = ReadTo(endMarker, addToComsQueue);
            }
            return value;
        }

        /// <summary>
        /// Reads up to the end marker, which is not part of the returned text. With no serial port
        /// object the result is null; SendQueryNoLock turns that into an empty string.
        /// </summary>
        private string ReadTo(string endMarker, bool addToComsQueue = true)
        {
            string value;
            if (connectedPort.PortType == PortType.Ethernet)
            {
                value = client.ReadTo(endMarker);
            }
            else
            {
                value = sp?.ReadTo(endMarker);
            }
            if (addToComsQueue)
            {
                _messagesInDebug.Enqueue("<-- " + value);
                DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "ReadTo", "Rx " + value);
            }
            return value;
        }
        /// <summary>
        /// Send a command
        /// </summary>
        /// <param name="command">the command to send</param>
        public void SendCommand(string command, bool checkESR = true)
        {
            // The ESR follow-up runs only when checkESR is set and the instrument supports *ESR?.
            // It runs inside the same lock, so its reply cannot be taken by another thread.
            lock (comsLock)
                SendCommandNoLock(command, checkESR);
        }
        /// <summary>
        /// Send a command without locking
        /// </summary>
        /// <param name="command">the command to send</param>
        private void SendCommandNoLock(string command, bool checkESR = true)
        {
            // The caller must already hold comsLock. SetPrimary, SetSecondary and the sequence cue
            // runner call it from inside their own lock blocks.
            this.WriteLine(command);
            if (checkESR && InstrumentSettings.CanGetESR)
                this.ESRUpdateNoLock(command);
        }
        /// <summary>
        /// send a query command, with locking
        /// </summary>
        /// <param name="command">the query string</param>
        /// <returns>the reply</returns>
        public string SendQueryLocked(string command, bool checkESR = true)
        {
            // This is the public entry point for ad hoc queries. It holds the lock across the
            // query and the optional ESR read.
            string rx;
            lock (comsLock)
                rx = this.SendQuery(command,checkESR);
            return rx;
        }
        /// <summary>
        /// Send a query
        /// </summary>
        /// <param name="command">the query string</param>
        /// <returns>the reply</returns>
        private string SendQuery(string command, bool checkESR = true)
        {
            // Takes no lock itself; every caller in this class wraps it in comsLock. The ESR read
            // is requested whenever checkESR is true, and ESRUpdateNoLock then checks CanGetESR.
            string rx = this.SendQueryNoLock(command);
            if (checkESR)
                this.ESRUpdateNoLock(command);
            return rx;
        }
        /// <summary>
        /// Send a query
        /// </summary>
        /// <param name="command">the query string</param>
        /// <returns>the reply</returns>
        private string SendQueryNoLock(string command, bool addToComsQueue = true)
        {
            // Every query follows the same order: discard old input, write the command, then read
            // one line terminated by "\r\n". A null read becomes an empty string, which callers
            // treat as a failed reply.
            string reply;
            this.DiscardInBuffer();
            this.WriteLine(command, addToComsQueue);
            reply = this.ReadTo("\r\n", addToComsQueue);
            if (reply == null)
                reply = string.Empty;
            return reply;
        }
        /// <summary>
        /// This functions processes the ESR returned by the device.
        /// Note the function uses the existing Serial port and will not open close the Serial Port
        /// Therefore this function must be called inside a try catch statement
        /// </summary>
        private ESRStatus ESRUpdateNoLock(string lastCommand)
        {
            // Returns null when ESR is unsupported or the reply holds no integer. Otherwise it
            // updates ErrorStatus, CmdExecutionError and CmdError from the decoded ESRStatus and
            // returns that status.
            if (InstrumentSettings.CanGetESR)
            {
                string command = "*ESR?";
                string reply;
                // The *ESR? exchange itself is kept out of the comms queue, so the log shows only
                // the user-visible command.
                reply = SendQueryNoLock(command, false);
                DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "ESRUpdate", Port + " " +command+" : " + reply + " : Last Command "+lastCommand);
                // Only the first number in the reply is kept. For example, "+32" stays "+32" and
                // int.TryParse gives 32. A decimal reply such as "1.0" fails the integer parse,
                // and the method returns null.
                reply = System.Text.RegularExpressions.Regex.Match(reply, @"[+-]?([0-9]*[.])?[0-9]+").Value;
                if (int.TryParse(reply, out int ESR))
                {
                    ErrorStatus = ESR;
                    var esrstatus = new ESRStatus(ESR);
                    CmdExecutionError = esrstatus.CmdExecutionError;
                    CmdError = esrstatus.CmdError;
                    // The poll loop passes an empty last command, so its ESR reads update the
                    // flags but add no EXE or CME message.
                    if (CmdExecutionError && lastCommand != "")
                        AddMessageToESR("EXE " + lastCommand);
                    if (CmdError && lastCommand != "")
                        AddMessageToESR("CME " + lastCommand);
                    return esrstatus;
                }
            }
            return null;
        }
        internal virtual void Connect()
        {
            // Usb links use a SerialPort with 8 data bits, no parity and one stop bit, and the
            // baud rate and timeouts from the port and settings. Other links open an
            // EthernetClient to PortName as host and the Ethernet port number.
            if (connectedPort.PortType == PortType.Usb)
            {
                try
                {
                    sp = new SerialPort
                    {
                        PortName = Port,
                        BaudRate = connectedPort.Baud,
                        Parity = Parity.None,
                        DataBits = 8,
                        StopBits = StopBits.One,
                        ReadTimeout = InstrumentSettings.SerialReadTimeOut_ms,
                        WriteTimeout = InstrumentSettings.SerialWriteTimeOut_ms
                    };
                    sp.Open();
                    DebugQueue.Instance.AddIDN(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "Connect", connectedPort.InstFullname + ", COM : " + Port);
                }
                catch
                {
                    // A serial failure flags CommsError before rethrowing; the Ethernet path
                    // rethrows without setting it. Either way, no poll thread is started.
                    CommsError = true;
                    throw;
                }
            }
            else
            {
                try
                {
                    client = new EthernetClient(InstrumentSettings.EthernetReadTimeOut_ms);
                    client.OpenSocket(connectedPort.PortName, (connectedPort as EthernetPortInterface).PortNumber);
                    DebugQueue.Instance.AddIDN(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "Connect", connectedPort.InstFullname + ", IP : " + connectedPort.PortName + ",Port : " + (connectedPort as EthernetPortInterface).PortNumber.ToString());
                }
                catch
                {
                    throw;
                }
            }
            // The flag must be true before the thread starts, or the loop's first check would end
            // it at once. CheckInstrument then runs on the caller's thread while polling begins,
            // and comsLock keeps their exchanges apart.
            runningFlag = true;
            _pollLoop = new Thread(PollLoop);
            _pollLoop.Start();
            CheckInstrument();
        }
        public void Disconnect()
        {
            // Clearing the flag and waiting 250 ms, one minimum poll pass, gives the poll thread
            // time to leave its current exchange before DoDisconnect closes the port. The thread
            // is not joined.
            runningFlag = false;
            Thread.Sleep(250);
            DoDisconnect();
        }
        internal void DoDisconnect()
        {
            // Does nothing when the link object for the current port type is missing. Otherwise it
            // sends the optional disconnect command, closes and releases the link, and resets
            // identity, settings, channel flags and CommsError to the not-connected state.
            runningFlag = false;
            if (connectedPort.PortType == PortType.Usb)
            {
                if (sp == null)
                {
                    return;
                }
            }
            else
            {
                if (client == null)
                {
                    return;
                }
            }
            runningFlag = false;
            // The disconnect string is written without taking comsLock and without reading a
            // reply.
            if (InstrumentSettings.DisconnectCommand != "")
            {
                this.WriteLine(InstrumentSettings.DisconnectCommand);
            }
            if (connectedPort.PortType == PortType.Usb)
            {
                if (sp.IsOpen)
                {
                    sp.Close();
                }
                sp.Dispose();
                sp = null;
            }
            else
            {
                 client.CloseSocket();
                 client = null;
            }
            // Port and Name write into the existing connectedPort, so the port object is reused
            // with placeholder values rather than replaced.
            Port = "Not Connected";
            Name = "None";
            // The port type is reset to Usb, the same type the next SetPortAndConnect replaces.
            connectedPort.PortType = PortType.Usb;
            // Assigning through the property can rebuild the channel list if the default
            // instrument has a different channel count.
            this.InstrumentSettings = TopLevelModel.Instance.GetDefaultInstrument();
            this.ResetChannels();
            // Setting Type to None also raises Connected, which then reads false. It comes after
            // the settings, so listeners pick up the default settings and the rebuilt channels.
            Type = InstrumentType.None;
            CommsError = false;
        }

        /// <summary>
        /// Clears each channel's status flags while keeping the channel objects.
        /// </summary>
        private void ResetChannels()
        {
            foreach (Channel channel in Channels)
                channel.ResetFlags();
        }

        /// <summary>
        /// This is the body of the poll thread, and it runs until runningFlag is false. Each pass
        /// runs due sequence cues for every channel. Then, for enabled channels, it reads primary
        /// and secondary values, reads status registers at most every 0.8 s, and evaluates sequence
        /// events. After the channels it reads the ESR and raises Tick and, at most once a second,
        /// CheckState. Exceptions are sorted by type into retry, reconnect or stop.
        /// </summary>
        private void PollLoop()
        {
            DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop", "loop starting");
            // Passed by reference into the read helpers, which record progress markers in it.
            int errLoc = 0;
            // Limits CheckState to once a second. Sequence events that fire also reset it to the
            // current time.
            DateTime heartBeat = DateTime.Now;
            // Sized from the channel count when the loop starts. Indexed by chindex, the channel's
            // position in Channels.
            PollChanges pollChanges = new PollChanges(Channels.Count);
            // Keeps only the last exception message, so a repeating error is logged once until a
            // different message appears.
            string pastErrorMessage = string.Empty;
            while (this.runningFlag)
            {
                Task minDelay = null;
                try
                {
                    // The timer starts before any instrument traffic, so query time counts towards
                    // the 250 ms. The finally block then waits only for whatever remains of it.
                    minDelay = Task.Run(async () =>
                    {
                        await Task.Delay(250);
                        return 42;
                    });
                    if (this.backgroundEnabled)
                    {
                        int chindex = -1;
                        // Change flags are cleared every pass, so only changes seen in the current
                        // pass can trigger CheckState.
                        pollChanges.Reset();
                        foreach (Channel channel in Channels)
                        {
                            chindex++;
                            // Cues run for every channel, including disabled ones, before the
                            // enabled check.
                            this.RunSequenceSteps(channel);
                            if (!runningFlag)
                                break;
                            // GetChannelEnabled returns true for a disabled channel. The body
                            // therefore runs for enabled channels, and for all channels when the
                            // instrument cannot report enablement.
                            if (!GetChannelEnabled(channel, ref errLoc, pollChanges, chindex))
                            {
                                if (!runningFlag)
                                    break;
                                GetPrimaryValue(channel, ref errLoc,pollChanges, chindex);
                                if (!runningFlag)
                                    break;
                                GetSecondaryValue(channel, ref errLoc, pollChanges, chindex);
                                if (!runningFlag)
                                    break;

                                // Only get LSR, ISR and ITR every sec or less
                                if (InstrumentSettings.CanGetLSR)
                                {
                                    // AddSeconds(-0.8) > last update means more than 0.8 s have
                                    // passed. For example, with the last read at 10.0 s, a pass at
                                    // 10.9 s compares 10.1 > 10.0 and reads, while a pass at 10.5
                                    // s compares 9.7 and skips. With 250 ms passes this gives
                                    // roughly one read a second per register.
                                    if (DateTime.Now.AddSeconds(-0.8) > channel.LsrLastUpdate)
                                    {
                                        LsrUpdate(channel, pollChanges.Channels[chindex]);
                                    }
                                }

                                if (InstrumentSettings.CanGetISR)
                                {
                                    if (DateTime.Now.AddSeconds(-0.8) > channel.IsrLastUpdate)
                                    {
                                        IsrUpdate(channel, pollChanges.Channels[chindex]);
                                    }
                                }
                                if (InstrumentSettings.CanGetITR)
                                {
                                    if (DateTime.Now.AddSeconds(-0.8) > channel.ItrLastUpdate)
                                    {
                                        ItrUpdate(channel, pollChanges.Channels[chindex]);
                                    }
                                }
                                // Events are checked only while a sequence runs and is not paused.
                                // They are compared against the values just read in this pass.
                                if (this.runningSequence && !this.pauseSequence)
                                {
                                    // The current event indices are passed by value.
                                    // HandleSequenceEvents writes the advanced index back onto the
                                    // channel itself.
                                    HandleSequenceEvents(ref pollChanges, channel, chindex, ref heartBeat, channel.PrimaryValue, channel.PrimaryEventList, channel.CurrentPrimaryEventStep, true);
                                    HandleSequenceEvents(ref pollChanges, channel, chindex, ref heartBeat, channel.SecondaryValue, channel.SecondaryEventList, channel.CurrentSecondaryEventStep, false);
                                }
                            }
                        }
                        // A stop requested during the channel loop skips the ESR read and the
                        // notifications.
                        if (!runningFlag)
                            break;
                        // One ESR read per pass, after all channels. Errors mark pollChanges.ESR.
                        this.CheckESR(pollChanges);
                        // Both branches raise the same notifications; they differ only in which
                        // thread raises them.
                        if (useThreadForProcessing)
                        {
                            new System.Threading.Thread(() =>
                            {

                                this.RaisePropertyChanged(nameof(Tick));
                                if (DateTime.Now.AddSeconds(-1) > heartBeat)
                                {
                                    heartBeat = DateTime.Now;
                                    if (pollChanges.AnyChanges)
                                    {
                                        System.Console.WriteLine("PollLoop Has Changes!");
                                        this.RaisePropertyChanged(nameof(CheckState));
                                    }
                                }
                            }).Start();
                        }
                        else
                        {
                            this.RaisePropertyChanged(nameof(Tick));
                            if (DateTime.Now.AddSeconds(-1) > heartBeat)
                            {
                                heartBeat = DateTime.Now;
                                if (pollChanges.AnyChanges)
                                {
                                    System.Console.WriteLine("PollLoop Has Changes!");
                                    this.RaisePropertyChanged(nameof(CheckState));
                                }
                            }
                        }
                    }
                }
                catch (System.InvalidOperationException ex)
                {
                    try
                    {
                        if (pastErrorMessage != ex.Message)
                        {
                            pastErrorMessage = ex.Message;
                            DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop", $"Serial Exception: {pastErrorMessage},Type: {ex.GetType()}");
                        }
                        CommsError = true;
                        // No serial port and no network client means the link was torn down, so
                        // the loop stops instead of retrying.
                        if (sp == null && client == null)
                        {
                            runningFlag = false;
                            CommsError = false;
                        }
                        else if (sp != null)
                        {
                            // Only a serial link is reopened here. If only the network client
                            // exists, nothing is attempted and the next pass retries.
                            sp.Open();
                            if (sp.IsOpen)
                            {
                                CommsError = false;
                            }
                        }
                    }
                    catch
                    {
                        Thread.Sleep(50);
                    }
                }
                catch (SocketException ex)
                {
                    try
                    {
                        if (pastErrorMessage != ex.Message)
                        {
                            pastErrorMessage = ex.Message;
                            DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop", $"Network Exception: {pastErrorMessage},Type: {ex.GetType()}");
                        }
                        CommsError = true;
                        if (client == null)
                        {
                            runningFlag = false;
                            CommsError = false;
                        }
                        else
                        {
                            client.OpenSocket(connectedPort.PortName, (connectedPort as EthernetPortInterface).PortNumber);
                        }
                    }
                    catch
                    {
                        Thread.Sleep(50);
                    }
                }
                catch (System.IO.IOException ex)
                {
                    try
                    {
                        if (pastErrorMessage != ex.Message)
                        {
                            pastErrorMessage = ex.Message;
                            DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop", $"Serial IO Exception: {pastErrorMessage},Type: {ex.GetType()}");
                        }
                        CommsError = true;
                        if (sp == null && client == null)
                        {
                            runningFlag = false;
                            CommsError = false;
                        }
                        else if (sp != null)
                        {
                            sp.Open();
                            if (sp.IsOpen)
                            {
                                CommsError = false;
                            }
                        }
                    }
                    catch
                    {
                        Thread.Sleep(50);
                    }
                }
                catch (Exception ex)
                {
                    if (pastErrorMessage != ex.Message)
                    {
                        pastErrorMessage = ex.Message;
                        DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop", $"General Exception: {pastErrorMessage},Type: {ex.GetType()}");
                    }
                    CommsError = true;
                    Thread.Sleep(50);
                }
                finally
                {
                    // The remaining delay is skipped once a stop is requested, so the thread exits
                    // promptly.
                    if (runningFlag)
                        minDelay.Wait();
                }
            }
            DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop", "loop exiting");
        }

        /// <summary>
        /// Sends every cue whose time has passed since SequenceStartTime, in list order, so a late
        /// pass can send several at once. The lock is taken per cue. A StepAction sends its command
        /// without the ESR check. A StepRepeat may restart the channel through RepeatSequence.
        /// </summary>
        private void RunSequenceSteps(Channel channel)
        {
            if (runningSequence && !pauseSequence)
            {
                // Comparing elapsed milliseconds with each cue's StepTime only works because
                // PrepareSequence sorts CueList by time.
                while (channel.CurrentSequenceStep < channel.CueList.Count &&
                       (DateTime.Now - channel.SequenceStartTime).TotalMilliseconds > channel.CueList[channel.CurrentSequenceStep].StepTime)
                {
                    lock (this.comsLock)
                    {
                        if (channel.CueList[channel.CurrentSequenceStep].GetType() == typeof(StepAction))
                        {
                            StepAction actionItem = (StepAction)channel.CueList[channel.CurrentSequenceStep];
                            DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop",
                                string.Format("Send Sequence Cue {0} Command: {1} Step {2} DueAt {3}", connectedPort.PortName, actionItem.StepCommand, channel.CurrentSequenceStep, channel.SequenceStartTime.AddMilliseconds(actionItem.StepTime).ToString("dd-MMM-yy HH:mm:ss.fff")));
                            this.SendCommandNoLock(actionItem.StepCommand,false);
                        }
                        else if (channel.CueList[channel.CurrentSequenceStep].GetType() == typeof(StepRepeat))
                        {
                            StepRepeat repeat = (StepRepeat)channel.CueList[channel.CurrentSequenceStep];
                            RepeatSequence(repeat, channel);
                        }
                        // The index always advances past the step just handled. After a repeat
                        // jump it moves on from the step JumpToTime selected.
                        channel.CurrentSequenceStep++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if channel not enabled
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="errLoc"></param>
        /// <returns></returns>
        private bool GetChannelEnabled(Channel channel, ref int errLoc, PollChanges pollChanges, int chIndex)
        {
            // The channel counts as enabled when the instrument cannot report enablement. After a
            // successful query the first number in the reply decides: non-zero means enabled. An
            // unparsable reply leaves the stored state unchanged. A reply at all clears
            // CommsError.
            lock (this.comsLock)
            {
                if (InstrumentSettings.CanGetChannelEnabled)
                {
                    string command;
                    if (InstrumentSettings.SendChannel)
                    {
                        errLoc = 1;
                        command = string.Format(InstrumentSettings.GetChannelEnabled, channel.Number);
                        errLoc = 2;
                    }
                    else
                    {
                        errLoc = 3;
                        command = InstrumentSettings.GetChannelEnabled;
                        errLoc = 4;
                    }
                    var reply = SendQuery(command, false);
                    CommsError = false;
                    errLoc = 5;
                    DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop", connectedPort.PortName + " Channel Enabled : " + reply);
                    reply = System.Text.RegularExpressions.Regex.Match(reply, @"[+-]?([0-9]*[.])?[0-9]+").Value;
                    if (int.TryParse(reply, out int result))
                    {
                        if (channel.IsEnabled != (result != 0))
                        {
                            channel.IsEnabled = result != 0;
                            // When the selected channel's enabled state flips, selection moves to
                            // the first enabled channel; for example, if only index 0 is enabled
                            // it becomes channel 1. The cast binds before the +1, and enum plus
                            // int stays a ChannelNumber. If no channel is enabled, the selection
                            // is left as it is.
                            if((int)SelectedChannel == channel.Number)
                            {
                                for (int j = 0; j < Channels.Count; j++)
                                {
                                    if (Channels[j].IsEnabled)
                                    {
                                        SelectedChannel = (ChannelNumber)j + 1;
                                        break;
                                    }
                                }
                            }
                            RaisePropertyChanged(nameof(UpdateEnabledFlag));
                            pollChanges.Channels[chIndex].Enabled = true;
                        }
                    }
                    if (!channel.IsEnabled)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the primary measurement for one channel and hands the reply to
        /// ProcessPrimaryValue. The query is built from GetPrimaryValue with the channel number
        /// when SendChannel is set. An optional stop command is written afterwards without reading
        /// a reply.
        /// </summary>
        private void GetPrimaryValue(Channel channel, ref int errLoc, PollChanges pollChanges, int chIndex)
        {
            string reply;
            string command = "";
            lock (this.comsLock)
            {
                if (InstrumentSettings.SendChannel)
                {
                    errLoc = 1;
                    command = string.Format(InstrumentSettings.GetPrimaryValue, channel.Number);
                    errLoc = 2;
                }
                else
                {
                    errLoc = 3;
                    command = InstrumentSettings.GetPrimaryValue;
                    errLoc = 4;
                }
                // In send-once mode the instrument is expected to keep sending readings, so a line
                // is read first without sending anything. Only a read timeout falls back to
                // sending the query.
                if (!InstrumentSettings.GetPrimaryValueSendOnce)
                {
                    reply = SendQuery(command, false);
                }
                else
                {
                    try
                    {
                        // comsLock is already held here. Because lock is re-entrant, the nested
                        // lock in ReadToLocked does not block.
                        reply = this.ReadToLocked("\r\n");
                    }
                    catch (TimeoutException)
                    {
                        reply = SendQuery(command, false);
                    }
                }
                if (InstrumentSettings.GetPrimaryValueStopCommand != "")
                {
                    if (InstrumentSettings.SendChannel)
                    {
                        errLoc = 1;
                        command = string.Format(InstrumentSettings.GetPrimaryValueStopCommand, channel.Number);
                        errLoc = 2;
                    }
                    else
                    {
                        errLoc = 3;
                        command = InstrumentSettings.GetPrimaryValueStopCommand;
                        errLoc = 4;
                    }
                    this.WriteLine(command);
                }

                // Reaching this point means the exchange completed, so a previous comms error is
                // cleared.
                CommsError = false;
                errLoc = 5;
                DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop", connectedPort.PortName + " 1st : " + reply);
                if (useThreadForProcessing)
                {
                    new System.Threading.Thread(() =>
                    {

                        if (ProcessPrimaryValue(reply, chIndex, pollChanges, channel, InstrumentSettings))
                        {
                            RaisePropertyChanged(nameof(UpdateUnits));
                        }
                    }).Start();
                }
                else
                {
                    if (ProcessPrimaryValue(reply, chIndex, pollChanges, channel, InstrumentSettings))
                    {
                        RaisePropertyChanged(nameof(UpdateUnits));
                    }
                }
            }
        }

        /// <summary>
        /// Static, so it works only on the values passed in. The reply is trimmed and split into
        /// value and units. Units are replaced when the instrument reports different ones, and
        /// trailing text is optionally stripped to the first number. Only a successful parse
        /// updates PrimaryValue and records whether it changed. Returns true only when the units
        /// changed.
        /// </summary>
        public static bool ProcessPrimaryValue(string reply, int chIndex, PollChanges pollChanges, Channel channel, GenericInstrument instrumentSettings)
        {
            bool unitsChanged = false;
            string unitString = "";
            reply = reply.Trim();
            reply = SplitValueAndUnits(reply, ref unitString, instrumentSettings);
            if (instrumentSettings.GetHasUnits && unitString != channel.PrimaryUnits)
            {
                unitsChanged = true;
                channel.PrimaryUnits = unitString;
            }
            if (instrumentSettings.GetPrimaryRemoveText)
            {
                // Keeps the first signed decimal or exponent number. For example, "12.50 VDC"
                // becomes "12.50".
                reply = System.Text.RegularExpressions.Regex.Match(reply, @"[-+]?[0-9]*\.?[0-9]+([eE][-+]?[0-9]+)?").Value;
            }
            if (double.TryParse(reply, out double result))
            {
                pollChanges.Channels[chIndex].PrimaryValue = channel.PrimaryValue != result;
                channel.PrimaryValue = result;
            }
            return unitsChanged;
        }

        /// <summary>
        /// Skipped entirely when no secondary read command is configured. Unlike the primary read,
        /// there is no send-once mode, so every poll sends the query.
        /// </summary>
        private void GetSecondaryValue(Channel channel, ref int errLoc, PollChanges pollChanges, int chIndex)
        {
            string reply;
            if (InstrumentSettings.GetSecondaryValue != "")
            {
                lock (this.comsLock)
                {
                    string command = "";
                    if (InstrumentSettings.SendChannel)
                    {
                        errLoc = 6;
                        command = string.Format(InstrumentSettings.GetSecondaryValue, channel.Number);
                        errLoc = 7;
                    }
                    else
                    {
                        errLoc = 8;
                        command = InstrumentSettings.GetSecondaryValue;
                        errLoc = 9;
                    }
                    reply = SendQuery(command, false);
                    errLoc = 10;
                    if (InstrumentSettings.GetSecondaryValueStopCommand != "")
                    {
                        if (InstrumentSettings.SendChannel)
                        {
                            errLoc = 1;
                            command = string.Format(InstrumentSettings.GetSecondaryValueStopCommand, channel.Number);
                            errLoc = 2;
                        }
                        else
                        {
                            errLoc = 3;
                            command = InstrumentSettings.GetSecondaryValueStopCommand;
                            errLoc = 4;
                        }
                        this.WriteLine(command);
                    }
                    DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop", connectedPort.PortName + " 2nd : " + reply);
                    if (useThreadForProcessing)
                    {
                        new System.Threading.Thread(() =>
                        {
                            if (ProcessSecondaryValue(reply, chIndex, pollChanges, channel, InstrumentSettings))
                            {
                                RaisePropertyChanged(nameof(UpdateUnits));
                            }
                        }).Start();
                    }
                    else
                    {
                        if (ProcessSecondaryValue(reply, chIndex, pollChanges, channel, InstrumentSettings))
                        {
                            RaisePropertyChanged(nameof(UpdateUnits));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like ProcessPrimaryValue, but with the secondary units, text-stripping option and
        /// value.
        /// </summary>
        public static bool ProcessSecondaryValue(string reply, int chIndex, PollChanges pollChanges, Channel channel, GenericInstrument instrumentSettings)
        {
            bool unitsChanged = false;
            string unitString = "";
            reply = reply.Trim();
            reply = SplitValueAndUnits(reply, ref unitString, instrumentSettings);
            if (instrumentSettings.GetHasUnits && unitString != channel.SecondaryUnits)
            {
                unitsChanged = true;
                channel.SecondaryUnits = unitString;
            }
            if (instrumentSettings.GetSecondaryRemoveText)
            {
                reply = System.Text.RegularExpressions.Regex.Match(reply, @"[-+]?[0-9]*\.?[0-9]+([eE][-+]?[0-9]+)?").Value;
            }
            if (double.TryParse(reply, out double result))
            {
                pollChanges.Channels[chIndex].SecondaryValue = channel.SecondaryValue != result;
                channel.SecondaryValue = result;
            }
            return unitsChanged;
        }

        /// <summary>
        /// Returns the reply unchanged unless the settings say replies carry units. SplitBefore and
        /// SplitAfter both split on GetUnitsDelimiter and take the first field as units and the
        /// second as the value; for example, with a space delimiter, "VDC 1.234" gives unit "VDC"
        /// and value "1.234". With fewer than two fields nothing is split, and unitString stays as
        /// passed in. After takes the leading number as the value and the remainder as units; for
        /// example, "1.5E-3A" gives "1.5E-3" and "A".
        /// </summary>
        private static string SplitValueAndUnits(string reply, ref string unitString, GenericInstrument instrumentSettings)
        {
            string value = reply;
            if(instrumentSettings.GetHasUnits)
            {
                switch (instrumentSettings.GetUnitsType)
                {
                    case GetUnitsType.SplitBefore:
                        {
                            string[] vals = reply.Split(new string[] { instrumentSettings.GetUnitsDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                            if (vals.Length >= 2)
                            {
                                unitString = vals[0];
                                value = vals[1];
                            }
                        }
                        break;
                    case GetUnitsType.SplitAfter:
                        {
                            string[] vals = reply.Split(new string[] { instrumentSettings.GetUnitsDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                            if (vals.Length >= 2)
                            {
                                unitString = vals[0];
                                value = vals[1];
                            }
                        }
                        break;
                    case GetUnitsType.After:
                        {
                            value = System.Text.RegularExpressions.Regex.Match(reply, @"[-+]?[0-9]*\.?[0-9]+([eE][-+]?[0-9]+)?").Value;
                            unitString = reply.Substring(value.Length);
                        }
                        break;
                    default:
                        break;
                }
            }
            return value;
        }

        /// <summary>
        /// The poll-time ESR read passes no last command, so it updates the error flags without
        /// logging. Either error bit marks pollChanges.ESR for this pass.
        /// </summary>
        private void CheckESR(PollChanges pollChanges)
        {
            lock (this.comsLock)
            {
                if (InstrumentSettings.CanGetESR)
                {
                    ESRStatus esr = this.ESRUpdateNoLock("");
                    if (esr != null)
                    {
                        if (esr.CmdError || esr.CmdExecutionError)
                            pollChanges.ESR = true;
                    }
                }
            }
        }
        //Last Status Register
		private void LsrUpdate(Channel channel, ChannelChanges channelChanges)
        {
            // Reads a channel's status register and maps it to channel flags through the masks in
            // the settings. A flag is true when any of its mask bits are set; for example, LSR 5
            // with CVMask 1 gives 5 & 1 = 1, so IsCV is true. Each changed flag is recorded in
            // channelChanges before it is assigned. Any PropertyChanged that Channel raises for
            // these flags reaches Channel_PropertyChanged.
            if (InstrumentSettings.LSRChannels != "")
            {
                // A non-empty LSRChannels limits which channels are read, by substring match on
                // the channel number. For example, "13" allows channels 1 and 3.
                if (!InstrumentSettings.LSRChannels.Contains(channel.Number.ToString()))
                {
                    return;
                }
            }
            lock (this.comsLock)
            {
                // The timestamp is set before the query, so a failed read still waits the full 0.8
                // s before the next attempt.
                channel.LsrLastUpdate = DateTime.Now;
                string command;
                if (InstrumentSettings.SendChannel)
                    command = string.Format(InstrumentSettings.GetLSR, channel.Number);
                else
                    command = InstrumentSettings.GetLSR;
                string reply = SendQuery(command,false);

                DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop", connectedPort.PortName + " LSR : " + reply);
                if (useThreadForProcessing)
                {
                    new System.Threading.Thread(() =>
                    {
                        reply = System.Text.RegularExpressions.Regex.Match(reply, @"[+-]?([0-9]*[.])?[0-9]+").Value;
                        if (int.TryParse(reply, out int LSR))
                        {
                            // Each comparison checks the stored flag against the freshly decoded
                            // bit, and only a difference marks the change.
                            if (channel.IsCV != (LSR & InstrumentSettings.CVMask) > 0)
                                channelChanges.IsCV = true;
                            if (channel.IsCC != (LSR & InstrumentSettings.CCMask) > 0)
                                channelChanges.IsCC = true;
                            if (channel.IsCP != (LSR & InstrumentSettings.CPMask) > 0)
                                channelChanges.IsCP = true;
                            if (channel.IsOVP != (LSR & InstrumentSettings.OVPMask) > 0)
                                channelChanges.IsOVP = true;
                            if (channel.IsOCP != (LSR & InstrumentSettings.OCPMask) > 0)
                                channelChanges.IsOCP = true;
                            if (channel.IsOTP != (LSR & InstrumentSettings.OTPMask) > 0)
                                channelChanges.IsOTP = true;
                            if (channel.IsSenseTrip != (LSR & InstrumentSettings.SenseTripMask) > 0)
                                channelChanges.IsSenseTrip = true;
                            if (channel.IsTripLink != (LSR & InstrumentSettings.TripLinkMask) > 0)
                                channelChanges.IsTripLink = true;
                            if (channel.IsTrip != (LSR & InstrumentSettings.TripMask) > 0)
                                channelChanges.IsTrip = true;
                            channel.IsCV = (LSR & InstrumentSettings.CVMask) > 0;
                            channel.IsCC = (LSR & InstrumentSettings.CCMask) > 0;
                            channel.IsCP = (LSR & InstrumentSettings.CPMask) > 0;
                            channel.IsOVP = (LSR & InstrumentSettings.OVPMask) > 0;
                            channel.IsOCP = (LSR & InstrumentSettings.OCPMask) > 0;
                            channel.IsOTP = (LSR & InstrumentSettings.OTPMask) > 0;
                            channel.IsSenseTrip = (LSR & InstrumentSettings.SenseTripMask) > 0;
                            channel.IsTripLink = (LSR & InstrumentSettings.TripLinkMask) > 0;
                            channel.IsTrip = (LSR & InstrumentSettings.TripMask) > 0;
                        }
                    }).Start();
                }
                else
                {

                    reply = System.Text.RegularExpressions.Regex.Match(reply, @"[+-]?([0-9]*[.])?[0-9]+").Value;
                    if (int.TryParse(reply, out int LSR))
                    {
                        if (channel.IsCV != (LSR & InstrumentSettings.CVMask) > 0)
                            channelChanges.IsCV = true;
                        if (channel.IsCC != (LSR & InstrumentSettings.CCMask) > 0)
                            channelChanges.IsCC = true;
                        if (channel.IsCP != (LSR & InstrumentSettings.CPMask) > 0)
                            channelChanges.IsCP = true;
                        if (channel.IsOVP != (LSR & InstrumentSettings.OVPMask) > 0)
                            channelChanges.IsOVP = true;
                        if (channel.IsOCP != (LSR & InstrumentSettings.OCPMask) > 0)
                            channelChanges.IsOCP = true;
                        if (channel.IsOTP != (LSR & InstrumentSettings.OTPMask) > 0)
                            channelChanges.IsOTP = true;
                        if (channel.IsSenseTrip != (LSR & InstrumentSettings.SenseTripMask) > 0)
                            channelChanges.IsSenseTrip = true;
                        if (channel.IsTripLink != (LSR & InstrumentSettings.TripLinkMask) > 0)
                            channelChanges.IsTripLink = true;
                        if (channel.IsTrip != (LSR & InstrumentSettings.TripMask) > 0)
                            channelChanges.IsTrip = true;
                        channel.IsCV = (LSR & InstrumentSettings.CVMask) > 0;
                        channel.IsCC = (LSR & InstrumentSettings.CCMask) > 0;
                        channel.IsCP = (LSR & InstrumentSettings.CPMask) > 0;
                        channel.IsOVP = (LSR & InstrumentSettings.OVPMask) > 0;
                        channel.IsOCP = (LSR & InstrumentSettings.OCPMask) > 0;
                        channel.IsOTP = (LSR & InstrumentSettings.OTPMask) > 0;
                        channel.IsSenseTrip = (LSR & InstrumentSettings.SenseTripMask) > 0;
                        channel.IsTripLink = (LSR & InstrumentSettings.TripLinkMask) > 0;
                        channel.IsTrip = (LSR & InstrumentSettings.TripMask) > 0;
                    }
                }
            }
        }
        private void IsrUpdate(Channel channel, ChannelChanges channelChanges)
        {
            lock (this.comsLock)
            {
                // Reads the input status register for every channel, with no channel filter. It
                // sets the input-disabled, saturated, limiting, drop-out, power-warning and fault
                // flags from their masks.
                channel.IsrLastUpdate = DateTime.Now;
                string command;
                if (InstrumentSettings.SendChannel)
                    command = string.Format(InstrumentSettings.GetISR, channel.Number);
                else
                    command = InstrumentSettings.GetISR;
                string reply = SendQuery(command, false);

                DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop", connectedPort.PortName + " ISR : " + reply);
                if (useThreadForProcessing)
                {
                    new System.Threading.Thread(() =>
                    {
                        reply = System.Text.RegularExpressions.Regex.Match(reply, @"[+-]?([0-9]*[.])?[0-9]+").Value;
                        if (int.TryParse(reply, out int ISR))
                        {
                            if (channel.IsInputDisabled != (ISR & InstrumentSettings.InputDisabledMask) > 0)
                                channelChanges.IsInputDisabled = true;
                            channel.IsInputDisabled = (ISR & InstrumentSettings.InputDisabledMask) > 0;
                            if (channel.IsInputSaturated != (ISR & InstrumentSettings.InputSaturatedMask) > 0)
                                channelChanges.IsInputSaturated = true;
                            channel.IsInputSaturated = (ISR & InstrumentSettings.InputSaturatedMask) > 0;
                            if (channel.IsInputLimiting != (ISR & InstrumentSettings.InputLimitingMask) > 0)
                                channelChanges.IsInputLimiting = true;
                            channel.IsInputLimiting = (ISR & InstrumentSettings.InputLimitingMask) > 0;
                            if (channel.IsDropOut != (ISR & InstrumentSettings.DropOutMask) > 0)
                                channelChanges.IsDropOut = true;
                            channel.IsDropOut = (ISR & InstrumentSettings.DropOutMask) > 0;
                            if (channel.IsDropOut != (ISR & InstrumentSettings.DropOutMask) > 0)
                                channelChanges.IsDropOut = true;
                            channel.IsPower600WWarning = (ISR & InstrumentSettings.Power600WWarningMask) > 0;
                            if (channel.IsPower600WWarning != (ISR & InstrumentSettings.Power600WWarningMask) > 0)
                                channelChanges.IsPower600WWarning = true;
                            channel.IsFault = (ISR & InstrumentSettings.FaultMask) > 0;
                        }
                    }
                    ).Start();
                }
                else
                {
                    reply = System.Text.RegularExpressions.Regex.Match(reply, @"[+-]?([0-9]*[.])?[0-9]+").Value;
                    if (int.TryParse(reply, out int ISR))
                    {
                        // In this inline branch every comparison is made against the old flag
                        // values before any flag is assigned below.
                        if (channel.IsInputDisabled != (ISR & InstrumentSettings.InputDisabledMask) > 0)
                            channelChanges.IsInputDisabled = true;
                        if (channel.IsInputSaturated != (ISR & InstrumentSettings.InputSaturatedMask) > 0)
                            channelChanges.IsInputSaturated = true;
                        if (channel.IsInputLimiting != (ISR & InstrumentSettings.InputLimitingMask) > 0)
                            channelChanges.IsInputLimiting = true;
                        if (channel.IsDropOut != (ISR & InstrumentSettings.DropOutMask) > 0)
                            channelChanges.IsDropOut = true;
                        if (channel.IsDropOut != (ISR & InstrumentSettings.DropOutMask) > 0)
                            channelChanges.IsDropOut = true;
                        if (channel.IsPower600WWarning != (ISR & InstrumentSettings.Power600WWarningMask) > 0)
                            channelChanges.IsPower600WWarning = true;
                        channel.IsInputDisabled = (ISR & InstrumentSettings.InputDisabledMask) > 0;
                        channel.IsInputSaturated = (ISR & InstrumentSettings.InputSaturatedMask) > 0;
                        channel.IsInputLimiting = (ISR & InstrumentSettings.InputLimitingMask) > 0;
                        channel.IsDropOut = (ISR & InstrumentSettings.DropOutMask) > 0;
                        channel.IsPower600WWarning = (ISR & InstrumentSettings.Power600WWarningMask) > 0;
                        channel.IsFault = (ISR & InstrumentSettings.FaultMask) > 0;
                    }
                }
            }
        }
        /// <summary>
        /// Reads the trip register, which shares the OVP, OCP and Trip flags with the LSR. On
        /// instruments that support both, the poll loop runs this after LsrUpdate, so its values
        /// win for that pass.
        /// </summary>
        private void ItrUpdate(Channel channel, ChannelChanges channelChanges)
        {
            lock (this.comsLock)
            {
                channel.ItrLastUpdate = DateTime.Now;
                string command;
                if (InstrumentSettings.SendChannel)
                    command = string.Format(InstrumentSettings.GetITR, channel.Number);
                else
                    command = InstrumentSettings.GetITR;
                string reply = SendQuery(command, false);

                DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop", connectedPort.PortName + " ITR : " + reply);
                if (useThreadForProcessing)
                {
                    new System.Threading.Thread(() =>
                    {
                        reply = System.Text.RegularExpressions.Regex.Match(reply, @"[+-]?([0-9]*[.])?[0-9]+").Value;
                        if (int.TryParse(reply, out int ITR))
                        {
                            if (channel.IsOVP != (ITR & InstrumentSettings.OVPMask) > 0)
                                channelChanges.IsOVP = true;
                            if (channel.IsOCP != (ITR & InstrumentSettings.OCPMask) > 0)
                                channelChanges.IsOCP = true;
                            if (channel.IsOPP != (ITR & InstrumentSettings.OPPMask) > 0)
                                channelChanges.IsOPP = true;
                            if (channel.IsTrip != (ITR & InstrumentSettings.TripMask) > 0)
                                channelChanges.IsTrip = true;
                            channel.IsOVP = (ITR & InstrumentSettings.OVPMask) > 0;
                            channel.IsOCP = (ITR & InstrumentSettings.OCPMask) > 0;
                            channel.IsOPP = (ITR & InstrumentSettings.OPPMask) > 0;
                            channel.IsTrip = (ITR & InstrumentSettings.TripMask) > 0;
                        }
                    }).Start();
                }
                else
                {
                    reply = System.Text.RegularExpressions.Regex.Match(reply, @"[+-]?([0-9]*[.])?[0-9]+").Value;
                    if (int.TryParse(reply, out int ITR))
                    {
                        if (channel.IsOVP != (ITR & InstrumentSettings.OVPMask) > 0)
                            channelChanges.IsOVP = true;
                        if (channel.IsOCP != (ITR & InstrumentSettings.OCPMask) > 0)
                            channelChanges.IsOCP = true;
                        if (channel.IsOPP != (ITR & InstrumentSettings.OPPMask) > 0)
                            channelChanges.IsOPP = true;
                        if (channel.IsTrip != (ITR & InstrumentSettings.TripMask) > 0)
                            channelChanges.IsTrip = true;
                        channel.IsOVP = (ITR & InstrumentSettings.OVPMask) > 0;
                        channel.IsOCP = (ITR & InstrumentSettings.OCPMask) > 0;
                        channel.IsOPP = (ITR & InstrumentSettings.OPPMask) > 0;
                        channel.IsTrip = (ITR & InstrumentSettings.TripMask) > 0;
                    }
                }
            }
        }
        internal void CheckInstrument()
        {
            // Does nothing while CommsError is set. For each enabled channel it reads output
            // state, both set points and both unit strings. Only output-state and primary
            // set-point changes decide whether UpdateSelected is raised. Each query takes the lock
            // on its own, so poll traffic can interleave between them.
            var required = false;
            if (CommsError)
                return;
            for (int channelNo = 1; channelNo <= Channels.Count; channelNo++)
                if (Channels[channelNo - 1].IsEnabled)
                {
                    var changed = false;
                    QueryChannelIsOn(channelNo, null, ref changed);
                    required |= changed;
                    changed = false;
                    QuerySetPrimary(channelNo, ref changed);
                    required |= changed;
                    changed = false;
                    QuerySetSecondary(channelNo, ref changed);
                    QueryPrimaryUnits(channelNo, ref changed);
                    QuerySecondaryUnits(channelNo, ref changed);
                }
            if (required)
            {
                RaisePropertyChanged(nameof(UpdateSelected));
            }
        }

        /// <summary>
        /// Pauses or resumes instrument traffic in the poll loop without stopping the thread.
        /// </summary>
        internal void BackgroundEnabled(bool enabled)
        {
            this.backgroundEnabled = enabled;
        }

        /// <summary>
        /// This method and the step-editing methods below take a 0-based channel index, unlike the
        /// 1-based channel numbers used by the value getters above.
        /// </summary>
        public int GetSequenceRepeatCount(int selectedChannel)
        {
            if (selectedChannel >= 0 && selectedChannel < Channels.Count)
                return Channels[selectedChannel].SequenceRepeatCount;
            return 0;
        }

        /// <summary>
        /// Returns 0 whether or not the index was valid.
        /// </summary>
        public int SetSequenceRepeatCount(int selectedChannel, int repeatCount)
        {
            if (selectedChannel >= 0 && selectedChannel < Channels.Count)
                Channels[selectedChannel].SequenceRepeatCount = repeatCount;
            return 0;
        }

        /// <summary>
        /// Checks every SequenceParameterType list of the channel and returns true as soon as one
        /// has a step.
        /// </summary>
        public bool ChannelHasSteps(int selectedChannel)
        {
            if (selectedChannel >= 0 && selectedChannel < Channels.Count)
            {
                foreach (SequenceParameterType channelOutputType in Enum.GetValues(typeof(SequenceParameterType)))
                {
                    if (Channels[selectedChannel].GetSteps(channelOutputType).Count > 0)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns a new collection holding the channel's steps, so changing the returned
        /// collection does not alter the channel. An invalid index returns null.
        /// </summary>
        public ObservableCollection<StepBase> GetSteps(int selectedChannel, SequenceParameterType selectedMeasurement)
        {
            if (selectedChannel >= 0 && selectedChannel < Channels.Count)
            {
                return new ObservableCollection<StepBase>(Channels[selectedChannel].GetSteps(selectedMeasurement));
            }
            return null;
        }

        /// <summary>
        /// The index is not range-checked here; the channel decides where the step goes and returns
        /// its position.
        /// </summary>
        public int AddStep(int selectedChannel, SequenceParameterType selectedMeasurement, StepBase stepParams, int selectedStep)
        {
            int stepIndex = Channels[selectedChannel].AddStep(selectedMeasurement, stepParams, selectedStep);
            RaisePropertyChanged(nameof(NewStepFlag));
            return stepIndex;
        }

        /// <summary>
        /// Lets outside code force listeners to reload the step lists.
        /// </summary>
        public void SendNewStepFlag()
        {
            RaisePropertyChanged(nameof(NewStepFlag));
        }

        public void ClearAllChannelSteps()
        {

            // Clears every channel's steps and raises a single NewStepFlag.
            foreach(var chan in Channels)
            {
                chan.ClearAllSteps();
            }
            RaisePropertyChanged(nameof(NewStepFlag));
        }

        /// <summary>
        /// Edits a step
        /// </summary>
        /// <param name="selectedChannel">The index of the selected channel</param>
        /// <param name="sequenceParameter">The sequence type, primary, secondary, event primary or event secondary</param>
        /// <param name="stepParams">the new step definition</param>
        /// <param name="selectedStep">the index of the step to update</param>
        public void EditStep(int selectedChannel, SequenceParameterType sequenceParameter, StepBase stepParams, int selectedStep)
        {
            // NewStepFlag is raised even when the index is out of range and nothing was edited.
            if (selectedChannel >= 0 && selectedChannel < Channels.Count)
            {
                Channels[selectedChannel].EditStep(sequenceParameter, stepParams, selectedStep);
            }
            RaisePropertyChanged(nameof(NewStepFlag));
        }
        /// <summary>
        /// Removes a step
        /// </summary>
        /// <param name="selectedChannel">The index of the selected channel</param>
        /// <param name="sequenceParameter">The sequence type, primary, secondary, event primary or event secondary</param>
        /// <param name="selectedStep">the index of the step to delete</param>
        public void DeleteStep(int selectedChannel, SequenceParameterType sequenceParameter, int selectedStep)
        {
            // Like EditStep, it announces NewStepFlag whether or not a step was removed.
            if (selectedChannel >= 0 && selectedChannel < Channels.Count)
            {
                Channels[selectedChannel].DeleteStep(sequenceParameter, selectedStep);
            }
            RaisePropertyChanged(nameof(NewStepFlag));
        }
        /// <summary>
        /// Checks if the step can safely be removed from the list without impacting any other steps
        /// </summary>
        /// <param name="selectedChannel">The index of the selected channel</param>
        /// <param name="sequenceParameter">The sequence type, primary, secondary, event primary or event secondary</param>
        /// <param name="selectedStep">the index of the step to check</param>
        /// <returns>true if it can be removed</returns>
        public bool CanDeleteStep(int selectedChannel, SequenceParameterType sequenceParameter, int selectedStep, ref string referencedSteps)
        {
            // An out-of-range channel index returns false, and referencedSteps is left as passed
            // in.
            if (selectedChannel >= 0 && selectedChannel < Channels.Count)
            {
                return Channels[selectedChannel].CanDeleteStep(sequenceParameter, selectedStep, ref referencedSteps);
            }
            return false;
        }

        public void SaveSequence(string fileName, int selectedChannel, SequenceParameterType sequenceParameter)
        {
            if (selectedChannel >= 0 && selectedChannel < Channels.Count)
            {
                Channels[selectedChannel].SaveSequence(fileName, sequenceParameter);
            }
        }

        /// <summary>
        /// NewStepFlag is raised only when the index is valid and the file was loaded into the
        /// channel.
        /// </summary>
        public void OpenSequence(string fileName, int selectedChannel, bool append)
        {
            if (selectedChannel >= 0 && selectedChannel < Channels.Count)
            {
                Channels[selectedChannel].OpenSequence(fileName, append);
                RaisePropertyChanged(nameof(NewStepFlag));
            }
        }
        /// <summary>
        /// Unlike ClearAllChannelSteps, this clears one channel and raises no NewStepFlag.
        /// </summary>
        public void ClearChannelSteps(int selectedChannel)
        {
            if (selectedChannel >= 0 && selectedChannel < Channels.Count)
            {
                Channels[selectedChannel].ClearAllSteps();

            }
        }
        public void ClearSteps(int selectedChannel, SequenceParameterType selectedMeasurement)
        {
            if (selectedChannel >= 0 && selectedChannel < Channels.Count)
            {
                Channels[selectedChannel].ClearSteps(selectedMeasurement);
            }
        }

        private void HandleSequenceEvents(ref PollChanges pollChanges, Channel channel, int chIndex, ref DateTime heartBeat, double value, System.Collections.Generic.List<Step> stepEvents, int currentEventStep, bool primary)
        {
            // Evaluates the event in effect at the current sequence time against a freshly read
            // value, and fires its action when the condition holds. The index is advanced past
            // every event whose time has passed and stored back on the channel. The most recently
            // passed event is then used. For example, with events at 0, 100 and 200 ms and 150 ms
            // elapsed, the index becomes 2 and the 100 ms event is checked.
            if (stepEvents.Count > 0)
            {
                while (currentEventStep < stepEvents.Count &&
                       (DateTime.Now - channel.SequenceStartTime).TotalMilliseconds > stepEvents[currentEventStep].StepTime)
                {
                    currentEventStep++;
                }
                if (primary)
                    channel.CurrentPrimaryEventStep = currentEventStep;
                else
                    channel.CurrentSecondaryEventStep = currentEventStep;
                // Stepping back one selects the last event already passed. Before any event has
                // passed, index 0 is kept, so the first event is checked early. After all have
                // passed, the last event keeps being checked on every pass.
                int useStep = currentEventStep;
                if (useStep > 0)
                {
                    useStep--;
                }
                if (useStep < stepEvents.Count)
                {
                    bool conditionMet = false;
                    if (stepEvents[useStep].GetType() == typeof(StepEvent))
                    {
                        StepEvent eventItem = (StepEvent)stepEvents[useStep];
                        switch (eventItem.SelectedCondition)
                        {
                            case EventCondition.LessThan:
                                conditionMet = value < eventItem.Threshold;
                                if (conditionMet)
                                    DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "HandleSequenceEvents", string.Format("LessThan : {0} < {1}", value, eventItem.Threshold));
                                break;
                            case EventCondition.LessThanOrEqual:
                                conditionMet = value <= eventItem.Threshold;
                                if (conditionMet)
                                    DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "HandleSequenceEvents", string.Format("LessThanOrEqual : {0} <= {1}", value, eventItem.Threshold));
                                break;
                            case EventCondition.GreaterThan:
                                conditionMet = value > eventItem.Threshold;
                                if (conditionMet)
                                    DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "HandleSequenceEvents", string.Format("GreaterThan : {0} > {1}", value, eventItem.Threshold));
                                break;
                            case EventCondition.GreaterThanOrEqual:
                                conditionMet = value >= eventItem.Threshold;
                                if (conditionMet)
                                    DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "HandleSequenceEvents", string.Format("GreaterThanOrEqual : {0} >= {1}", value, eventItem.Threshold));
                                break;
                            case EventCondition.EqualTo:
                                conditionMet = value == eventItem.Threshold;
                                if (conditionMet)
                                    DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "HandleSequenceEvents", string.Format("EqualTo : {0} == {1}", value, eventItem.Threshold));
                                break;
                            default:
                                break;
                        }
                        if (conditionMet)
                        {
                            switch (eventItem.SelectedAction)
                            {
                                case EventAction.TurnOffChannel:
                                    // SetChannelIsOn returns true only when the read-back state
                                    // changed, and only then is the output change recorded.
                                    if (SetChannelIsOn(channel.Number, false))
                                    {
                                        pollChanges.Channels[chIndex].IsOn = true;
                                    }
                                    DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "HandleSequenceEvents", $"TurnOffChannel : {chIndex}");
                                    break;
                                case EventAction.TurnOffThisInstrument:
                                    var ich = 0;
                                    foreach (Channel ch in Channels)
                                    {
                                        if (SetChannelIsOn(ch.Number, false))
                                        {
                                            pollChanges.Channels[ich].IsOn = true;
                                        }
                                        ich++;
                                    }
                                    DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "HandleSequenceEvents", "TurnOffThisInstrument");
                                    break;
                                case EventAction.JumpToStep:
                                    // The event's JumpToTime is the millisecond offset that
                                    // PrepareSequence computed from the target step number.
                                    this.JumpToTime(channel, eventItem.JumpToTime, eventItem.JumpChannels);
                                    DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "HandleSequenceEvents", string.Format("JumpToStep,Current Step:{0},Current Step Time:{1}", useStep, stepEvents[useStep].StepTime));
                                    break;
                                // These two actions reach beyond this instrument, so they only
                                // raise signals and leave the work to the owner.
                                case EventAction.TurnOffAll:
                                    this.RaisePropertyChanged(nameof(SequenceTurnOffAll));
                                    break;
                                case EventAction.StopSequence:
                                    this.RaisePropertyChanged(nameof(SequenceStopAll));
                                    break;
                                default:
                                    break;
                            }
                            // Resetting heartBeat after any fired action postpones the next
                            // CheckState by up to a second.
                            heartBeat = DateTime.Now;
                        }
                    }
                    else if (stepEvents[useStep].GetType() == typeof(StepRepeat))
                    {
                        // A repeat marker placed in an event list by PrepareSequence is handled
                        // here rather than in RunSequenceSteps.
                        StepRepeat repeat = (StepRepeat)stepEvents[useStep];
                        RepeatSequence(repeat, channel);
                    }
                }
            }
        }

        private void RepeatSequence(StepRepeat repeat, Channel channel)
        {
            // StepRepeat.Repeat decides whether another round remains. When it does, only this
            // channel restarts from time 0.
            if (repeat.Repeat())
            {
                this.JumpToTime(channel, 0, JumpChannels.ThisChannel);
                DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "RepeatSequence", string.Format("Repeat Sequence {0} Repeat No: {1} of {2} Step {3}", connectedPort.PortName, repeat.ActiveRepeatCount, repeat.RepeatCount, channel.CurrentSequenceStep));
            }
        }

        private void JumpToTime(Channel channel, double jumpToTime_ms, JumpChannels channelsAffected)
        {
            // All three indices are set to the step in effect at the target time, using FindStep
            // on each list.
            int primaryStep = this.FindStep(channel.PrimaryEventList, jumpToTime_ms);
            channel.CurrentPrimaryEventStep = primaryStep;
            int secondaryStep = this.FindStep(channel.SecondaryEventList, jumpToTime_ms);
            channel.CurrentSecondaryEventStep = secondaryStep;
            int seqStep = this.FindStep(channel.CueList, jumpToTime_ms);
            // Before the index moves, the latest primary and secondary commands up to the chosen
            // cue are resent, so the outputs match the point jumped to.
            SendPreviousCueCommands(channel.CueList, seqStep, channel.HasPrimarySteps, channel.HasSecondarySteps);
            channel.CurrentSequenceStep = seqStep;
            // Moving the start time back by the target makes elapsed time equal the jump target.
            // For example, jumping to 2000 ms at 12:00:05 sets the start to 12:00:03.
            DateTime appliedTime = DateTime.Now - TimeSpan.FromMilliseconds(jumpToTime_ms);

            switch (channelsAffected)
            {
                case JumpChannels.ThisChannel:
                    channel.SequenceStartTime = appliedTime;
                    break;
                case JumpChannels.AllChannels:
                    foreach (Channel ch in Channels)
                    {
                        ch.SequenceStartTime = appliedTime;
                    }
                    break;
                case JumpChannels.AllChannelsAllInstruments:
                    // For all instruments only the shifted time is stored and announced. This
                    // channel's own start time is not changed in this branch.
                    this.SequenceJumpAllSequencesTime = appliedTime;
                    this.RaisePropertyChanged(nameof(SequenceJumpAllChannels));
                    break;
                default:
                    break;
            }

            DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "JumpToTime", string.Format("JumpToStep,Time:{0},Primary Step:{1},Sec Step:{2},Seq Step:{3}", jumpToTime_ms, primaryStep, secondaryStep, seqStep));
            // CalculateMaxSequenceDuration is called here only to build the log text.
            DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "JumpToTime", string.Format("CalcNewMaxSequenceLength : Original {0}, New {1}, Start Time New {2} Original {3}", MaxSequenceDuration, CalculateMaxSequenceDuration(channel), channel.SequenceStartTime, channel.OriginalSequenceStartTime));
        }

        public double CalculateMaxSequenceDuration(Channel channel)
        {
            // Gives the expected finish in seconds from the original start. That is the longest
            // duration, plus how far the start time has since moved, plus a 0.1 s margin. For
            // example, a 10 s sequence that repeated at 3 s, moving the start 3 s later, gives
            // 13.1.
            return MaxSequenceDuration + (channel.SequenceStartTime - channel.OriginalSequenceStartTime).TotalSeconds + 0.1;
        }

        public bool HasSequenceFinished(Channel channel)
        {
            // A channel with no steps counts as finished. Otherwise every non-empty list must have
            // its index at or past its end.
            bool finished = true;
            if (channel.IsAnySteps())
            {
                if (channel.PrimaryEventList.Count > 0)
                    finished &= channel.CurrentPrimaryEventStep >= channel.PrimaryEventList.Count;
                if (channel.SecondaryEventList.Count > 0)
                    finished &= channel.CurrentSecondaryEventStep >= channel.SecondaryEventList.Count;
                if (channel.CueList.Count > 0)
                    finished &= channel.CurrentSequenceStep >= channel.CueList.Count;
            }
            return finished;
        }

        private int FindStep(System.Collections.Generic.List<Step> eventList, double time)
        {
            // Returns the index of the last step whose time is not after the target, assuming the
            // list is sorted. For example, steps at 0, 100 and 200 ms with a target of 150 give 1.
            // If the first step is already later, or no step is later than the target, it returns
            // 0.
            for (int i = 0; i < eventList.Count; i++)
            {
                if (eventList[i].StepTime > time)
                {
                    if (i == 0)
                        return i;
                    else
                        return i - 1;
                }
            }
            return 0;
        }

        private void SendPreviousCueCommands(System.Collections.Generic.List<Step> actionList, int sequenceStepNo, bool primaryHasCommands, bool secondaryHasCommands)
        {
            string primary = "";
            string secondary = "";
            // Walks backwards from the chosen cue, clamped to the last entry. An empty list starts
            // at -1 and sends nothing.
            for (int i = Math.Min(sequenceStepNo, actionList.Count - 1); i >= 0; i--)
            {
                if (actionList[i].GetType() == typeof(StepAction))
                {
                    StepAction stepAction = (StepAction)actionList[i];
                    if (stepAction.Primary && primary == "")
                    {
                        primary = stepAction.StepCommand;
                    }
                    if (!stepAction.Primary && secondary == "")
                    {
                        secondary = stepAction.StepCommand;
                    }
                    // Sending waits until a command of each kind the channel uses has been found,
                    // then sends primary before secondary and stops. If the walk runs out first,
                    // nothing is sent.
                    if ((primary != "" || !primaryHasCommands) && (secondary != "" || !secondaryHasCommands))
                    {
                        if (primary != "")
                        {
                            DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop",
                                string.Format("Send Sequence Cue {0} Command: {1} Step JumpToStep", connectedPort.PortName, primary));
                            // SendCommand takes the lock itself. Re-entry is allowed when the
                            // caller, such as RunSequenceSteps, already holds it.
                            this.SendCommand(primary, false);
                        }
                        if (secondary != "")
                        {
                            DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "PollLoop",
                                string.Format("Send Sequence Cue {0} Command: {1} Step JumpToStep", connectedPort.PortName, secondary));
                            this.SendCommand(secondary, false);
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Generates the cue and event lists and calculates the maximum sequence duration
        /// </summary>
        public void PrepareSequence()
        {
            // Primary and Secondary steps become StepAction cues in CueList; each cue formats a
            // SoftKey command with the set point. EventPrimary and EventSecondary steps become
            // StepEvent entries in the two event lists. Offsets are in milliseconds from the
            // sequence start, and step durations are multiplied by 1000 to get them. All lists are
            // sorted afterwards. A repeat marker is added when the channel has a repeat count.
            // Must run before StartSequence, which does not build the lists.
            MaxSequenceDuration = 0;
            // maxSeq records which parameter type produced the longest duration. It is declared
            // outside the channel loop, so it carries over from earlier channels.
            SequenceParameterType maxSeq = SequenceParameterType.Primary;
            List<Step> eventList = new List<Step>();
            foreach (Channel channel in Channels)
            {
                channel.PrimaryEventList.Clear();
                channel.SecondaryEventList.Clear();
                channel.CueList.Clear();
                foreach (SequenceParameterType channelOutputType in Enum.GetValues(typeof(SequenceParameterType)))
                {
                    // Each parameter type starts at offset 0, so all four lists share the same
                    // time base.
                    double currentOffset = 0;
                    string command = string.Empty;
                    bool sendChannel = false;
                    bool primary = true;
                    switch (channelOutputType)
                    {
                        case SequenceParameterType.Primary:
                            command = InstrumentSettings.SoftKeyOne.Command;
                            sendChannel = InstrumentSettings.SoftKeyOne.SendChannel;
                            primary = true;
                            break;
                        case SequenceParameterType.Secondary:
                            command = InstrumentSettings.SoftKeyTwo.Command;
                            sendChannel = InstrumentSettings.SoftKeyTwo.SendChannel;
                            primary = false;
                            break;
                        case SequenceParameterType.EventPrimary:
                            eventList = channel.PrimaryEventList;
                            primary = true;
                            break;
                        case SequenceParameterType.EventSecondary:
                            eventList = channel.SecondaryEventList;
                            primary = false;
                            break;
                        default:
                            break;
                    }
                    // string.Format needs a format string, so a missing SoftKey command is treated
                    // as empty.
                    if (command == null)
                        command = string.Empty;
                    // Holds each event step's total duration, used to turn a JumpToStep number
                    // into a millisecond offset. For example, steps lasting 2 s, 3 s and 1 s with
                    // JumpToStep 3 give (2 + 3) × 1000 = 5000 ms.
                    List<double> finalDelayOfEachCue = new List<double>();
                    double seqDuration = 0;
                    double lastValue = 0;
                    bool isPrimarySecondary = ((channelOutputType == SequenceParameterType.Primary) || (channelOutputType == SequenceParameterType.Secondary));
                    if (!isPrimarySecondary)
                        foreach (StepBase stepItem in channel.GetSteps(channelOutputType))
                        {
                            finalDelayOfEachCue.Add(stepItem.GetTotalDuration());
                        }
                    foreach (StepBase stepItem in channel.GetSteps(channelOutputType))
                    {
                        // Each step's total duration is added once, before its repetitions are
                        // expanded below, so seqDuration stays in seconds like
                        // MaxSequenceDuration.
                        seqDuration += stepItem.GetTotalDuration();
                        // The loop runs RepeatCount + 1 times; for example, a RepeatCount of 2
                        // produces the step three times one after another.
                        for (int rep = 0; rep <= stepItem.RepeatCount; rep++)
                        {
                            if (isPrimarySecondary)
                            {
                                switch (stepItem.StepType)
                                {
                                    // A ramp emits a cue at the start amplitude, holds for Delay,
                                    // then emits interpolated cues every TIME_STEP ms across
                                    // RiseTime. It finishes with a cue at the end amplitude and
                                    // holds for EndTime.
                                    case SequenceStepType.Ramp:
                                        lastValue = (stepItem as RampStep).StartAmplitude;
                                        AddCue(currentOffset, command, sendChannel, channel, lastValue, primary);
                                        currentOffset += (stepItem as RampStep).Delay * 1000;
                                        for (double time = 0; time < ((stepItem as RampStep).RiseTime * 1000); time += SydaNiaInstControlConstants.TIME_STEP)
                                        {
                                            // The value at time t is Start + (End − Start) × t /
                                            // (RiseTime × 1000). For example, Start 0, End 10,
                                            // RiseTime 2 s and t = 500 ms give 2.5.
                                            lastValue = (stepItem as RampStep).StartAmplitude + ((stepItem as RampStep).EndAmplitude - (stepItem as RampStep).StartAmplitude) * time / ((stepItem as RampStep).RiseTime * 1000.0);
                                            AddCue(currentOffset + time, command, sendChannel, channel, lastValue, primary);
                                        }
                                        currentOffset += (stepItem as RampStep).RiseTime * 1000;
                                        lastValue = (stepItem as RampStep).EndAmplitude;
                                        AddCue(currentOffset, command, sendChannel, channel, lastValue, primary);
                                        currentOffset += (stepItem as RampStep).EndTime * 1000;
                                        break;
                                    // Saw and sine shapes are sampled every TIME_STEP ms from 0 up
                                    // to and including the duration, using each step's own
                                    // GetPoint.
                                    case SequenceStepType.Saw:
                                        for (double time = 0; time <= (stepItem as SawStep).GetDuration() * 1000; time += SydaNiaInstControlConstants.TIME_STEP)
                                        {
                                            lastValue = (stepItem as SawStep).GetPoint(time, 1000);
                                            AddCue(currentOffset + time, command, sendChannel, channel, lastValue, primary);
                                        }
                                        currentOffset += (stepItem as SawStep).GetDuration() * 1000;
                                        break;
                                    case SequenceStepType.Sine:
                                        for (double time = 0; time <= (stepItem as SineStep).GetDuration() * 1000; time += SydaNiaInstControlConstants.TIME_STEP)
                                        {
                                            lastValue = (stepItem as SineStep).GetPoint(time, 1000);
                                            AddCue(currentOffset + time, command, sendChannel, channel, lastValue, primary);
                                        }
                                        currentOffset += (stepItem as SineStep).GetDuration() * 1000;
                                        break;
                                    // The start-amplitude cue appears only when there is a delay
                                    // before the step. The end amplitude is always cued and held
                                    // for EndTime.
                                    case SequenceStepType.Step:
                                        if ((stepItem as StepStep).Delay > 0)
                                        {
                                            lastValue = (stepItem as StepStep).StartAmplitude;
                                            AddCue(currentOffset, command, sendChannel, channel, lastValue, primary);
                                            currentOffset += (stepItem as StepStep).Delay * 1000;
                                        }
                                        lastValue = (stepItem as StepStep).EndAmplitude;
                                        AddCue(currentOffset, command, sendChannel, channel, lastValue, primary);
                                        currentOffset += (stepItem as StepStep).EndTime * 1000;
                                        break;
                                    // A square wave is sampled like the other shapes, but a cue is
                                    // emitted only for the first sample and whenever the value
                                    // changes, which keeps the list small.
                                    case SequenceStepType.Square:
                                        bool first = true;
                                        double last = 0;
                                        for (double time = 0; time <= stepItem.GetDuration() * 1000; time += SydaNiaInstControlConstants.TIME_STEP)
                                        {
                                            lastValue = stepItem.GetPoint(time, 1000);
                                            if (first)
                                            {
                                                first = false;
                                                last = lastValue;
                                                AddCue(currentOffset + time, command, sendChannel, channel, lastValue, primary);
                                            }
                                            else if (last != lastValue)
                                            {
                                                last = lastValue;
                                                AddCue(currentOffset + time, command, sendChannel, channel, lastValue, primary);
                                            }
                                        }
                                        currentOffset += stepItem.GetDuration() * 1000;
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                double offset = 0;
                                // A JumpToStep target of 1 or less jumps to offset 0. Other
                                // targets add up the durations of all event steps before the
                                // target.
                                if (stepItem.SelectedAction == EventAction.JumpToStep)
                                {
                                    if (stepItem.JumpToStep > 1)
                                    {
                                        for (int i = 0; i < stepItem.JumpToStep - 1; i++)
                                        {
                                            offset += finalDelayOfEachCue[i] * 1000;
                                        }
                                    }
                                    else
                                    {
                                        offset = 0;
                                    }
                                }
                                // Event lists mirror the cue shapes. Each StepEvent carries its
                                // time, threshold, condition, action, jump offset and the channels
                                // to jump.
                                switch (stepItem.StepType)
                                {
                                    case SequenceStepType.Ramp:
                                        eventList.Add(new StepEvent(currentOffset,
                                            channel.Number, channelOutputType,
                                            (stepItem as RampStep).StartAmplitude,
                                            stepItem.SelectedCondition,
                                            stepItem.SelectedAction, offset,
                                            stepItem.JumpChannels));
                                        currentOffset += (stepItem as RampStep).Delay * 1000;
                                        for (double time = 0; time < ((stepItem as RampStep).RiseTime * 1000); time += SydaNiaInstControlConstants.TIME_STEP)
                                        {
                                            eventList.Add(new StepEvent(currentOffset + time, channel.Number, channelOutputType,
                                                (stepItem as RampStep).StartAmplitude + ((stepItem as RampStep).EndAmplitude - (stepItem as RampStep).StartAmplitude) * time / ((stepItem as RampStep).RiseTime * 1000.0),
                                                stepItem.SelectedCondition,
                                                stepItem.SelectedAction, offset,
                                                stepItem.JumpChannels
                                                ));
                                        }
                                        currentOffset += (stepItem as RampStep).RiseTime * 1000;
                                        eventList.Add(new StepEvent(currentOffset, channel.Number, channelOutputType,
                                            (stepItem as RampStep).EndAmplitude,
                                            stepItem.SelectedCondition,
                                            stepItem.SelectedAction, offset,
                                            stepItem.JumpChannels));
                                        currentOffset += (stepItem as RampStep).EndTime * 1000;
                                        break;
                                    case SequenceStepType.Saw:
                                        for (double time = 0; time <= (stepItem as SawStep).GetDuration() * 1000; time += SydaNiaInstControlConstants.TIME_STEP)
                                        {
                                            eventList.Add(new StepEvent(currentOffset + time, channel.Number, channelOutputType,
                                                (stepItem as SawStep).GetPoint(time, 1000),
                                                stepItem.SelectedCondition,
                                                 stepItem.SelectedAction, offset,
                                                 stepItem.JumpChannels));
                                        }
                                        currentOffset += (stepItem as SawStep).GetDuration() * 1000;
                                        break;
                                    case SequenceStepType.Sine:
                                        for (double time = 0; time <= (stepItem as SineStep).GetDuration() * 1000; time += SydaNiaInstControlConstants.TIME_STEP)
                                        {
                                            eventList.Add(new StepEvent(currentOffset + time, channel.Number, channelOutputType,
                                                (stepItem as SineStep).GetPoint(time, 1000),
                                                stepItem.SelectedCondition,
                                                stepItem.SelectedAction, offset,
                                                stepItem.JumpChannels));
                                        }
                                        currentOffset += (stepItem as SineStep).GetDuration() * 1000;
                                        break;
                                    // A start-amplitude event is added only when Delay is
                                    // positive, and an end-amplitude event only when EndAmplitude
                                    // is positive. The offset advances either way.
                                    case SequenceStepType.Step:
                                        if ((stepItem as StepStep).Delay > 0)
                                        {
                                            eventList.Add(new StepEvent(currentOffset, channel.Number, channelOutputType,
                                                (stepItem as StepStep).StartAmplitude,
                                                stepItem.SelectedCondition,
                                              stepItem.SelectedAction, offset,
                                              stepItem.JumpChannels));
                                        }
                                        currentOffset += (stepItem as StepStep).Delay * 1000;
                                        if ((stepItem as StepStep).EndAmplitude > 0)
                                        {
                                            eventList.Add(new StepEvent(currentOffset, channel.Number, channelOutputType,
                                                (stepItem as StepStep).EndAmplitude,
                                                stepItem.SelectedCondition,
                                                stepItem.SelectedAction, offset,
                                                stepItem.JumpChannels));
                                        }
                                        currentOffset += (stepItem as StepStep).EndTime * 1000;
                                        break;
                                    case SequenceStepType.Square:
                                        bool first = true;
                                        double last = 0;
                                        for (double time = 0; time <= stepItem.GetDuration() * 1000; time += SydaNiaInstControlConstants.TIME_STEP)
                                        {
                                            lastValue = stepItem.GetPoint(time, 1000);
                                            if (first)
                                            {
                                                first = false;
                                                last = lastValue;
                                                eventList.Add(new StepEvent(currentOffset + time, channel.Number, channelOutputType,
                                                    (stepItem as SquareStep).GetPoint(time, 1000),
                                                    stepItem.SelectedCondition,
                                                    stepItem.SelectedAction, offset,
                                                    stepItem.JumpChannels));
                                            }
                                            else if (last != lastValue)
                                            {
                                                last = lastValue;
                                                eventList.Add(new StepEvent(currentOffset + time, channel.Number, channelOutputType,
                                                    (stepItem as SquareStep).GetPoint(time, 1000),
                                                    stepItem.SelectedCondition,
                                                    stepItem.SelectedAction, offset,
                                                    stepItem.JumpChannels));
                                            }
                                        }
                                        currentOffset += stepItem.GetDuration() * 1000;
                                        break;
                                }
                            }
                            // The longest duration is tracked across all channels and parameter
                            // types. It drives both the repeat marker and
                            // CalculateMaxSequenceDuration.
                            if (seqDuration > MaxSequenceDuration)
                            {
                                MaxSequenceDuration = seqDuration;
                                maxSeq = channelOutputType;
                            }
                        }
                    }
                }
                // Sorting by StepTime lets RunSequenceSteps and HandleSequenceEvents walk each
                // list with a single forward index. List.Sort is not stable, so entries sharing a
                // time may not keep their insertion order.
                channel.PrimaryEventList.Sort(((Step x, Step y) => x.StepTime.CompareTo(y.StepTime)));
                channel.SecondaryEventList.Sort((Step x, Step y) => x.StepTime.CompareTo(y.StepTime));
                channel.CueList.Sort((Step x, Step y) => x.StepTime.CompareTo(y.StepTime));

                // When the channel repeats, a repeat marker is appended at the longest sequence
                // duration, after sorting, to the list of the parameter type that set that
                // duration. For a Primary or Secondary maximum, the marker goes on CueList.
                if (channel.SequenceRepeatCount > 0)
                {
                    switch (maxSeq)
                    {
                        case SequenceParameterType.Primary:
                        case SequenceParameterType.Secondary:
                            AddRepeat(MaxSequenceDuration * 1000, channel.SequenceRepeatCount, channel.CueList);
                            break;
                        case SequenceParameterType.EventPrimary:
                            AddRepeat(MaxSequenceDuration * 1000, channel.SequenceRepeatCount, channel.PrimaryEventList);
                            break;
                        case SequenceParameterType.EventSecondary:
                            AddRepeat(MaxSequenceDuration * 1000, channel.SequenceRepeatCount, channel.SecondaryEventList);
                            break;
                    }

                }
            }
        }
        /// <summary>
        /// The offset is in milliseconds. Because it is appended after sorting, the marker sits at
        /// the end of the list.
        /// </summary>
        private void AddRepeat(double offset, int repeatCount, List<Step> stepList)
        {
            DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "AddRepeat", string.Format("Offset: {0} RepeatCount: {1}", offset, repeatCount));
            stepList.Add(new StepRepeat(offset, repeatCount));
        }

        /// <summary>
        /// With sendChannel the format receives the channel number as {0} and the set point as {1};
        /// otherwise only the set point as {0}. For example, "VSET{0} {1}" on channel 2 with 3.3
        /// gives "VSET2 3.3".
        /// </summary>
        private void AddCue(double currentOffset, string command, bool sendChannel, Channel channel, double setPoint, bool primary)
        {
            DebugQueue.Instance.Add(DebugQueue.DiagDebugType.Debug, DebugQueue.DiagSource.Instrument, "AddCue", string.Format("Offset: {0} Command: {1} SendCh: {2} ChNo: {3} SetPoint {4}", currentOffset, command, sendChannel, channel.Number, setPoint));
            if (sendChannel)
                channel.CueList.Add(new StepAction(currentOffset, string.Format(command, channel.Number, setPoint), primary));
            else
                channel.CueList.Add(new StepAction(currentOffset, string.Format(command, setPoint), primary));
        }

        public void StartSequence()
        {
            // A fresh start resets every channel's indices and gives all channels one shared start
            // time.
            if (!pauseSequence)
            {
                var dateNow = DateTime.Now;
                foreach (Channel channel in Channels)
                {
                    channel.CurrentPrimaryEventStep = 0;
                    channel.CurrentSecondaryEventStep = 0;
                    channel.CurrentSequenceStep = 0;
                    channel.SequenceStartTime = dateNow;
                    channel.OriginalSequenceStartTime = dateNow;
                }
                this.runningSequence = true;
            }
            else
            {
                // Resuming shifts each start time by the paused interval, so elapsed time
                // continues from where it stopped. For example, started at 10:00:00, paused at
                // 10:00:04 and resumed at 10:00:10, the start becomes 10:00:06 and elapsed time
                // reads 4 s again.
                var dateNow = DateTime.Now;
                foreach (Channel channel in Channels)
                {
                    channel.SequenceStartTime = dateNow - (channel.SequencePauseTime - channel.SequenceStartTime);
                }
                this.pauseSequence = false;
            }
        }

        public void StopSequence()
        {
            // Only the flags are cleared. Outputs, indices and start times stay as they were, and
            // the next StartSequence resets them.
            this.runningSequence = false;
            this.pauseSequence = false;
        }

        public void PauseSequence()
        {
            // The pause time is recorded only on the first call, so repeated pauses do not move
            // it. While paused, the poll loop runs no cues or events.
            if (!pauseSequence)
            {
                this.pauseSequence = true;
                var dateNow = DateTime.Now;
                foreach (Channel channel in Channels)
                {
                    channel.SequencePauseTime = dateNow;
                }
            }

        }
    }
}
