// Stand-in for the instrument: a simulated two-channel DC power supply answering the SIM-PSU2 command set over TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace InstrumentSimulator
{
    /// <summary>
    /// One command line as the simulator received it, with its arrival time.
    /// </summary>
    public record ReceivedCommand(DateTime Time, string Command);

    /// <summary>
    /// A two-channel DC power supply on 127.0.0.1. Each channel has a set voltage, a current limit
    /// and an output state; its readings come from a fixed resistive load, so a reading follows
    /// its set point while the output is on and is 0 while it is off. Commands are lines ending in
    /// "\n" (a "\r" before it and blank lines are ignored); each query gets one line ending in
    /// "\r\n", a setting command gets nothing, and a command it does not know sets the
    /// command-error bit that the next *ESR? reports.
    /// </summary>
    public class PsuSimulator
    {
        private const string Identity = "SIMULATED,SIM-PSU2,000001,1.00";
        private const int NumChannels = 2;
        private const double LoadOhms = 10.0;
        private const int CommandErrorBit = 32;
        private const int CvBit = 1;
        private const int CcBit = 2;
        private const int MaxReceived = 10000;

        private readonly object stateLock = new object();
        private readonly double[] setVoltage = { 0.0, 0.0 };
        private readonly double[] setCurrent = { 1.0, 1.0 };
        private readonly bool[] outputOn = { false, false };
        private int esr;
        private TcpListener listener;
        private Thread acceptThread;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        /// <summary>
        /// The non-blank command lines received, in order, with their times (the latest 10000).
        /// </summary>
        public ConcurrentQueue<ReceivedCommand> Received { get; } = new ConcurrentQueue<ReceivedCommand>();

        /// <summary>
        /// While true, commands are still received and recorded but not answered or carried out.
        /// </summary>
        public bool Silent { get; set; }

        /// <summary>
        /// The port listened on (the one chosen by the system when Start was given 0).
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Starts listening on 127.0.0.1 at the given port; any number of connections, one after
        /// another or at once, are served.
        /// </summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true };
            acceptThread.Start();
        }

        /// <summary>
        /// Stops listening and closes every connection. The channel state is kept for a later
        /// Start.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            acceptThread.Join();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                    client.Close();
                clients.Clear();
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                        clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line == "")
                        continue;
                    Received.Enqueue(new ReceivedCommand(DateTime.Now, line));
                    // Only the latest commands are kept, so a long run does not grow without end.
                    while (Received.Count > MaxReceived && Received.TryDequeue(out _))
                    {
                    }
                    if (Silent)
                        continue;
                    string reply = Execute(line);
                    if (reply != null)
                    {
                        byte[] data = Encoding.ASCII.GetBytes(reply + "\r\n");
                        stream.Write(data, 0, data.Length);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                client.Close();
                lock (clients)
                    clients.Remove(client);
            }
        }

        /// <summary>
        /// Carries out one command line, as if received, and returns its reply without "\r\n",
        /// or null for a command with no reply.
        /// </summary>
        public string Execute(string line)
        {
            string command = line.ToUpperInvariant();
            lock (stateLock)
            {
                if (command == "*IDN?")
                    return Identity;
                if (command == "*ESR?")
                {
                    // Reading the register clears it.
                    int value = esr;
                    esr = 0;
                    return value.ToString(CultureInfo.InvariantCulture);
                }
                // There are no trips to clear, and nothing to do on going back to local control.
                if (command == "TRIPRST" || command == "LOCAL")
                    return null;
                Match m = Regex.Match(command, @"^OPALL\s+([01])$");
                if (m.Success)
                {
                    for (int i = 0; i < NumChannels; i++)
                        outputOn[i] = m.Groups[1].Value == "1";
                    return null;
                }
                // V1?, V1O?, V1 12.5, I1?, I1O?, I1 0.5, OP1?, OP1 1, LSR1?
                m = Regex.Match(command, @"^(V|I|OP|LSR)([0-9]+)(O\?|\?|\s+(\S+))$");
                if (m.Success && int.TryParse(m.Groups[2].Value, out int n) && n >= 1 && n <= NumChannels)
                {
                    int i = n - 1;
                    string value = m.Groups[4].Value;
                    string form = m.Groups[1].Value + (m.Groups[4].Success ? " " : m.Groups[3].Value);
                    switch (form)
                    {
                        case "V?":
                            return $"V{n} {Format(setVoltage[i])}";
                        case "I?":
                            return $"I{n} {Format(setCurrent[i])}";
                        case "VO?":
                            return Format(MeasuredVoltage(i)) + "V";
                        case "IO?":
                            return Format(MeasuredVoltage(i) / LoadOhms) + "A";
                        case "OP?":
                            return outputOn[i] ? "1" : "0";
                        case "LSR?":
                            if (!outputOn[i])
                                return "0";
                            return (setVoltage[i] / LoadOhms <= setCurrent[i] ? CvBit : CcBit).ToString(CultureInfo.InvariantCulture);
                        case "V ":
                            if (TryParseNumber(value, out double volts))
                            {
                                setVoltage[i] = volts;
                                return null;
                            }
                            break;
                        case "I ":
                            if (TryParseNumber(value, out double amps))
                            {
                                setCurrent[i] = amps;
                                return null;
                            }
                            break;
                        case "OP ":
                            if (value == "0" || value == "1")
                            {
                                outputOn[i] = value == "1";
                                return null;
                            }
                            break;
                    }
                }
                esr |= CommandErrorBit;
                return null;
            }
        }

        /// <summary>
        /// The output voltage across the load: the set voltage, or less when the current limit is
        /// reached; 0 while the output is off.
        /// </summary>
        private double MeasuredVoltage(int i)
        {
            if (!outputOn[i])
                return 0.0;
            return Math.Min(setVoltage[i], setCurrent[i] * LoadOhms);
        }

        private static string Format(double value)
        {
            return value.ToString("F3", CultureInfo.InvariantCulture);
        }

        private static bool TryParseNumber(string text, out double result)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }
    }
}
