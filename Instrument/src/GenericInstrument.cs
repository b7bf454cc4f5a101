/*
 * Holds the full description of one instrument model as a mutable settings object: identity and
 * serial-number rules, the command strings for reading values, units and status registers, the bit
 * masks applied to status words, display formatting, link timeouts, two soft keys and two trees of
 * sub-menus. The constructor fills in a disconnected default profile. Callers then overwrite
 * whichever properties a model needs through plain get/set pairs that do no validation.
 * UnEscapeStrings is a separate pass that walks the soft keys and both menu trees and
 * XML-unescapes their text in place; no setter runs it.
 */
using System.Collections.Generic;

namespace Instrument
{
    public class GenericInstrument
    {
        #region Private Variables

        /// <summary>
        /// The name starts as "Not Connected", so a fresh instance reads as the no-instrument
        /// profile until it is overwritten.
        /// </summary>
        private string name;
        /// <summary>
        /// idnKey has no constructor default and stays null until assigned, as do getLSR, getISR,
        /// getITR and opAllCommand. Most other command strings start as empty strings, so readers
        /// must allow for both null and empty.
        /// </summary>
        private string idnKey;
        /// <summary>
        /// allowedSerialNum starts as an empty string, not null.
        /// </summary>
        private string allowedSerialNum;
        /// <summary>
        /// Both serial-number lengths start at -1, which no string length can equal, so an
        /// unconfigured value cannot match a real length.
        /// </summary>
        private int minSerialNumberLength;
        private int serialNumberLength;

        /// <summary>
        /// type starts as InstrumentType.None. numChannels is left at the field default of 0, which
        /// matches the disconnected profile.
        /// </summary>
        private InstrumentType type;
        private int numChannels;
        /// <summary>
        /// sendChannel is never set in the constructor, so it stays false.
        /// </summary>
        private bool sendChannel;
        /// <summary>
        /// Channel-enabled support defaults to false, and its query string defaults to empty.
        /// </summary>
        private bool canGetChannelEnabled;
        private string getChannelEnabled;
        /// <summary>
        /// The reading queries start as a single space rather than an empty string, so
        /// string.IsNullOrEmpty reports them as present: IsNullOrEmpty(" ") is false.
        /// </summary>
        private string getPrimaryValue;
        private string getSecondaryValue;
        /// <summary>
        /// Both stop commands start empty.
        /// </summary>
        private string getPrimaryValueStopCommand;
        private string getSecondaryValueStopCommand;
        private string primaryUnits;
        private string secondaryUnits;
        /// <summary>
        /// toggleChannelCommand starts empty.
        /// </summary>
        private string toggleChannelCommand;
        /// <summary>
        /// The constructor gives each instance its own SoftKey objects, so two profiles share a
        /// soft key only if a setter assigns the same one to both.
        /// </summary>
        private SoftKey softKeyOne;
        private SoftKey softKeyTwo;
        /// <summary>
        /// Both lists start empty rather than null. Each one is a fresh list per instance.
        /// </summary>
        private List<SubMenu> subMenu;
        private List<SubMenu> otherSettings;

        /// <summary>
        /// canGetESR defaults to true. LSR, ISR and ITR support keep the field default of false,
        /// and their query strings stay null until set. lsrChannels starts empty.
        /// </summary>
        private bool canGetESR;
        private bool canGetLSR;
        private string lsrChannels;
        private string getLSR;
        private bool canGetISR;
        private string getISR;
        private bool canGetITR;
        private string getITR;
        /// <summary>
        /// canGetOP defaults to true, while hasOpall and opAlwaysOn default to false.
        /// </summary>
        private bool hasOpall;
        private string opAllCommand;
        private bool canGetOP;
        private bool opAlwaysOn;

        /// <summary>
        /// By default CV takes bit value 1, CC 2, OVP 4 and OCP 8, one distinct bit each, and every
        /// other mask is 0. For example, a status word of 15 (binary 1111) ANDed with each mask
        /// gives a non-zero result for those four and 0 for the rest, because ANDing with 0 always
        /// yields 0.
        /// </summary>
        private int ccMask;
        private int cvMask;
        private int cpMask;
        private int ocpMask;
        private int ovpMask;
        private int otpMask;
        private int oppMask;
        private int faultMask;
        private int tripMask;
        private int tripLinkMask;
        private int senseTripMask;
        private int dropOutMask;
        private int inputLimitingMask;
        private int inputSaturatedMask;
        private int inputDisabledMask;
        private int power600WWarningMask;

