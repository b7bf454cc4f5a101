/*
 * Describes how an instrument is reached over a serial (USB) or network (Ethernet) link, and holds
 * the identity details read back from it. The two XmlInclude subclasses let the XML serializer
 * store either kind through the base type. A caller sets PortName and calls Ping. The serial base
 * class opens the port at each candidate baud rate in turn, sends an identification query and
 * waits for a reply line. The Ethernet subclass replaces this with a network echo to the host
 * named in PortName.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

using MvvmHelper;
using Instrument;

using IPStatus = System.Net.NetworkInformation.IPStatus;
using Parity = System.IO.Ports.Parity;

namespace QualaLix.Model
{
    /// <summary>
    /// Base class for serialisation.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlInclude(typeof(UsbPortInterface))]
    [System.Xml.Serialization.XmlInclude(typeof(EthernetPortInterface))]
    public class PortInterfaceBase:ObservableObject
    {
        /// <summary>
        /// Stays None in the base class; each subclass constructor assigns its own PortType.
        /// </summary>
        private PortType portType = PortType.None;      //Derived classes should overwrite this at startup
        private string portName;
        private bool isConnected = false;
        private InstrumentType instType = InstrumentType.None;
        private string instName;
        private string instFullname;
        private string serialNumber;
        private string firmware;
        private string model;
        private GenericInstrument instSettings;
        private string lastCommand;
        private string lastReply;
        private int instrumentHolderId = -1;    //This is an index to serialise the instruments and link them back to the PortInterface class.
        /// <summary>
        /// Only a starting value; Ping overwrites it with each candidate rate it tries.
        /// </summary>
        private int baud = 9600;

        public int Baud
        {
            get { return baud; }
            set { baud = value; }
        }

        public string PortName
        {
            get { return portName; }
            set { portName = value; }
        }
        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                isConnected = value;
            }
        }
        public InstrumentType InstType
        {
            get { return instType; }
            set { instType = value; }
        }
        /// <summary>
        /// Among this class's properties only InstName raises PropertyChanged; the other setters
        /// change their field without notifying bindings.
        /// </summary>
        public string InstName
        {
            get { return instName; }
            set
            {
                instName = value;
                RaisePropertyChanged("InstName");
            }
        }

        public string InstFullname
        {
            get
            {
                return instFullname;
            }
            set
            {
                instFullname = value;
                // Splits the identity text on commas. With four or more fields, fields 1, 2 and 3
                // become model, serial number and firmware, and field 0 is not kept, so "A, B, C,
                // D" gives model B, serial C and firmware D. A shorter value such as NOT_CONNECTED
                // leaves those three unchanged.
                var items = value.Split(',');
                if (items.Length >= 4)
                {
                    model = items[1].Trim();
                    serialNumber = items[2].Trim();
                    firmware = items[3].Trim();
                }
            }
        }
        public string SerialNumber
        {
            get { return serialNumber; }
            set { serialNumber = value; }
        }
        public string Firmware
        {
            get { return firmware; }
            set { firmware = value; }
        }
        public string Model
        {
            get { return model; }
            set { model = value; }
        }
        public GenericInstrument InstSettings
        {
            get
            {
                return instSettings;
            }
            set
            {
                instSettings = value;
                // An empty unit string is replaced by a single space, so after this setter neither
                // unit text has length zero.
                if (instSettings.PrimaryUnits.Length == 0)
                {
                    instSettings.PrimaryUnits = " ";
                }

                if (instSettings.SecondaryUnits.Length == 0)
                {
                    instSettings.SecondaryUnits = " ";
                }
            }
        }

        /// <summary>
        /// The last command to be sent to the instrument.
        /// </summary>
        public string LastCommand
        {
            get
            {
                return lastCommand;
            }
            set
            {
                if (lastCommand != value)
                {
                    lastCommand = value;
                }
            }
        }

        /// <summary>
        /// The last reply from the instrument.
        /// </summary>
        public string LastReply
        {
            get { return lastReply; }
            set
            {
                if (lastReply != value)
                {
                    lastReply = value;
                }
            }
        }

        /// <summary>
        /// Index to allow serialisation of instruments.
        /// </summary>
        public int InstrumentHolderId
        {
            get { return instrumentHolderId; }
            set { instrumentHolderId = value; }
        }
        public PortType PortType
        {
            get { return portType; }
            set { portType = value; }
        }

        /// <summary>
        /// Validate the port name is not null or string empty.
        /// </summary>
        /// <returns>True if valid, false otherwise.</returns>
        private bool PortNameIsValid()
        {
            return this.PortName != null && this.PortName != string.Empty;
        }

        /// <summary>
        /// Send a ping to the instrument to see if it's there.
        /// </summary>
        /// <returns>True if instrument responds.</returns>
        public virtual bool Ping()
        {
            // Rates are tried in this order and the loop stops at the first one that answers,
            // leaving Baud at that rate. If none answers, false is returned with Baud left at
            // 115200.
            List<int> BaudList = new List<int> { 9600, 19200, 115200 };
            foreach (int BaudRate in BaudList)
            {
                Baud = BaudRate;
                if (PingExecute())
                {
                    return true;
                }
            }
            return false;
        }

        private bool PingExecute()
        {
            DebugFileWrite.DebugWrite(string.Format("<Ping>\n\t<Step>Start Ping: {0}, Baud {1}</Step>", PortName, Baud));
            var Port = new SerialPort();
            try
            {
                // A null or empty name returns false from inside the try, so the finally block
                // still closes and disposes the port.
                if (!PortNameIsValid())
                {
                    DebugFileWrite.DebugWrite("\t<Step>Ping: 0x0E PortNameIsValid false </Step>");
                    return false;
                }
                Port.PortName = PortName;
                Port.BaudRate = Baud;
                Port.Parity = Parity.None;
                Port.DataBits = 8;
                Port.StopBits = StopBits.One;
                Port.Handshake = Handshake.None;
                // ReadTimeout bounds how long ReadTo below waits for the reply line; on expiry
                // ReadTo throws and the catch turns that into false.
                Port.ReadTimeout = 2000;
                Port.WriteTimeout = 200;
                Port.Open();
                // Discards stale input first so that ReadTo reads the reply to this query rather
                // than leftover bytes.
                EmptyBuffer(Port);
                // *IDN? is the standard SCPI identification query.
                LastCommand = "*IDN?";
                DebugFileWrite.DebugWrite("\t<Step>Ping: 0x0F before WriteLine: " + (PortName ?? string.Empty) + " " + LastCommand + "</Step>");
                Port.WriteLine(LastCommand);
                DebugFileWrite.DebugWrite("\t<Step>Ping: 0x10 after WriteLine: " + (PortName ?? string.Empty) + " " + LastCommand + "</Step>");
                // Blocks until CR LF arrives and returns the text before it, without the
                // terminator.
                LastReply = Port.ReadTo("\r\n");
                DebugFileWrite.DebugWrite("\t<Step>Ping: 0x11 after Readto</Step>");
                // After a reply, type and names are set to the not-connected values; the raw
                // identity reply stays in LastReply.
                InstType = InstrumentType.None;
                InstName = SydaNiaInstControlConstants.NOT_CONNECTED;
                InstFullname = SydaNiaInstControlConstants.NOT_CONNECTED;

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, whether opening, writing or the read timeout, counts as no
                // instrument at this rate.
                DebugFileWrite.DebugWrite("\t<Step>Ping: 0x12 exception " + ex.Message + "</Step>");
                return false;
            }
            finally
            {
                // Runs on every path, so each attempt releases the port before Ping tries the next
                // rate.
                Port.Close();
                DebugFileWrite.DebugWrite("\t<Step>Ping: 0x13 after Port Close</Step>");
                Port.Dispose();
                DebugFileWrite.DebugWrite("\t<Step>Ping: 0x14 after Port Dispose</Step>");
                DebugFileWrite.DebugWrite("\t<Step>Ping: 0x15 after Port Null</Step>");
                DebugFileWrite.DebugWrite("\t<Step>Ping: End</Step>\n</Ping>");
            }
        }

        /// <summary>
        /// Clears the COM port
        /// </summary>
        /// <param name="sp">the port to clear</param>
        private void EmptyBuffer(SerialPort sp)
        {
            // Sends a bare line ending, then drops whatever has already arrived; ReadExisting does
            // not wait for more data.
            sp.Write("\r\n");
            sp.ReadExisting();
        }
    }

    /// <summary>
    /// Subclassed with the required values for a USB port.
    /// </summary>
    [Serializable()]
    public class UsbPortInterface : PortInterfaceBase
    {
        /// <summary>
        /// Initialize the port type to USB.
        /// </summary>
        public UsbPortInterface()
        {
            this.PortType = PortType.Usb;
        }
    }

    /// <summary>
    /// Subclassed with the required values for an Ethernet port.
    /// </summary>
    [Serializable()]
    public class EthernetPortInterface : PortInterfaceBase
    {
        /// <summary>
        /// Port number. Defaults to 9221.
        /// </summary>
        private int portNumber = 9221;

        /// <summary>
        /// Initialize the port type to Ethernet.
        /// </summary>
        public EthernetPortInterface()
        {
            this.PortType = PortType.Ethernet;
        }

        /// <summary>
        /// The Port Number.
        /// </summary>
        public int PortNumber
        {
            get { return portNumber; }
            set { portNumber = value; }
        }

        /// <summary>
        /// Test the Ethernet connection by pinging.
        /// </summary>
        /// <returns>True if instrument responds.</returns>
        public override bool Ping()
        {
            // Starts false so that any exception from creating or sending the ping, which the
            // empty catch swallows, reports no instrument.
            bool result = false;
            Ping pinger = null;
            try
            {
                pinger = new Ping();
                // Sends one ICMP echo to the host in PortName, and PortNumber plays no part. Only
                // a Success status gives true.
                result = pinger.Send(PortName).Status == IPStatus.Success;
            }
            catch (Exception)
            {
            }
            finally
            {
                // The Ping object is disposed whether or not Send threw.
                if (pinger != null)
                    pinger.Dispose();
            }
            return result;
        }
    }
}
