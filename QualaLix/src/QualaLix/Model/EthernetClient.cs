using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace QualaLix.Model
{
    /// <summary>
    /// The TCP counterpart of the serial port for instruments on the network. Commands are written
    /// as lines ending in "\n", as SerialPort.WriteLine does, and replies are read up to an end
    /// marker. A read that times out throws TimeoutException, as SerialPort.ReadTo does, and a
    /// dropped or closed connection throws SocketException, so the poll loop reconnects.
    /// </summary>
    public class EthernetClient
    {
        #region Members
        private readonly int readTimeout_ms;
        private TcpClient tcpClient;
        private NetworkStream stream;
        /// <summary>
        /// Text received after the last end marker, kept for the next read.
        /// </summary>
        private string received = string.Empty;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the EthernetClient class.
        /// </summary>
        /// <param name="readTimeout_ms">How long ReadTo waits for its end marker.</param>
        public EthernetClient(int readTimeout_ms)
        {
            this.readTimeout_ms = readTimeout_ms;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets a value indicating whether the socket is connected.
        /// </summary>
        public bool IsOpen
        {
            get { return tcpClient != null && tcpClient.Connected; }
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Connects to the instrument. Any socket already open is closed first, so this also
        /// reconnects.
        /// </summary>
        /// <param name="address">Host name or IP address.</param>
        /// <param name="portNumber">TCP port number.</param>
        public void OpenSocket(string address, int portNumber)
        {
            CloseSocket();
            tcpClient = new TcpClient();
            tcpClient.Connect(address, portNumber);
            tcpClient.ReceiveTimeout = readTimeout_ms;
            stream = tcpClient.GetStream();
        }

        /// <summary>
        /// Closes the socket and drops any unread text.
        /// </summary>
        public void CloseSocket()
        {
            if (tcpClient != null)
                tcpClient.Close();
            tcpClient = null;
            stream = null;
            received = string.Empty;
        }

        /// <summary>
        /// Sends a command followed by "\n".
        /// </summary>
        /// <param name="message">The command.</param>
        public void SendMessage(string message)
        {
            if (stream == null)
                throw new SocketException((int)SocketError.NotConnected);
            byte[] data = Encoding.ASCII.GetBytes(message + "\n");
            try
            {
                stream.Write(data, 0, data.Length);
            }
            catch (IOException ex) when (ex.InnerException is SocketException)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Reads up to the end marker. The text before the marker is returned, the marker is
        /// consumed and anything after it is kept for the next read.
        /// </summary>
        /// <param name="endMarker">The end marker, e.g. "\r\n".</param>
        /// <returns>The text before the marker.</returns>
        public string ReadTo(string endMarker)
        {
            if (stream == null)
                throw new SocketException((int)SocketError.NotConnected);
            byte[] data = new byte[1024];
            DateTime deadline = DateTime.Now.AddMilliseconds(readTimeout_ms);
            int index;
            while ((index = received.IndexOf(endMarker, StringComparison.Ordinal)) < 0)
            {
                // Each read waits at most until the deadline, so the whole call is bounded by the
                // read timeout however the reply is split.
                int wait_ms = (int)(deadline - DateTime.Now).TotalMilliseconds;
                if (wait_ms <= 0)
                    throw new TimeoutException("The read timed out waiting for the end marker.");
                tcpClient.ReceiveTimeout = wait_ms;
                int count;
                try
                {
                    count = stream.Read(data, 0, data.Length);
                }
                catch (IOException ex) when (ex.InnerException is SocketException se)
                {
                    if (se.SocketErrorCode == SocketError.TimedOut || se.SocketErrorCode == SocketError.WouldBlock)
                        throw new TimeoutException("The read timed out waiting for the end marker.");
                    throw se;
                }
                // No bytes means the instrument closed the connection.
                if (count == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
                received += Encoding.ASCII.GetString(data, 0, count);
            }
            string reply = received.Substring(0, index);
            received = received.Substring(index + endMarker.Length);
            return reply;
        }

        /// <summary>
        /// Sends a query and reads its reply up to "\r\n".
        /// </summary>
        /// <param name="message">The query.</param>
        /// <returns>The reply without its end marker.</returns>
        public string QueryMessage(string message)
        {
            SendMessage(message);
            return ReadTo("\r\n");
        }
        #endregion
    }
}