        /// <summary>
        /// Help display starts off.
        /// </summary>
        private bool showHelp;
        private bool getUnits; // Does it support units?
        /// <summary>
        /// getHasUnits starts false.
        /// </summary>
        private bool getHasUnits;
        /// <summary>
        /// getUnitsType starts as None and the delimiter as empty. Both units commands also start
        /// empty.
        /// </summary>
        private GetUnitsType getUnitsType;
        private string getUnitsDelimiter;
        private string primaryUnitsCommand;
        private string secondaryUnitsCommand;
        /// <summary>
        /// The remove-text flags default to true and the engineering-display flags to false.
        /// </summary>
        private bool getPrimaryRemoveText;
        private bool getSecondaryRemoveText;
        private bool getPrimaryDisplayAsEng;
        private bool getSecondaryDisplayAsEng;
        /// <summary>
        /// The disconnect and reset commands both start empty.
        /// </summary>
        private string disconnectCommand;
        /// <summary>
        /// Engineering display defaults to 3 decimal places. The plain formats default to "0.000",
        /// which as a .NET custom numeric format also gives three decimals: 2.5 becomes "2.500".
        /// </summary>
        private int getPrimaryDisplayAsEngDecimalPlaces;
        private int getSecondaryDisplayAsEngDecimalPlaces;
        private string getPrimaryDisplayFormat;
        private string getSecondaryDisplayFormat;
        private string resetCommand;
        /// <summary>
        /// Timeouts are in milliseconds. Serial read and write default to 2000 (2 s) and Ethernet
        /// read to 500; this class has no Ethernet write timeout.
        /// </summary>
        private int serialReadTimeOut_ms;
        private int serialWriteTimeOut_ms;
        private int ethernetReadTimeOut_ms;
        /// <summary>
        /// Send-once starts false.
        /// </summary>
        private bool getPrimaryValueSendOnce;

        #endregion

        #region Public Functions

        /// <summary>
        /// Every instance starts from this same disconnected default. Fields not assigned here keep
        /// the language defaults of 0, false or null.
        /// </summary>
        public GenericInstrument()
        {
            name = "Not Connected";
            type = InstrumentType.None;
            getPrimaryValue = " ";
            getSecondaryValue = " ";
            primaryUnits = "Volts";
            secondaryUnits = "Amps";
            toggleChannelCommand = "";
            softKeyOne = new SoftKey();
            softKeyTwo = new SoftKey();
            subMenu = new List<SubMenu>();
            otherSettings = new List<SubMenu>();
            allowedSerialNum = "";
            canGetOP = true;
            ccMask = 2;
            cvMask = 1;
            cpMask = 0;
            ocpMask = 8;
            ovpMask = 4;
            otpMask = 0;
            oppMask = 0;
            faultMask = 0;
            tripMask = 0;
            tripLinkMask = 0;
            senseTripMask = 0;
            dropOutMask = 0;
            inputLimitingMask = 0;
            inputSaturatedMask = 0;
            inputDisabledMask = 0;
            power600WWarningMask = 0;
            minSerialNumberLength = -1;
            serialNumberLength = -1;
            canGetChannelEnabled = false;
            getChannelEnabled = "";
            showHelp = false;
            opAlwaysOn = false;
            getUnits = false;
            primaryUnitsCommand = "";
            secondaryUnitsCommand = "";
            canGetESR = true;
            getHasUnits = false;
            getUnitsType = GetUnitsType.None;
            getUnitsDelimiter = "";
            getPrimaryRemoveText = true;
            getSecondaryRemoveText = true;
            getPrimaryDisplayAsEng = false;
            getSecondaryDisplayAsEng = false;
            resetCommand = "";
            lsrChannels = "";
            disconnectCommand = "";
            getPrimaryValueStopCommand = "";
            getSecondaryValueStopCommand = "";
            getPrimaryDisplayAsEngDecimalPlaces = 3;
            getSecondaryDisplayAsEngDecimalPlaces = 3;
            getPrimaryDisplayFormat = "0.000";
            getSecondaryDisplayFormat = "0.000";
            serialReadTimeOut_ms = 2000;
            serialWriteTimeOut_ms = 2000;
            ethernetReadTimeOut_ms = 500;
            getPrimaryValueSendOnce = false;
        }

