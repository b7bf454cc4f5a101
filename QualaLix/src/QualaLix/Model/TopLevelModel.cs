using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Instrument;
using MvvmHelper;

namespace QualaLix.Model
{
    /// <summary>
    /// The program's top-level model, created once at start. It holds the instrument slots, every
    /// known port, the known instrument definitions from the shipped configuration and the
    /// sequence models, and runs the serial port scan.
    /// Listeners react to the change names "FlagPortsUpdated" (a port scan ended, whether or not
    /// it found anything, or a network device was added), "ConfigUpdated", "CheckPortsMessages",
    /// "CheckPortsProgress" and "NewStepFlag" (relayed from each instrument).
    /// </summary>
    public class TopLevelModel : ObservableObject
    {
        #region Private Variables
        private static TopLevelModel instance;
        private static readonly object instanceLock = new object();

        /// <summary>
        /// Folder of the shipped configuration, beside the program.
        /// </summary>
        private static readonly string configFolder = Path.Combine(AppContext.BaseDirectory, "Config");
        private const string applicationConfigFile = "ApplicationConfig.xml";

        private readonly ObservableCollection<InstrumentBase> instrumentsBase = new ObservableCollection<InstrumentBase>();
        private readonly ObservableCollection<PortInterfaceBase> comPortsAll = new ObservableCollection<PortInterfaceBase>();
        private readonly List<GenericInstrument> knownInstrumentTypes = new List<GenericInstrument>();
        private readonly ObservableCollection<SequenceModel> sequenceModels = new ObservableCollection<SequenceModel>();

        /// <summary>
        /// The context of the thread that created the model (the UI thread in the program, none in
        /// tests). Changes to ComPortsAll are made on it, because the views bind to the collection.
        /// </summary>
        private readonly SynchronizationContext uiContext;
        private int checkPortsProgress;
        private string checkPortsMessages = "";
        private int sequenceNumber;
        #endregion

