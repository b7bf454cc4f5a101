/*
 * Lets the user enter an instrument's network address, either an IP address or a host name, with a
 * TCP port, checks it, and adds it to the top-level model as a network device. PingExecute pings
 * the address, then opens a socket, sends "*IDN?" and matches the reply against the model's known
 * instrument types, filling the Found fields and the matched settings. UseDevice is enabled only
 * while FoundType is not None, and editing the address, host name, port or mode resets FoundType,
 * so every change needs a new ping before the device can be added.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Windows.Input;
using MvvmDialogs.ViewModels;
using MvvmHelper;

namespace QualaLix.ViewModel
{
    public class ConfigureConnectionViewModel : ObservableObject, IUserDialogViewModel
    {
        /// <summary>
        /// Chains to the constructor that takes the shared model, then records modality.
        /// </summary>
        public ConfigureConnectionViewModel(bool isModal = true) : this(Model.TopLevelModel.Instance)
        {
            IsModal = isModal;
        }

        /// <summary>
        /// Port used for the socket opened after a successful ping; the user can change it.
        /// </summary>
        private int portNumber = 9221;
        private string lastCommand;
        private string lastReply;
        /// <summary>
        /// True uses AddressText as the target, false uses HostName.
        /// </summary>
        private bool isIpAdressMode = true;
        private readonly Model.TopLevelModel mainModel;
        private Instrument.InstrumentType foundType;
        private string foundName;
        private string foundFullname;
        /// <summary>
        /// Set only when a reply matches a known type, and left from an earlier ping otherwise;
        /// UseDevice is blocked then because FoundType is None.
        /// </summary>
        private Instrument.GenericInstrument foundInstSettings;
        private bool pingSuccess;
        private string addressText;
        private string hostName;

        public ConfigureConnectionViewModel(Model.TopLevelModel pMainModel)
        {
            mainModel = pMainModel;
        }

        public RelayCommand CloseCommand
        {
            get { return new RelayCommand(CloseExecute, CanCloseExecute); }
        }

        /// <summary>
        /// Each read gives a new command whose enabled state comes from CanPingExecute.
        /// </summary>
        public ICommand Ping
        {
            get { return new RelayCommand(PingExecute, CanPingExecute); }
        }

        public ICommand UseDevice
        {
            get { return new RelayCommand(UseDeviceExecute, CanUseDeviceExecute); }
        }

        public Action<ConfigureConnectionViewModel> OnCloseRequest { get; set; }

        public string LastCommand
        {
            get { return lastCommand; }
            set
            {
                if (lastCommand != value)
                {
                    lastCommand = value;
                    RaisePropertyChanged("LastCommand");
                }
            }
        }

        public string LastReply
        {
            get { return lastReply; }
            set
            {
                if (lastReply != value)
                {
                    lastReply = value;
                    RaisePropertyChanged("LastReply");
                }
            }
        }

        public Instrument.InstrumentType FoundType
        {
            get { return foundType; }
            set
            {
                if (foundType != value)
                {
                    foundType = value;
                    RaisePropertyChanged("FoundType");
                }
            }
        }

        public string FoundName
        {
            get { return foundName; }
            set
            {
                if (foundName != value)
                {
                    foundName = value;
                    RaisePropertyChanged("FoundName");
                }
            }
        }

        public string FoundFullname
        {
            get { return foundFullname; }
            set
            {
                if (foundFullname != value)
                {
                    foundFullname = value;
                    RaisePropertyChanged("FoundFullname");
                }
            }
        }

        /// <summary>
        /// Raises no notification for AddressText itself; only the FoundType notification follows a
        /// change.
        /// </summary>
        public string AddressText
        {
            get { return addressText; }
            set
            {
                if (addressText != value)
                {
                    addressText = value;
                    // An edited address, host name or port has not been checked, so UseDevice
                    // waits for the next ping.
                    FoundType = Instrument.InstrumentType.None;
                }
            }
        }

        public bool IsIpAddressMode
        {
            get { return isIpAdressMode; }
            set
            {
                if (isIpAdressMode != value)
                {
                    isIpAdressMode = value;
                    FoundType = Instrument.InstrumentType.None;
                    RaisePropertyChanged("IsIpAddressMode");
                }
            }
        }

        public string HostName
        {
            get { return hostName; }
            set
            {
                if (hostName != value)
                {
                    hostName = value;
                    FoundType = Instrument.InstrumentType.None;
                }
            }
        }

        /// <summary>
        /// Exposes the model's own collection, so devices added by UseDeviceExecute appear in it.
        /// </summary>
        public ObservableCollection<Model.PortInterfaceBase> PortNames
        {
            get { return mainModel.ComPortsAll; }
        }

        public bool PingSuccess
        {
            get { return pingSuccess; }
            set
            {
                if (pingSuccess != value)
                {
                    pingSuccess = value;
                    RaisePropertyChanged("PingSuccess");
                }
            }
        }

        public int PortNumber
        {
            get { return portNumber; }
            set
            {
                if (portNumber != value)
                {
                    portNumber = value;
                    FoundType = Instrument.InstrumentType.None;
                    RaisePropertyChanged("PortNumber");
                }
            }
        }

        /// <summary>
        /// Pings the target chosen by the mode, then identifies the instrument over a socket and
        /// fills the Found fields. It returns early only for a null AddressText or an empty
        /// HostName; the command guard already blocks an empty AddressText.
        /// </summary>
        public void PingExecute()
        {
            bool pingable = false;
            Ping pinger = null;
            string addressToUse;
            if (IsIpAddressMode)
            {
                if (AddressText == null)
                {
                    return;
                }
                addressToUse = AddressText;
            }
            else
            {
                if (string.IsNullOrEmpty(HostName))
                {
                    return;
                }
                addressToUse = HostName;
            }
            try
            {
                // Every exception from creating or sending the ping counts as an unreachable
                // target, not as an error shown to the user.
                pinger = new Ping();
                PingReply reply = pinger.Send(addressToUse);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                // swallow exception and later report ping failure
            }
            catch (Exception)
            {
                // swallow exception and later report ping failure
            }
            finally
            {
                if (pinger != null)
                {
                    pinger.Dispose();
                }
            }
            // Set before the socket attempt, so a later socket or query failure still leaves
            // PingSuccess true.
            PingSuccess = pingable;

            Model.EthernetClient ethClient = null;
            try
            {
                if (pingable)
                {
                    // Attempt to open instrument
                    ethClient = new Model.EthernetClient(500);

                    // open socket
                    ethClient.OpenSocket(addressToUse, PortNumber);

                    // send command
                    LastCommand = "*IDN?";
                    LastReply = ethClient.QueryMessage(LastCommand);

                    // Reset before the search, so a reply that matches no known key reads as
                    // type None and name "None".
                    FoundType = Instrument.InstrumentType.None;
                    FoundName = "None";
                    FoundFullname = "None";
                    // A matching type whose serial rules pass ends the search; if a key matches
                    // but the rules fail, its values remain unless a later matching type
                    // overwrites them.
                    foreach (var inst in mainModel.KnownInstrumentTypes)
                    {
                        // Ordinal, case-sensitive substring test of the raw reply against each
                        // type's IdnKey.
                        if (lastReply.Contains(inst.IdnKey))
                        {
                            // Check the serial number is satisfied
                            foundInstSettings = inst;
                            FoundType = inst.Type;
                            FoundName = inst.Name;
                            FoundFullname = LastReply;

                            // Split lastReply with ','
                            var delimiters = new[] { ',' };
                            string serialNoString = "";  // if cannot be found
                            string[] lastReplySplits = LastReply.Split(delimiters);
                            // A reply "MAKER,MODEL,12345,1.0" splits into four parts and gives
                            // serial "12345"; with fewer than four parts the serial stays empty.
                            if (lastReplySplits.Length >= 4)
                            {
                                // Serial number is 3rd item if 4 are returned
                                serialNoString = lastReplySplits[2].Trim();
                            }

                            // An empty AllowedSerialNum accepts any serial, "NON-ZERO" rejects
                            // only "0", and "0" accepts only "0"; a length setting of -1 turns off
                            // that check. For serial "12345" with minimum 4 and exact length -1,
                            // all tests pass.
                            if ((inst.AllowedSerialNum == "" ||  // First check for allowed serials is empty
                                (inst.AllowedSerialNum.ToUpper() == "NON-ZERO" && serialNoString != "0") ||
                                (inst.AllowedSerialNum.ToUpper() == "0" && serialNoString == "0")) &&
                                (inst.MinSerialNumberLength == -1 || ((serialNoString.Length >= inst.MinSerialNumberLength))) &&
                                (inst.SerialNumberLength == -1 || ((serialNoString.Length == inst.SerialNumberLength))))
                            {
                                break;
                            }
                        }
                    }

                    // close socket
                    ethClient.CloseSocket();
                }
                else
                {
                    // An unreachable address clears the type, so UseDevice stays disabled.
                    FoundType = Instrument.InstrumentType.None;
                    FoundName = "";
                }
            }
            catch (Exception ex)
            {
                // Failures to open the socket or to query land here and are shown as an error,
                // after the socket is closed. Found fields may already be partly updated.
                ethClient?.CloseSocket();
                // The error box goes to the main view model's dialog list, not to this dialog.
                new MessageBoxViewModel("Comms error:\n   " + ex.Message + "\nCheck the port number", "Error") { Buttons = System.Windows.MessageBoxButton.OK, Image = System.Windows.MessageBoxImage.Error }.Show(MainViewModel.Instance.Dialogs);
            }
        }

        private bool CanPingExecute()
        {
            // Only the field for the current mode needs text.
            return (IsIpAddressMode && !string.IsNullOrEmpty(AddressText)) || (!IsIpAddressMode && !string.IsNullOrEmpty(HostName));
        }

        /// <summary>
        /// Passes the field the current mode selects, the port, and the values from the last
        /// successful identification, then notifies so bound port lists refresh.
        /// </summary>
        public void UseDeviceExecute()
        {
            string deviceDescription;
            if (IsIpAddressMode)
            {
                deviceDescription = AddressText;
            }
            else
            {
                deviceDescription = HostName;
            }
            mainModel.AddNetworkDevice(deviceDescription, PortNumber, foundInstSettings, FoundType, FoundName, FoundFullname);
            RaisePropertyChanged("PortNames");
        }

        /// <summary>
        /// FoundType is None until a ping matches a known type, and again after any edit.
        /// </summary>
        private bool CanUseDeviceExecute()
        {
            return FoundType != Instrument.InstrumentType.None;
        }

        public void Close()
        {
            if (DialogClosing != null)
            {
                DialogClosing(this, new EventArgs());
            }
        }

        public void Show(IList<IDialogViewModel> collection)
        {
            collection.Add(this);
        }

        /// <summary>
        /// Same path as RequestClose: the callback if set, else Close.
        /// </summary>
        private void CloseExecute()
        {
            if (OnCloseRequest != null)
            {
                OnCloseRequest(this);
            }
            else
            {
                Close();
            }
        }

        private bool CanCloseExecute()
        {
            return true;
        }

        public bool IsModal { get; private set; }

        public virtual void RequestClose()
        {
            if (OnCloseRequest != null)
                OnCloseRequest(this);
            else
                Close();
        }

        public event EventHandler DialogClosing;
    }
}