        public bool ShowHelp { get => showHelp; set => showHelp = value; }
        public string Name { get => name; set => name = value; }
        public string IdnKey { get => idnKey; set => idnKey = value; }

        public string AllowedSerialNum
        {
            get => allowedSerialNum;
            set => allowedSerialNum = value;
        }

        public int MinSerialNumberLength
        {
            get => minSerialNumberLength;
            set => minSerialNumberLength = value;
        }

        public int SerialNumberLength
        {
            get => serialNumberLength;
            set => serialNumberLength = value;
        }

        public string DisconnectCommand { get => disconnectCommand; set => disconnectCommand = value; }

        public InstrumentType Type { get => type; set => type = value; }
        public int NumChannels { get => numChannels; set => numChannels = value; }

        public int SerialReadTimeOut_ms { get => serialReadTimeOut_ms; set => serialReadTimeOut_ms = value; }
        public int SerialWriteTimeOut_ms { get => serialWriteTimeOut_ms; set => serialWriteTimeOut_ms = value; }
        public int EthernetReadTimeOut_ms { get => ethernetReadTimeOut_ms; set => ethernetReadTimeOut_ms = value; }

        public bool SendChannel { get => sendChannel; set => sendChannel = value; }
        public string GetPrimaryValue { get => getPrimaryValue; set => getPrimaryValue = value; }
        public string GetSecondaryValue { get => getSecondaryValue; set => getSecondaryValue = value; }
        public bool GetPrimaryValueSendOnce { get => getPrimaryValueSendOnce; set => getPrimaryValueSendOnce = value; }

        public string GetPrimaryValueStopCommand
        {
            get => getPrimaryValueStopCommand;
            set => getPrimaryValueStopCommand = value;
        }

        public string GetSecondaryValueStopCommand
        {
            get => getSecondaryValueStopCommand;
            set => getSecondaryValueStopCommand = value;
        }

        public bool GetPrimaryRemoveText { get => getPrimaryRemoveText; set => getPrimaryRemoveText = value; }
        public bool GetSecondaryRemoveText { get => getSecondaryRemoveText; set => getSecondaryRemoveText = value; }
        public bool GetPrimaryDisplayAsEng { get => getPrimaryDisplayAsEng; set => getPrimaryDisplayAsEng = value; }

        public int GetPrimaryDisplayAsEngDecimalPlaces
        {
            get => getPrimaryDisplayAsEngDecimalPlaces;
            set => getPrimaryDisplayAsEngDecimalPlaces = value;
        }

        public int GetSecondaryDisplayAsEngDecimalPlaces
        {
            get => getSecondaryDisplayAsEngDecimalPlaces;
            set => getSecondaryDisplayAsEngDecimalPlaces = value;
        }

        public string GetPrimaryDisplayFormat { get => getPrimaryDisplayFormat; set => getPrimaryDisplayFormat = value; }

        public string GetSecondaryDisplayFormat
        {
            get => getSecondaryDisplayFormat;
            set => getSecondaryDisplayFormat = value;
        }

        public bool GetSecondaryDisplayAsEng { get => getSecondaryDisplayAsEng; set => getSecondaryDisplayAsEng = value; }
        public string PrimaryUnits { get => primaryUnits; set => primaryUnits = value; }
        public string SecondaryUnits { get => secondaryUnits; set => secondaryUnits = value; }
        public bool GetUnits { get => getUnits; set => getUnits = value; }
        public bool GetHasUnits { get => getHasUnits; set => getHasUnits = value; }
        public GetUnitsType GetUnitsType { get => getUnitsType; set => getUnitsType = value; }
        public string GetUnitsDelimiter { get => getUnitsDelimiter; set => getUnitsDelimiter = value; }
        public string PrimaryUnitsCommand { get => primaryUnitsCommand; set => primaryUnitsCommand = value; }
        public string SecondaryUnitsCommand { get => secondaryUnitsCommand; set => secondaryUnitsCommand = value; }