        #region Constructors
        /// <summary>
        /// Loads the shipped configuration, then creates the instrument slots with the
        /// not-connected settings. Nothing here reads Instance, so creation does not re-enter it.
        /// </summary>
        private TopLevelModel()
        {
            uiContext = SynchronizationContext.Current;
            LoadConfiguration();
            for (int i = 0; i < SydaNiaInstControlConstants.MAX_INST; i++)
            {
                InstrumentBase instrumentBase = new InstrumentBase { Id = i };
                instrumentBase.InstrumentSettings = GetDefaultInstrument();
                // Instruments raise NewStepFlag on themselves; the sequence views listen here.
                instrumentBase.PropertyChanged += InstrumentBase_PropertyChanged;
                instrumentsBase.Add(instrumentBase);
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// The single model, created on first read.
        /// </summary>
        public static TopLevelModel Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new TopLevelModel();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// The instrument slots, MAX_INST of them, with Id 0 upwards.
        /// </summary>
        public ObservableCollection<InstrumentBase> InstrumentsBase
        {
            get { return instrumentsBase; }
        }

        /// <summary>
        /// Every identified port, serial or network. Shared by all instrument holders.
        /// </summary>
        public ObservableCollection<PortInterfaceBase> ComPortsAll
        {
            get { return comPortsAll; }
        }

        /// <summary>
        /// Port scan progress, 0 to 100.
        /// </summary>
        public int CheckPortsProgress
        {
            get { return checkPortsProgress; }
            set
            {
                checkPortsProgress = value;
                RaisePropertyChanged("CheckPortsProgress");
            }
        }

        /// <summary>
        /// Port scan log text, one line per step.
        /// </summary>
        public string CheckPortsMessages
        {
            get { return checkPortsMessages; }
            set
            {
                checkPortsMessages = value;
                RaisePropertyChanged("CheckPortsMessages");
            }
        }

        /// <summary>
        /// The instrument definitions named in the application configuration, in its order.
        /// </summary>
        public IEnumerable<GenericInstrument> KnownInstrumentTypes
        {
            get { return knownInstrumentTypes; }
        }

        /// <summary>
        /// Every sequence model, so two sequences do not claim the same instrument channel.
        /// </summary>
        public ObservableCollection<SequenceModel> SequenceModels
        {
            get { return sequenceModels; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The not-connected settings: MAX_CHANNELS channels, soft keys labelled "-" (which
        /// disables their buttons) with empty commands. A new object on each call.
        /// </summary>
        public GenericInstrument GetDefaultInstrument()
        {
            GenericInstrument defaultInstrument = new GenericInstrument();
            defaultInstrument.NumChannels = SydaNiaInstControlConstants.MAX_CHANNELS;
            defaultInstrument.SoftKeyOne.Label = "-";
            defaultInstrument.SoftKeyOne.Command = "";
            defaultInstrument.SoftKeyTwo.Label = "-";
            defaultInstrument.SoftKeyTwo.Command = "";
            return defaultInstrument;
        }

        /// <summary>
        /// Each sequence model takes the next ID at construction.
        /// </summary>
        public int GetNextSequenceNumber()
        {
            return Interlocked.Increment(ref sequenceNumber);
        }

        /// <summary>
        /// Adds a network instrument found by the connection dialog to the known ports.
        /// </summary>
        /// <param name="deviceDescription">IP address or host name.</param>
        /// <param name="portNumber">TCP port.</param>
        /// <param name="instSettings">The matched instrument definition.</param>
        /// <param name="type">Instrument type of the definition.</param>
        /// <param name="name">Instrument name of the definition.</param>
        /// <param name="fullname">The *IDN? reply; it is split into model, serial number and firmware.</param>
        public void AddNetworkDevice(string deviceDescription, int portNumber, GenericInstrument instSettings, InstrumentType type, string name, string fullname)
        {
            EthernetPortInterface port = new EthernetPortInterface
            {
                PortName = deviceDescription,
                PortNumber = portNumber,
                InstSettings = instSettings,
                InstType = type,
                InstName = name,
                InstFullname = fullname
            };
            OnUiThread(() => comPortsAll.Add(port));
            // The holders rebuild their port lists on this notification.
            RaisePropertyChanged("FlagPortsUpdated");
        }

        /// <summary>
        /// Scans the serial ports that no instrument slot is using: pings each one, identifies the
        /// reply against the known instrument types and adds identified ports to ComPortsAll.
        /// Runs on a worker thread; raises FlagPortsUpdated at the end, whatever was found.
        /// </summary>
        public void CheckPorts()
        {
            string[] portNames = SerialPort.GetPortNames();
            CheckPortsProgress = 0;
            for (int i = 0; i < portNames.Length; i++)
            {
                string portName = portNames[i];
                if (!instrumentsBase.Any(inst => inst.Port == portName))
                {
                    CheckPortsMessages += "Checking " + portName + "\n";
                    // An earlier scan's entry for a free port is replaced by this scan's result.
                    OnUiThread(() =>
                    {
                        foreach (PortInterfaceBase old in comPortsAll.Where(p => p.PortType == PortType.Usb && p.PortName == portName && !p.IsConnected).ToList())
                        {
                            comPortsAll.Remove(old);
                        }
                    });
                    UsbPortInterface port = new UsbPortInterface { PortName = portName };
                    if (port.Ping())
                    {
                        GenericInstrument inst = IdentifyInstrument(port.LastReply);
                        if (inst != null)
                        {
                            port.InstSettings = inst;
                            port.InstType = inst.Type;
                            port.InstName = inst.Name;
                            port.InstFullname = port.LastReply;
                            OnUiThread(() => comPortsAll.Add(port));
                            CheckPortsMessages += "Found " + inst.Name + " on " + portName + "\n";
                        }
                        else
                        {
                            CheckPortsMessages += "Unknown instrument on " + portName + ": " + port.LastReply + "\n";
                        }
                    }
                    else
                    {
                        CheckPortsMessages += "No reply on " + portName + "\n";
                    }
                }
                CheckPortsProgress = (i + 1) * 100 / portNames.Length;
            }
            CheckPortsProgress = 100;
            RaisePropertyChanged("FlagPortsUpdated");
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Reads the application configuration and each instrument definition it names (paths
        /// relative to the Config folder), unescaping each definition once.
        /// </summary>
        private void LoadConfiguration()
        {
            ApplicationConfig applicationConfig;
            using (FileStream stream = File.OpenRead(Path.Combine(configFolder, applicationConfigFile)))
            {
                applicationConfig = (ApplicationConfig)new XmlSerializer(typeof(ApplicationConfig)).Deserialize(stream);
            }
            XmlSerializer instrumentSerializer = new XmlSerializer(typeof(GenericInstrument));
            knownInstrumentTypes.Clear();
            foreach (InstrumentConfig instrumentConfig in applicationConfig.KnownInstrumentConfigs)
            {
                using (FileStream stream = File.OpenRead(Path.Combine(configFolder, instrumentConfig.FilePath)))
                {
                    GenericInstrument inst = (GenericInstrument)instrumentSerializer.Deserialize(stream);
                    inst.UnEscapeStrings();
                    knownInstrumentTypes.Add(inst);
                }
            }
            RaisePropertyChanged("ConfigUpdated");
        }

        /// <summary>
        /// Finds the known instrument type for an *IDN? reply, by the rules of the connection
        /// dialog: the reply must contain the IdnKey; the first such type whose serial rules pass
        /// wins, otherwise the last key match. Null if no key matches.
        /// Serial rules: the serial is the third comma field when there are four or more. An empty
        /// AllowedSerialNum accepts any serial, "NON-ZERO" rejects "0" and "0" requires "0"; each
        /// length rule is skipped when it is -1.
        /// </summary>
        private GenericInstrument IdentifyInstrument(string reply)
        {
            GenericInstrument found = null;
            foreach (GenericInstrument inst in knownInstrumentTypes)
            {
                if (reply.Contains(inst.IdnKey))
                {
                    found = inst;
                    string serialNoString = "";
                    string[] replySplits = reply.Split(',');
                    if (replySplits.Length >= 4)
                    {
                        serialNoString = replySplits[2].Trim();
                    }
                    if ((inst.AllowedSerialNum == "" ||
                        (inst.AllowedSerialNum.ToUpper() == "NON-ZERO" && serialNoString != "0") ||
                        (inst.AllowedSerialNum.ToUpper() == "0" && serialNoString == "0")) &&
                        (inst.MinSerialNumberLength == -1 || serialNoString.Length >= inst.MinSerialNumberLength) &&
                        (inst.SerialNumberLength == -1 || serialNoString.Length == inst.SerialNumberLength))
                    {
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Runs a change to a bound collection on the thread that created the model, waiting for
        /// it; runs it here when there is no such context or this is that thread.
        /// </summary>
        private void OnUiThread(Action action)
        {
            if (uiContext == null || SynchronizationContext.Current == uiContext)
            {
                action();
            }
            else
            {
                uiContext.Send(state => action(), null);
            }
        }

        /// <summary>
        /// Relays each instrument's NewStepFlag, so the sequence graphs redraw.
        /// </summary>
        private void InstrumentBase_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "NewStepFlag")
            {
                RaisePropertyChanged("NewStepFlag");
            }
        }
        #endregion
    }
}
