/*
 * Presents one connectable instrument, apparently a multi-channel power supply or load, to a WPF
 * view. It wraps an InstrumentBase, keeps one ChannelViewModel per instrument channel, and exposes
 * set points, status flags and commands for binding. The instrument's PropertyChanged names act as
 * signals: some trigger refreshes here, and the rest are forwarded unchanged. Picking an entry in
 * the port list runs the SelectedPort setter, which releases any old port, claims and connects the
 * new one, then resets the list index to -1 once the UI is idle. The TopLevelModel constructor
 * always runs first; the InstrumentBase constructor then adds the instrument and the channels.
 */
using Instrument;
using MvvmHelper;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QualaLix.Model;
using UtilityClasses;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// Derives from ObservableObject, whose RaisePropertyChanged is how every wrapper property here
    /// tells bindings to read it again.
    /// </summary>
    public class InstrumentHolderViewModel : ObservableObject
    {
        #region Private Members
        /// <summary>
        /// Set by the TopLevelModel constructor; only its PropertyChanged event is used, to learn
        /// when the port list changes.
        /// </summary>
        private TopLevelModel mainModel;
        /// <summary>
        /// Assigned only in the InstrumentBase constructor, after the chained constructor has run;
        /// almost every property and command reads through it.
        /// </summary>
        private InstrumentBase instrumentBase;
        /// <summary>
        /// The port this holder is currently showing. Its InstType decides whether a later pick
        /// must first disconnect it.
        /// </summary>
        private PortInterfaceBase selectedPort;
        /// <summary>
        /// Index into PortNames that the view binds to. It starts at 0 and is set back to -1
        /// whenever the UI goes idle after a pick.
        /// </summary>
        private int selectedPortIndex;
        /// <summary>
        /// The "None" entry that PortNames always puts at index 0. Its InstType is None, so
        /// selecting it never connects anything.
        /// </summary>
        private readonly PortInterfaceBase disconnectedPort = new PortInterfaceBase
        {
            InstName = "None",
            PortName = "Not Connected",
            InstType = Instrument.InstrumentType.None,
            InstSettings = new GenericInstrument()
        };
        /// <summary>
        /// One view model per instrument channel, in the instrument's order. Index i stands for the
        /// channel whose number is i + 1.
        /// </summary>
        private ObservableCollection<ChannelViewModel> channels;
        #endregion

        #region Constructors
        /// <summary>
        /// Power Supply Instrument - Connected - created from Collection.
        /// </summary>
        /// <param name="pInstrumentBase">Base class model of instrument control.</param>
        public InstrumentHolderViewModel(InstrumentBase pInstrumentBase) : this(TopLevelModel.Instance)
        {
            // The chained TopLevelModel constructor has already stored mainModel and queued the
            // index reset, so only the instrument wiring is left.
            instrumentBase = pInstrumentBase;
            instrumentBase.PropertyChanged += InstrumentBase_PropertyChanged;
            ((INotifyPropertyChanged)PortNames).PropertyChanged += PortNames_Changed;
            // PortNames_CollectionChanged attaches PortNames_Changed to each port added and
            // detaches it from each port removed.
            PortNames.CollectionChanged += PortNames_CollectionChanged;

            // The handler is attached before the loop so that every ChannelViewModel added below
            // gets ChannelViewModel_Changed subscribed.
            channels = new ObservableCollection<ChannelViewModel>();
            channels.CollectionChanged += Channels_CollectionChanged;
            foreach (Channel channel in instrumentBase.Channels)
            {
                // Each channel view model shares the same InstrumentBase and wraps one Channel
                // object. The Connected handler and the SelectedPort setter later point it at a
                // new Channel.
                channels.Add(new ChannelViewModel(instrumentBase, channel));
            }
            // The value is stored on the instrument itself, because SelectedChannel has no backing
            // field in this class.
            SelectedChannel = ChannelNumber.Channel1;
        }
        /// <summary>
        /// Power Supply Instrument - Not Connected - created from Settings.
        /// </summary>
        /// <param name="pMainModel">Model of instrument and settings.</param>

        public InstrumentHolderViewModel(TopLevelModel pMainModel)
        {
            mainModel = pMainModel;
            selectedPort = new PortInterfaceBase();
            // Queued at ApplicationIdle, so the reset happens after the view has finished binding.
            // Because selectedPortIndex starts at 0, setting -1 counts as a change and raises the
            // notifications, and HandleSelected ignores the negative index.
            Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() => { SelectedPortIndex = -1; }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // Subscribed so that a rebuilt port list reaches the view.
            mainModel.PropertyChanged += MainModel_PropertyChanged;
        }

        #endregion

        #region Private Methods and Event Handlers
        #region Collection Changed
        /// <summary>
        /// Handles the  changing of the collection class to add or remove events..
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event arguments.</param>
        private void Channels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Attach to added channel view models, so each one's property changes reach
            // ChannelViewModel_Changed.
            if (e.NewItems != null)
            {
                foreach (object newItem in e.NewItems)
                {
                    ((ChannelViewModel)newItem).PropertyChanged += ChannelViewModel_Changed;
                }
            }
            // Detach from removed channel view models, so a removed one no longer drives this
            // holder.
            if (e.OldItems != null)
            {
                foreach (object oldItem in e.OldItems)
                {
                    ((ChannelViewModel)oldItem).PropertyChanged -= ChannelViewModel_Changed;
                }
            }
        }

        /// <summary>
        /// Handles the changing of channel information.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event arguments.</param>
        private void ChannelViewModel_Changed(object sender, PropertyChangedEventArgs e)
        {
            // Any exception, such as a sender that is not a ChannelViewModel, is swallowed, so one
            // channel's event cannot break the others.
            try
            {
                switch (e.PropertyName)
                {
                    // A channel announces that the user selected it; its number becomes the
                    // instrument's selected channel.
                    case "ChannelSelected":
                        SelectedChannel = ((ChannelViewModel)sender).ChannelNumber;
                        break;
                    // One channel's output changed, so the aggregate on/off state and the
                    // selected-channel colours are raised again.
                    case "IsOn":
                        UpdateSelectedChannelState();
                        break;
                    case "TripOrWarningMessage":

                        // Only the message pair for the sender's channel is raised. A channel
                        // number outside 1 to 4 raises nothing.
                        switch (((ChannelViewModel)sender).ChannelNumber)
                        {
                            case ChannelNumber.Channel1:
                                RaisePropertyChanged("Channel1Message");
                                RaisePropertyChanged("Channel1ShowMessage");
                                break;
                            case ChannelNumber.Channel2:
                                RaisePropertyChanged("Channel2Message");
                                RaisePropertyChanged("Channel2ShowMessage");
                                break;
                            case ChannelNumber.Channel3:
                                RaisePropertyChanged("Channel3Message");
                                RaisePropertyChanged("Channel3ShowMessage");
                                break;
                            case ChannelNumber.Channel4:
                                RaisePropertyChanged("Channel4Message");
                                RaisePropertyChanged("Channel4ShowMessage");
                                break;
                        }
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles the changing of instrument ports (added).
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event arguments.</param>
        private void PortNames_Changed(object sender, PropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// Handles the changing of the port collection class to add or remove events.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event arguments.</param>
        private void PortNames_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Same subscribe and unsubscribe pattern as Channels_CollectionChanged, applied to
            // PortInterfaceBase entries.
            if (e.NewItems != null)
            {
                foreach (object newItem in e.NewItems)
                {
                    ((PortInterfaceBase)newItem).PropertyChanged += PortNames_Changed;
                }
            }
            // Removed ports are detached, so they stop calling PortNames_Changed.
            if (e.OldItems != null)
            {
                foreach (object oldItem in e.OldItems)
                {
                    ((PortInterfaceBase)oldItem).PropertyChanged -= PortNames_Changed;
                }
            }
        }
        #endregion
        /// <summary>
        /// Handles the changing of instrument characteristics.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event arguments.</param>
        private void InstrumentBase_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // As in ChannelViewModel_Changed, any exception thrown while handling an instrument
            // notification is swallowed.
            try
            {
                // The instrument raises these names as signals rather than as real property names.
                // They are mapped to refreshes or actions here; any name not listed is forwarded.
                switch (e.PropertyName)
                {
                    // Raised for each reading cycle; it leads to the lighter refresh done by
                    // UpdateReadings.
                    case "Tick":
                        UpdateReadings();
                        break;
                    // Leads to the full refresh: selected channel, soft keys, every channel
                    // display, and the set points.
                    case "UpdateSelected":
                        UpdateDisplay();
                        break;
                    case "UpdateEnabledFlag":
                        UpdateEnabled();
                        break;
                    // The instrument asks for its own state to be read again, so the call goes
                    // straight back to it.
                    case "CheckState":
                        instrumentBase.CheckInstrument();
                        break;
                    case "CommsError":
                        RaisePropertyChanged("CommsError");
                        break;
                    case "Connected":
                        // Reads the instrument's own Connected flag. That is not the same as this
                        // class's Connected property, which is derived from Type.
                        if (instrumentBase.Connected)
                        {
                            // After connecting, channel 1 is selected and the set point and soft
                            // key bindings are raised again, because they depend on the new
                            // instrument's settings.
                            SelectedChannel = ChannelNumber.Channel1;
                            RaisePropertyChanged("SelectedChannel");
                            RaisePropertyChanged("Vset");
                            RaisePropertyChanged("Iset");
                            RaisePropertyChanged("HasSecondary");
                            RaisePropertyChanged("SoftKey1Label");
                            RaisePropertyChanged("SoftKey1Unit");
                            RaisePropertyChanged("SoftKey2Label");
                            RaisePropertyChanged("SoftKey2Unit");
                            for (int i = 0; i < instrumentBase.Channels.Count; i++)
                            {
                                // Each view model is pointed at the instrument's current Channel
                                // object. This indexes Channels up to
                                // instrumentBase.Channels.Count - 1, so Channels must have at
                                // least that many entries.
                                Channels[i].Channel = instrumentBase.Channels[i];
                            }
                        }
                        else
                        {
                            // On disconnect, Port and Name are set to "Not Connected" and "None"
                            // and Fullname to "None". NameToolTip treats exactly those values as
                            // the disconnected state.
                            SelectedChannel = ChannelNumber.Channel1;
                            Port = "Not Connected";
                            Name = "None";
                            Fullname = "None";
                            RaisePropertyChanged("SelectedChannel");
                            RaisePropertyChanged("Vset");
                            RaisePropertyChanged("Iset");
                            RaisePropertyChanged("ConnectedColor");
                            RaisePropertyChanged("SelectedPortIndex");
                            RaisePropertyChanged("SoftKey1Label");
                            RaisePropertyChanged("SoftKey1Unit");
                            RaisePropertyChanged("SoftKey2Label");
                            RaisePropertyChanged("SoftKey2Unit");
                            for (int i = 0; i < instrumentBase.Channels.Count; i++)
                            {
                                Channels[i].Channel = instrumentBase.Channels[i];
                            }
                            // Makes WPF call the CanExecute methods again, so commands such as
                            // Disconnect and ReName update their enabled state without waiting for
                            // user input.
                            CommandManager.InvalidateRequerySuggested();
                        }
                        break;
                    // This name is deliberately consumed here, so it does not reach the default
                    // branch and is not forwarded.
                    case "NewStepFlag":
                        break;
                    default:
                        // Forwarded under the same name, so wrapper properties that share the
                        // instrument's property name (for example Name or Port) update their
                        // bindings.
                        RaisePropertyChanged(e.PropertyName);
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reacts to the shared top-level model.
        /// </summary>
        private void MainModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // PortNames builds a new list on every read, so raising it makes the view read the
                // updated port set.
                case "FlagPortsUpdated":
                    RaisePropertyChanged("PortNames");
                    RaisePropertyChanged("SelectedPort");
                    break;
                case "ConfigUpdated":
                    break;
            }
        }


        #endregion

        #region Command Methods

        #region Services Command

        /// <summary>
        /// Two paths: an instrument with a single all-outputs command gets one call, a 500 ms wait
        /// and a state re-read; otherwise each channel view model is switched on one at a time.
        /// </summary>
        public void AllOnExecute()
        {
            UIServices.SetBusyState();
            if (instrumentBase.HasOpAll())
            {
                instrumentBase.SetOpAll(true);
                // Blocks the calling thread, usually the UI thread when the call comes from the
                // command, so that CheckInstrument reads the state after the outputs have
                // switched.
                Thread.Sleep(500);
                instrumentBase.CheckInstrument();
                UpdateSelectedChannelState();
            }
            else
            {
                foreach (ChannelViewModel channel in Channels)
                {
                    channel.IsOn = true;
                }
            }
        }
        /// <summary>
        /// Enabled by the settings flag HasOpall, not by the HasOpAll() call that Execute uses to
        /// choose its path.
        /// </summary>
        private bool CanAllOnExecute()
        {
            return instrumentBase.InstrumentSettings.HasOpall;
        }

        public void CheckInstrument()
        {
            instrumentBase.CheckInstrument();
        }
        /// <summary>
        /// Mirrors AllOnExecute with false: one all-outputs command plus the same 500 ms wait, or
        /// each channel switched off one by one.
        /// </summary>
        public void AllOffExecute()
        {
            UIServices.SetBusyState();
            if (instrumentBase.HasOpAll())
            {
                instrumentBase.SetOpAll(false);
                Thread.Sleep(500);
                instrumentBase.CheckInstrument();
                UpdateSelectedChannelState();
            }
            else
            {
                foreach (ChannelViewModel channel in Channels)
                {
                    channel.IsOn = false;
                }
            }
        }
        private bool CanAllOffExecute()
        {
            return instrumentBase.InstrumentSettings.HasOpall;
        }
        /// <summary>
        /// The ShowHelp flag picks one of two dialog types. Both are opened on the Settings
        /// controls, and both close themselves when asked to.
        /// </summary>
        public void SettingsExecute()
        {
            if (!instrumentBase.InstrumentSettings.ShowHelp)
            {
                var vm = new OtherMenuViewModel(instrumentBase, ShowControls.Settings, true)
                {
                    OnCloseRequest = (sender) =>
                    {
                        sender.Close();
                    }
                };
                vm.Show(MainViewModel.Instance.Dialogs);
            }
            else
            {
                var vm = new OtherMenu2ViewModel(instrumentBase, ShowControls.Settings, true)
                {
                    OnCloseRequest = (sender) =>
                    {
                        sender.Close();
                    }
                };
                vm.Show(MainViewModel.Instance.Dialogs);
            }

        }
        /// <summary>
        /// Enabled only when the instrument's settings list has at least one entry.
        /// </summary>
        private bool CanSettingsExecute()
        {
            return instrumentBase.InstrumentSettings.Settings.Count > 0;
        }

        #endregion

        #region Controls Command

        /// <summary>
        /// Opens the numeric entry dialog for the primary set point. On the first use VIncrement is
        /// 0.0, so the step becomes 0.001; after that, the step the user left in the dialog is
        /// reused.
        /// </summary>
        public void SoftKey1Execute()
        {
            if (VIncrement <= 0.0)
            {
                VIncrement = 0.001;
            }
            var vm0 = new NumericInputViewModel(this, true, true)
            {
                LabelText = SoftKey1Label,
                SetPoint = Vset,
                Increment = VIncrement,
                OnClose = (sender) =>
                {
                    // Both close paths store the dialog's increment back, so the step size is
                    // remembered whichever way the dialog closes.
                    VIncrement = sender.Increment;
                    sender.Close();
                },
                OnCloseRequest = (sender) =>
                {
                    VIncrement = sender.Increment;
                    sender.Close();
                }
            };
            vm0.Show(MainViewModel.Instance.Dialogs);
        }
        /// <summary>
        /// "-" is the label SoftKey1Label returns while disconnected, so the key is disabled then,
        /// and also when the settings give an empty label.
        /// </summary>
        private bool CanSoftKey1Execute()
        {
            return SoftKey1Label != "-" && SoftKey1Label != "";
        }
        /// <summary>
        /// Same as SoftKey1Execute for the secondary set point Iset, with its own remembered step
        /// IIncrement (0.001 when not yet positive).
        /// </summary>
        public void SoftKey2Execute()
        {
            if (IIncrement <= 0.0)
            {
                IIncrement = 0.001;
            }
            var vm0 = new NumericInputViewModel(this, false, true)
            {
                LabelText = SoftKey2Label,
                SetPoint = Iset,
                Increment = IIncrement,
                OnClose = (sender) =>
                {
                    IIncrement = sender.Increment;
                    sender.Close();
                },
                OnCloseRequest = (sender) =>
                {
                    IIncrement = sender.Increment;
                    sender.Close();
                }
            };
            vm0.Show(MainViewModel.Instance.Dialogs);
        }
        /// <summary>
        /// Disabled on the disconnected label "-" or on an empty label, as for soft key 1.
        /// </summary>
        private bool CanSoftKey2Execute()
        {
            return SoftKey2Label != "-" && SoftKey2Label != "";
        }

        /// <summary>
        /// Same dialog choice as SettingsExecute, but the dialog opens on the Menu controls.
        /// </summary>
        public void OtherMenuExecute()
        {
            if (!instrumentBase.InstrumentSettings.ShowHelp)
            {
                var vm = new OtherMenuViewModel(instrumentBase, ShowControls.Menu, true)
                {
                    OnCloseRequest = (sender) =>
                    {
                        sender.Close();
                    }
                };
                vm.Show(MainViewModel.Instance.Dialogs);
            }
            else
            {
                var vm = new OtherMenu2ViewModel(instrumentBase, ShowControls.Menu, true)
                {
                    OnCloseRequest = (sender) =>
                    {
                        sender.Close();
                    }
                };
                vm.Show(MainViewModel.Instance.Dialogs);
            }
        }
        /// <summary>
        /// Enabled only when the instrument's settings define at least one menu entry.
        /// </summary>
        private bool CanOtherMenuExecute()
        {
            return instrumentBase.InstrumentSettings.Menu.Count > 0;
        }

        /// <summary>
        /// Shows the current short name and the full name, then lets the user type a new short
        /// name. Only OnOk changes anything.
        /// </summary>
        public void ReNameExecute()
        {
            var vm0 = new SetInstrumentNameViewModel(true)
            {
                LabelText = "Enter new name for:\r\n" + Name,
                Fullname = "Full name:\r\n" + instrumentBase.Fullname,
                NewName = Name,
                OnOk = (sender) =>
                {
                    Name = sender.NewName;
                    // The port entry is found by matching the instrument's full name. PortNames
                    // holds the same PortInterfaceBase objects as ComPortsAll, so setting InstName
                    // on the entry changes the shared port.
                    int index = PortNames.ToList().FindIndex(x => x.InstFullname == instrumentBase.Fullname);
                    PortNames[index].InstName = sender.NewName;
                    RaisePropertyChanged("PortNames");
                    sender.Close();
                },
                OnCancel = (sender) =>
                {
                    sender.Close();
                },
                OnCloseRequest = (sender) =>
                {
                    sender.Close();
                }
            };
            vm0.Show(MainViewModel.Instance.Dialogs);
        }
        /// <summary>
        /// Renaming is allowed only while the selected port is marked as in use.
        /// </summary>
        private bool CanReNameExecute()
        {
            return SelectedPort.IsConnected;
        }
        /// <summary>
        /// The instrument connects through whatever SelectedPort currently holds, so the
        /// SelectedPort setter stores the port before calling this.
        /// </summary>
        public void ConnectExecute()
        {
            instrumentBase.SetPortAndConnect(SelectedPort);
        }
        public void DisconnectExecute()
        {
            instrumentBase.Disconnect();
        }
        /// <summary>
        /// The Disconnect command does not call DisconnectExecute. It selects index 0, the "None"
        /// entry, and HandleSelected then passes that entry through the SelectedPort setter, which
        /// does the port bookkeeping.
        /// </summary>
        private void DisconnectCmdExecute()
        {
            SelectedPortIndex = 0;
        }
        /// <summary>
        /// Enabled while Type is not None.
        /// </summary>
        private bool CanDisconnectExecute()
        {
            return Connected;
        }
        #endregion

        #region Update Display

        /// <summary>
        /// Raises every property that reads the selected channel, plus the message pair for all
        /// four channels. It is used when the selection or the connection changes.
        /// </summary>
        private void UpdateSelected()
        {
            RaisePropertyChanged("SelectedChannel");
            RaisePropertyChanged("SelectedChannelNumber");
            RaisePropertyChanged("SelectedChannelColor");
            RaisePropertyChanged("SelectedChannelIsOnColor");
            RaisePropertyChanged("SelectedChannelIsCV");
            RaisePropertyChanged("SelectedChannelIsCC");
            RaisePropertyChanged("SelectedChannelIsCP");
            RaisePropertyChanged("SelectedChannelIsOVP");
            RaisePropertyChanged("SelectedChannelIsOCP");
            RaisePropertyChanged("SelectedChannelIsOTP");
            RaisePropertyChanged("SelectedChannelIsOPP");
            RaisePropertyChanged("SelectedChannelIsFault");
            RaisePropertyChanged("SelectedChannelIsTrip");
            RaisePropertyChanged("SelectedChannelIsSenseTrip");
            RaisePropertyChanged("SelectedChannelIsTripLink");
            RaisePropertyChanged("SelectedChannelIsDropOut");
            RaisePropertyChanged("SelectedChannelIsInputLimiting");
            RaisePropertyChanged("SelectedChannelIsInputSaturated");
            RaisePropertyChanged("SelectedChannelIsPower600WWarning");
            RaisePropertyChanged("SelectedChannelIsInputDisabled");
            RaisePropertyChanged("SelectedPrimary");
            RaisePropertyChanged("SelectedSecondary");
            RaisePropertyChanged("Channel1Message");
            RaisePropertyChanged("Channel1ShowMessage");
            RaisePropertyChanged("Channel2Message");
            RaisePropertyChanged("Channel2ShowMessage");
            RaisePropertyChanged("Channel3Message");
            RaisePropertyChanged("Channel3ShowMessage");
            RaisePropertyChanged("Channel4Message");
            RaisePropertyChanged("Channel4ShowMessage");
        }
        /// <summary>
        /// The soft key labels and units depend on Connected and on the instrument settings.
        /// </summary>
        private void UpdateSoftKeys()
        {
            RaisePropertyChanged("SoftKey1Label");
            RaisePropertyChanged("SoftKey1Unit");
            RaisePropertyChanged("SoftKey2Label");
            RaisePropertyChanged("SoftKey2Unit");
        }

        /// <summary>
        /// Passes the instrument's enabled-flag signal on to each channel view model.
        /// </summary>
        private void UpdateEnabled()
        {
            foreach (ChannelViewModel channel in Channels)
            {
                channel.UpdateEnabled();
            }
        }
        /// <summary>
        /// The full refresh: selected-channel properties, soft keys, each channel's display, the
        /// aggregate on/off properties and both set points.
        /// </summary>
        private void UpdateDisplay()
        {
            UpdateSelected();
            UpdateSoftKeys();
            foreach (ChannelViewModel channel in Channels)
            {
                channel.UpdateDisplay();
            }
            RaisePropertyChanged("AnyOn");
            RaisePropertyChanged("AnyOff");
            RaisePropertyChanged("OnColour");
            RaisePropertyChanged("IconOnColour");
            RaisePropertyChanged("Vset");
            RaisePropertyChanged("Iset");
        }

        /// <summary>
        /// Runs on every Tick, so it raises a narrower set than UpdateDisplay. The OTP, OPP, trip
        /// and colour flags are refreshed only by UpdateSelected and UpdateDisplay.
        /// </summary>
        private void UpdateReadings()
        {
            foreach (ChannelViewModel channel in Channels)
            {
                channel.UpdateReadings();
            }
            RaisePropertyChanged("SelectedPrimary");
            RaisePropertyChanged("SelectedSecondary");
            RaisePropertyChanged("SelectedChannelIsCV");
            RaisePropertyChanged("SelectedChannelIsCC");
            RaisePropertyChanged("SelectedChannelIsCP");
            RaisePropertyChanged("SelectedChannelIsOVP");
            RaisePropertyChanged("SelectedChannelIsOCP");
            RaisePropertyChanged("SelectedChannelIsFault");
            RaisePropertyChanged("SelectedChannelIsDropOut");
            RaisePropertyChanged("SelectedChannelIsInputDisabled");
            RaisePropertyChanged("SelectedChannelIsInputLimiting");
            RaisePropertyChanged("SelectedChannelIsInputSaturated");
            RaisePropertyChanged("SelectedChannelIsPower600WWarning");
            RaisePropertyChanged("Channel1Message");
            RaisePropertyChanged("Channel1ShowMessage");
            RaisePropertyChanged("Channel2Message");
            RaisePropertyChanged("Channel2ShowMessage");
            RaisePropertyChanged("Channel3Message");
            RaisePropertyChanged("Channel3ShowMessage");
            RaisePropertyChanged("Channel4Message");
            RaisePropertyChanged("Channel4ShowMessage");
        }

        /// <summary>
        /// Covers what depends on outputs being on or off: the selected channel's state and colour,
        /// and the aggregate AnyOn, AnyOff and colour properties.
        /// </summary>
        private void UpdateSelectedChannelState()
        {
            RaisePropertyChanged("SelectedChannelIsOn");
            RaisePropertyChanged("SelectedChannelIsOnColor");
            RaisePropertyChanged("AnyOn");
            RaisePropertyChanged("AnyOff");
            RaisePropertyChanged("OnColour");
            RaisePropertyChanged("IconOnColour");
        }

        /// <summary>
        /// A negative index means the idle reset has cleared the selection, so there is nothing to
        /// apply. Otherwise the entry at that index goes through the SelectedPort setter.
        /// </summary>
        private void HandleSelected()
        {
            if (selectedPortIndex < 0)
            {
                return;
            }
            SelectedPort = PortNames[selectedPortIndex];
        }
        #endregion

        #endregion

        #region External Command Handlers
        /// <summary>
        /// Returns an empty string, without sending anything, when the selected port is not marked
        /// as in use.
        /// </summary>
        public string Query(string query)
        {
            if (SelectedPort.IsConnected)
            {
                return instrumentBase.SendQueryLocked(query, true);
            }
            return "";
        }
        /// <summary>
        /// A command sent while the selected port is not in use is dropped without any error.
        /// </summary>
        public void Send(string command)
        {
            if (SelectedPort.IsConnected)
            {
                instrumentBase.SendCommand(command, true);
            }
        }
        /// <summary>
        /// Passes the flag straight to the instrument.
        /// </summary>
        public void BackgroundEnabled(bool enabled)
        {
            instrumentBase.BackgroundEnabled(enabled);
        }
        #endregion

        #region Properties
        #region Command Properties

        /// <summary>
        /// Gets the All On command.
        /// </summary>
        public ICommand AllOn
        {
            // A new RelayCommand is built on every read. It pairs the Execute method with its Can
            // method.
            get { return new RelayCommand(AllOnExecute, CanAllOnExecute); }
        }
        /// <summary>
        /// Gets the All Off command.
        /// </summary>
        public ICommand AllOff
        {
            get { return new RelayCommand(AllOffExecute, CanAllOffExecute); }
        }
        /// <summary>
        /// Gets the Settings command.
        /// </summary>
        public ICommand Settings
        {
            get { return new RelayCommand(SettingsExecute, CanSettingsExecute); }
        }
        /// <summary>
        /// Gets the Control command.
        /// </summary>
        public ICommand SoftKey1
        {
            get { return new RelayCommand(SoftKey1Execute, CanSoftKey1Execute); }
        }
        /// <summary>
        /// Gets the Control command.
        /// </summary>
        public ICommand SoftKey2
        {
            get { return new RelayCommand(SoftKey2Execute, CanSoftKey2Execute); }
        }

        /// <summary>
        /// Gets the Other Menu command.
        /// </summary>
        public ICommand OtherMenu
        {
            get { return new RelayCommand(OtherMenuExecute, CanOtherMenuExecute); }
        }
        /// <summary>
        /// Gets the ReName command.
        /// </summary>
        public ICommand ReName
        {
            get { return new RelayCommand(ReNameExecute, CanReNameExecute); }
        }
        /// <summary>
        /// Gets the Disconnect command.
        /// </summary>
        public ICommand Disconnect
        {
            // Bound to DisconnectCmdExecute, which goes through port selection, and not to
            // DisconnectExecute.
            get { return new RelayCommand(DisconnectCmdExecute, CanDisconnectExecute); }
        }
        #endregion

        #region Channel Access

        /// <summary>
        /// The same collection instance for the life of the holder. Only its contents and each
        /// item's Channel are changed.
        /// </summary>
        public ObservableCollection<ChannelViewModel> Channels { get { return channels; } }
        public string Channel1Message
        {
            // The Channel1 to Channel4 properties use fixed indexes 0 to 3, so Channels needs four
            // entries; with fewer, reading the missing one throws ArgumentOutOfRangeException.
            get { return Channels[0].TripOrWarningMessage; }
        }
        public string Channel2Message
        {
            get { return Channels[1].TripOrWarningMessage; }
        }
        public string Channel3Message
        {
            get { return Channels[2].TripOrWarningMessage; }
        }
        public string Channel4Message
        {
            get { return Channels[3].TripOrWarningMessage; }
        }


        public bool Channel1ShowMessage
        {
            // True for any message other than the empty string, so a null message also counts as
            // shown.
            get { return Channels[0].TripOrWarningMessage != ""; }
        }
        public bool Channel2ShowMessage
        {
            get { return Channels[1].TripOrWarningMessage != ""; }
        }
        public bool Channel3ShowMessage
        {
            get { return Channels[2].TripOrWarningMessage != ""; }
        }
        public bool Channel4ShowMessage
        {
            get { return Channels[3].TripOrWarningMessage != ""; }
        }

        #endregion

        #region Instrument Settings Properties

        /// <summary>
        /// Writes through to the instrument and raises only when the value differs.
        /// </summary>
        public GenericInstrument InstrumentSettings
        {
            get { return instrumentBase.InstrumentSettings; }
            set
            {
                if (instrumentBase.InstrumentSettings != value)
                {
                    instrumentBase.InstrumentSettings = value;
                    RaisePropertyChanged("InstrumentSettings");
                }
            }
        }

        /// <summary>
        /// Short display name. The SelectedPort setter copies it from the chosen port, and ReName
        /// changes it.
        /// </summary>
        public string Name
        {
            get { return instrumentBase.Name; }
            set
            {
                if (instrumentBase.Name != value)
                {
                    instrumentBase.Name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }
        /// <summary>
        /// Full instrument name, also used by ReNameExecute to find the matching port entry.
        /// </summary>
        public string Fullname
        {
            get { return instrumentBase.Fullname; }
            set
            {
                if (instrumentBase.Fullname != value)
                {
                    instrumentBase.Fullname = value;
                    RaisePropertyChanged("Fullname");
                }
            }
        }

        /// <summary>
        /// For example, after a disconnect Fullname is "None", so the prompt to select an
        /// instrument is returned; a connected instrument gets its full name plus how to
        /// disconnect.
        /// </summary>
        public string NameToolTip
        {
            get
            {
                if (instrumentBase.Fullname != "Not Connected" && instrumentBase.Fullname != "None")
                {
                    return instrumentBase.Fullname + "\r\nSelect 'None' to disconnect.";
                }
                return "Select instrument to open connection.";
            }
        }
        public string Port
        {
            get { return instrumentBase.Port; }
            set
            {
                if (instrumentBase.Port != value)
                {
                    instrumentBase.Port = value;
                    RaisePropertyChanged("Port");
                }
            }
        }

        /// <summary>
        /// Derived only from Type. Type becomes None on the SelectedPort path through its setter,
        /// and InstrumentBase may also change it, with the default case forwarding "Type".
        /// </summary>
        public bool Connected { get { return Type != InstrumentType.None; } }

        public Brush ConnectedColor
        {
            get
            {
                // Black when connected. Otherwise a dark grey brush parsed from a hex string,
                // built again on each read.
                return Connected ? Brushes.Black : (SolidColorBrush)(new BrushConverter().ConvertFrom("#ff303030"));
            }
        }

        /// <summary>
        /// Besides Type, it raises the properties computed from it, because they have no change
        /// notification of their own.
        /// </summary>
        public InstrumentType Type
        {
            get { return instrumentBase.Type; }
            set
            {
                if (instrumentBase.Type != value)
                {
                    instrumentBase.Type = value;
                    RaisePropertyChanged("Type");
                    RaisePropertyChanged("InstTypeColor");
                    RaisePropertyChanged("ConnectedColor");
                    RaisePropertyChanged("CommsError");
                }
            }
        }
        #region Selected Channel Properties

        /// <summary>
        /// The setter raises nothing. Callers either raise "SelectedChannel" themselves or rely on
        /// the instrument's UpdateSelected signal.
        /// </summary>
        public ChannelNumber SelectedChannel
        {
            get { return instrumentBase.SelectedChannel; }
            set
            {
                instrumentBase.SelectedChannel = value;
            }
        }

        /// <summary>
        /// Each of the four channel values takes the colour of that channel's view model. Any other
        /// value gets grey.
        /// </summary>
        public SolidColorBrush SelectedChannelColor
        {
            get
            {
                switch (SelectedChannel)
                {
                    case ChannelNumber.Channel1:
                    case ChannelNumber.Channel2:
                    case ChannelNumber.Channel3:
                    case ChannelNumber.Channel4:
                        return ChannelSelected.ChannelColor;
                    default:
                        return Brushes.Gray;
                }
            }
        }
        /// <summary>
        /// The channel colour while the selected channel's output is on, grey while it is off.
        /// </summary>
        public SolidColorBrush SelectedChannelIsOnColor
        {
            get
            {
                return ChannelSelected.IsOn ? ChannelSelected.ChannelColor : Brushes.Gray;
            }
        }

        /// <summary>
        /// Uses the enum's numeric value: 2 gives "CH2", and 0 or below gives "CH-".
        /// </summary>
        public string SelectedChannelNumber
        {
            get
            {
                return (int)SelectedChannel > 0 ? string.Format("CH{0}", (int)SelectedChannel) : "CH-";
            }
        }

        #endregion

        #region Other Instrument Properties

        public SolidColorBrush InstTypeColor
        {
            get { return instrumentBase.InstTypeColor; }
        }

        /// <summary>
        /// "-" while disconnected, which is also the value that disables the soft key 1 command.
        /// </summary>
        public string SoftKey1Label
        {
            get
            {
                return Connected ? InstrumentSettings.SoftKeyOne.Label : "-";
            }
        }
        /// <summary>
        /// Empty while disconnected. The soft key 2 properties below follow the same pattern with
        /// SoftKeyTwo.
        /// </summary>
        public string SoftKey1Unit
        {
            get
            {
                return Connected ? InstrumentSettings.SoftKeyOne.UnitsLabel : "";
            }
        }
        public string SoftKey2Label
        {
            get
            {
                return Connected ? InstrumentSettings.SoftKeyTwo.Label : "-";
            }
        }
        public string SoftKey2Unit
        {
            get
            {
                return Connected ? InstrumentSettings.SoftKeyTwo.UnitsLabel : "";
            }
        }

        /// <summary>
        /// The selected channel's primary reading as text. SelectedSecondary is the matching
        /// secondary reading.
        /// </summary>
        public string SelectedPrimary
        {
            get
            {
                return ChannelSelected.Primary;
            }
        }
        public string SelectedSecondary
        {
            get
            {
                return ChannelSelected.Secondary;
            }
        }
        /// <summary>
        /// Read from the instrument; raised again when it connects.
        /// </summary>
        public bool HasSecondary
        {
            get { return instrumentBase.HasSecondaryValue; }
        }


        /// <summary>
        /// The set point read and written is the selected channel's, passed by its numeric value.
        /// The setter raises only when SetPrimary reports success.
        /// </summary>
        public double Vset
        {
            get { return instrumentBase.GetSetPointPrimary((int)SelectedChannel); }
            set
            {
                if (instrumentBase.SetPrimary((int)SelectedChannel, value))
                {
                    RaisePropertyChanged("Vset");
                }
            }
        }

        /// <summary>
        /// Remembers the step of the soft key 1 dialog between openings. It is 0.0 until first
        /// used.
        /// </summary>
        private double VIncrement { get; set; }

        /// <summary>
        /// Remembers the step of the soft key 2 dialog between openings. It is 0.0 until first
        /// used.
        /// </summary>
        private double IIncrement { get; set; }

        /// <summary>
        /// Same as Vset, for the secondary set point, through SetSecondary.
        /// </summary>
        public double Iset
        {
            get { return instrumentBase.GetSetPointSecondary((int)SelectedChannel); }
            set
            {
                if (instrumentBase.SetSecondary((int)SelectedChannel, value))
                {
                    RaisePropertyChanged("Iset");
                }
            }
        }

        #region Selected Channel Status Properties
        /// <summary>
        /// Treats SelectedChannel's numeric value as one-based: 3 reads Channels[2]. A value of 0
        /// or below, or above the count, throws ArgumentOutOfRangeException, and so does every
        /// property that reads this one.
        /// </summary>
        private ChannelViewModel ChannelSelected
        {
            get
            {
                return Channels[(int)SelectedChannel - 1];
            }
        }
        /// <summary>
        /// Each SelectedChannelIs property below reads the flag of the same name from
        /// ChannelSelected. It is refreshed through UpdateSelected, UpdateReadings or both.
        /// </summary>
        public bool SelectedChannelIsCV
        {
            get
            {
                return ChannelSelected.IsCV;
            }
        }
        public bool SelectedChannelIsCC
        {
            get
            {
                return ChannelSelected.IsCC;
            }
        }
        public bool SelectedChannelIsCP
        {
            get
            {
                return ChannelSelected.IsCP;
            }
        }
        public bool SelectedChannelIsOVP
        {
            get
            {
                return ChannelSelected.IsOVP;
            }
        }
        public bool SelectedChannelIsOCP
        {
            get
            {
                return ChannelSelected.IsOCP;
            }
        }
        public bool SelectedChannelIsOTP
        {
            get
            {
                return ChannelSelected.IsOTP;
            }
        }
        public bool SelectedChannelIsOPP
        {
            get
            {
                return ChannelSelected.IsOPP;
            }
        }
        public bool SelectedChannelIsFault
        {
            get
            {
                return ChannelSelected.IsFault;
            }
        }
        public bool SelectedChannelIsTrip
        {
            get
            {
                return ChannelSelected.IsTrip;
            }
        }
        public bool SelectedChannelIsSenseTrip
        {
            get
            {
                return ChannelSelected.IsSenseTrip;
            }
        }
        public bool SelectedChannelIsTripLink
        {
            get
            {
                return ChannelSelected.IsTripLink;
            }
        }
        public bool SelectedChannelIsDropOut
        {
            get
            {
                return ChannelSelected.IsDropOut;
            }
        }
        public bool SelectedChannelIsInputLimiting
        {
            get
            {
                return ChannelSelected.IsInputLimiting;
            }
        }
        public bool SelectedChannelIsInputSaturated
        {
            get
            {
                return ChannelSelected.IsInputSaturated;
            }
        }
        public bool SelectedChannelIsInputDisabled
        {
            get
            {
                return ChannelSelected.IsInputDisabled;
            }
        }
        public bool SelectedChannelIsPower600WWarning
        {
            get
            {
                return ChannelSelected.IsPower600WWarning;
            }
        }
        #endregion

        #endregion
        #endregion

        #region Common Channel Status Properties
        /// <summary>
        /// Forwarded from the instrument; raised by the CommsError signal and by the Type setter.
        /// </summary>
        public bool CommsError
        {
            get { return instrumentBase.CommsError; }
        }
        /// <summary>
        /// With mixed outputs, AnyOn and AnyOff are both true; with no channels, both are false.
        /// </summary>
        public bool AnyOn
        {
            get { return Channels.Any(p => p.IsOn == true); }
        }
        public bool AnyOff
        {
            get { return Channels.Any(p => p.IsOn == false); }
        }
        /// <summary>
        /// White while any output is on. IconOnColour is always the opposite brush.
        /// </summary>
        public SolidColorBrush OnColour
        {
            get { return AnyOn ? Brushes.White : Brushes.Black; }
        }
        public SolidColorBrush IconOnColour
        {
            get { return AnyOn ? Brushes.Black : Brushes.White; }
        }
        public bool SelectedChannelIsOn
        {
            get
            {
                return ChannelSelected.IsOn;
            }
        }
        #endregion

        #region Select Instrument Control Properties

        /// <summary>
        /// Builds a new collection on every read: index 0 is always the "None" entry, then
        /// ComPortsAll in order, so index k refers to ComPortsAll[k - 1]. The entries themselves
        /// are shared objects.
        /// </summary>
        public ObservableCollection<PortInterfaceBase> PortNames
        {
            get
            {
                ObservableCollection<PortInterfaceBase> names = new ObservableCollection<PortInterfaceBase>();

                names.Add(disconnectedPort);
                foreach (PortInterfaceBase port in TopLevelModel.Instance.ComPortsAll)
                {
                    names.Add(port);
                }
                return names;
            }
        }


        /// <summary>
        /// Acts only when the value changes. HandleSelected runs before the notifications, so the
        /// port has already been applied when the view hears of the new index.
        /// </summary>
        public int SelectedPortIndex
        {
            get { return selectedPortIndex; }
            set
            {
                if (selectedPortIndex != value)
                {
                    selectedPortIndex = value;
                    HandleSelected();
                    RaisePropertyChanged("SelectedPortIndex");
                    RaisePropertyChanged("NameToolTip");
                }
            }
        }
        /// <summary>
        /// Rules: a pick with an empty PortName is ignored. Picking the port this holder already
        /// owns while connected disconnects it. A port in use by another holder is refused.
        /// Otherwise the old port is released and the new one is claimed and connected.
        /// </summary>
        public PortInterfaceBase SelectedPort
        {
            get { return selectedPort; }
            set
            {
                try
                {
                    // Returns early, but the finally block still queues the index reset.
                    if (value.PortName == "")
                    {
                        return;
                    }
                    //clicked is current
                    if (instrumentBase.Id == value.InstrumentHolderId)
                    {
                        // The owned port is picked again while an instrument is connected, so the
                        // pick works as a toggle and disconnects it.
                        if (selectedPort.InstType != Instrument.InstrumentType.None)
                        {
                            DisconnectExecute();
                            // PortNames[selectedPortIndex] is the entry just picked, and the
                            // setter received that same object, so the claim is cleared on the
                            // shared port.
                            PortNames[selectedPortIndex].InstrumentHolderId = -1;
                            PortNames[selectedPortIndex].IsConnected = false;
                            // The freed port is let go, so a later pick cannot clean up a port
                            // that another holder has claimed since.
                            selectedPort = disconnectedPort;
                            // Refreshes the selected channel, the full display and the readings so
                            // the view shows the disconnected state.
                            UpdateSelected();
                            UpdateDisplay();
                            UpdateReadings();
                            return;
                        }
                    }
                    else
                    {//new Selected already in use
                        // Another holder has marked this port as in use, so the pick is refused
                        // and the current port stays.
                        if (value.IsConnected)
                        {
                            return;
                        }
                    }
                    // Switching to a port not owned by this holder: any instrument still connected
                    // through the old port is disconnected and its claim cleared first.
                    if (instrumentBase.Id != value.InstrumentHolderId)
                    {
                        if (selectedPort.InstType != Instrument.InstrumentType.None)
                        {
                            //Exit and clean up old port
                            DisconnectExecute();
                            SelectedPort.InstrumentHolderId = -1;
                            SelectedPort.IsConnected = false;
                            UpdateSelected();
                            UpdateDisplay();
                            UpdateReadings();
                        }
                    }
                    selectedPort = value;
                    // A port with InstType None, such as the "None" entry, only becomes the
                    // selection and is not connected.
                    if (selectedPort.InstType != Instrument.InstrumentType.None)
                    {
                        // The port is claimed with this holder's Id, and its identity is copied
                        // into the instrument through the wrapper setters, which raise their
                        // notifications. ConnectExecute then connects through the new
                        // SelectedPort.
                        SelectedPort.InstrumentHolderId = instrumentBase.Id;
                        InstrumentSettings = SelectedPort.InstSettings;
                        Port = SelectedPort.PortName;
                        Name = SelectedPort.InstName;
                        Fullname = SelectedPort.InstFullname;
                        Type = SelectedPort.InstType;
                        ConnectExecute();
                        // The channel view models are pointed at the instrument's Channel objects
                        // after connecting, as the Connected handler also does.
                        for (int i = 0; i < instrumentBase.Channels.Count; i++)
                        {
                            Channels[i].Channel = instrumentBase.Channels[i];
                        }
                        // Marks the port as in use, so another holder's setter refuses it at the
                        // value.IsConnected check.
                        SelectedPort.IsConnected = true;
                    }
                    RaisePropertyChanged("SelectedPort");
                }
                finally
                {
                    // Runs on every path, including early returns. Resetting to -1 also means that
                    // picking the same entry again is a change of index, so it reaches this setter
                    // again.
                    Dispatcher.CurrentDispatcher.BeginInvoke((Action)(() => { SelectedPortIndex = -1; }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
            }
        }
        #endregion

        #region Pos Supply Warning


        /// <summary>
        /// Constant tooltip texts, one for each warning flag: dropout, input limiting and input
        /// saturation.
        /// </summary>
        public string IsDropOutToolTip
        {
            get
            {
                return "Instrument in voltage dropout mode.\r\nVoltage below Dropout: the load is not conducting current because the source voltage is below the dropout voltage setting.";
            }
        }
        public string IsInputLimitingToolTip
        {
            get
            {
                return "Instrument in power limit mode.\r\nInput nonlinearity: the load is not conducting the current expected because the power limit circuit is restricting it.";
            }
        }
        public string IsInputSaturatedToolTip
        {
            get
            {
                return "Instrument in low voltage mode.\r\nInput saturation: the load cannot conduct the current required because there is insufficient voltage from the source.";
            }
        }


        #endregion

        #endregion

    }
}