        public string ToggleChannelCommand { get => toggleChannelCommand; set => toggleChannelCommand = value; }
        public bool CanGetESR { get => canGetESR; set => canGetESR = value; }
        public bool CanGetLSR { get => canGetLSR; set => canGetLSR = value; }
        public string LSRChannels { get => lsrChannels; set => lsrChannels = value; }
        public string GetLSR { get => getLSR; set => getLSR = value; }
        public bool CanGetISR { get => canGetISR; set => canGetISR = value; }
        public string GetISR { get => getISR; set => getISR = value; }
        public bool CanGetITR { get => canGetITR; set => canGetITR = value; }
        public string GetITR { get => getITR; set => getITR = value; }
        public bool CanGetOP { get => canGetOP; set => canGetOP = value; }
        public bool OpAlwaysOn { get => opAlwaysOn; set => opAlwaysOn = value; }

        public int CCMask { get => ccMask; set => ccMask = value; }
        public int CVMask { get => cvMask; set => cvMask = value; }
        public int CPMask { get => cpMask; set => cpMask = value; }
        public int OCPMask { get => ocpMask; set => ocpMask = value; }
        public int OVPMask { get => ovpMask; set => ovpMask = value; }
        public int OTPMask { get => otpMask; set => otpMask = value; }
        public int OPPMask { get => oppMask; set => oppMask = value; }
        public int FaultMask { get => faultMask; set => faultMask = value; }
        public int TripMask { get => tripMask; set => tripMask = value; }
        public int TripLinkMask { get => tripLinkMask; set => tripLinkMask = value; }
        public int SenseTripMask { get => senseTripMask; set => senseTripMask = value; }
        public int DropOutMask { get => dropOutMask; set => dropOutMask = value; }
        public int InputLimitingMask { get => inputLimitingMask; set => inputLimitingMask = value; }
        public int InputSaturatedMask { get => inputSaturatedMask; set => inputSaturatedMask = value; }
        public int InputDisabledMask { get => inputDisabledMask; set => inputDisabledMask = value; }
        public int Power600WWarningMask { get => power600WWarningMask; set => power600WWarningMask = value; }
        public bool CanGetChannelEnabled { get => canGetChannelEnabled; set => canGetChannelEnabled = value; }
        public string GetChannelEnabled { get => getChannelEnabled; set => getChannelEnabled = value; }
        public bool HasOpall { get => hasOpall; set => hasOpall = value; }
        public string OpAllCommand { get => opAllCommand; set => opAllCommand = value; }
        public string ResetCommand { get => resetCommand; set => resetCommand = value; }
        /// <summary>
        /// These setters accept null, but UnEscapeStrings calls both soft keys without a check, so
        /// each must hold an instance before that pass runs.
        /// </summary>
        public SoftKey SoftKeyOne { get => softKeyOne; set => softKeyOne = value; }
        public SoftKey SoftKeyTwo { get => softKeyTwo; set => softKeyTwo = value; }

        /// <summary>
        /// Menu exposes the subMenu field and Settings the otherSettings field. Both setters accept
        /// null, which UnEscapeStrings skips.
        /// </summary>
        public List<SubMenu> Menu
        {
            get => subMenu;
            set => subMenu = value;
        }

        public List<SubMenu> Settings
        {
            get => otherSettings;
            set => otherSettings = value;
        }

        /// <summary>
        /// Delegates to object.Equals, so two profiles are equal only when they are the same
        /// reference; field values are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        /// <summary>
        /// Stays consistent with Equals because both use the reference-based object implementation.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Returns the object default, which is the full type name, not the instrument's Name.
        /// </summary>
        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Unescapes only the two soft keys and the Menu and Settings trees, with each SubMenu
        /// recursing into its own children. Name, units and the command strings on this class are
        /// left as they are.
        /// </summary>
        public void UnEscapeStrings()
        {
            SoftKeyOne.UnEscapeStrings();
            SoftKeyTwo.UnEscapeStrings();
            // A null or empty list is skipped. Otherwise the list is walked by index and each
            // element changes in place, so the list itself is never replaced.
            if (Menu != null && Menu.Count > 0)
            {
                for (int i = 0; i < Menu.Count; i++)
                {
                    Menu[i].UnEscapeStrings();
                }
            }
            if (Settings != null && Settings.Count > 0)
            {
                for (int i = 0; i < Settings.Count; i++)
                {
                    Settings[i].UnEscapeStrings();
                }
            }
        }

        #endregion 
    }
}
