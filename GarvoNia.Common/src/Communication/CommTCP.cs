/*
 * Carries a byte channel over a TCP socket, speaking telnet unless raw mode is on. Open first
 * guesses what kind of device sits at the address by probing a few well-known ports, and caches
 * the guess in a static dictionary that every instance shares; that device type then steers telnet
 * replies, fixed pauses and a Prologix identity check. Incoming data flows through an asynchronous
 * receive loop (ReceiveCallback) that appends to _readQ, strips telnet commands and then either
 * notifies a bytes-received handler or signals _dataAvailable, while ReadByteEx polls the same
 * queue. A one-shot timer re-armed every 500 ms (CheckConnection) detects a dropped peer and
 * reconnects up to ReconnectTries times, ReconnectDelay apart, raising Connected or Disconnected.
 * Open and CheckConnection both lock on _ipAddress, so they never run at the same time for one
 * instance.
 */
#region Using Directives

using GarvoNia.Common.Util;
using NLog;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

#endregion Using Directives

namespace GarvoNia.Common.Communication
{
    /// <summary>
    /// Apart from the constant kIAC, the device-type cache is the only static state; every other
    /// field belongs to one connection.
    /// </summary>
    public class CommTCP : CommBase
    {
        #region Device enum

        /// <summary>
        /// The device kind guessed by FingerPrintDevice; GetDeviceType returns Unknown whenever no
        /// entry was cached for the address.
        /// </summary>
        public enum DeviceType
        {
            Unknown,
            Livingston,
            DigiCM,
            DeviceServer,
            RunServer,
            DeviceSimulator,
            /// <summary>
            /// Chosen when port 1234 answers while telnet and HTTP do not; Open then confirms it
            /// with a "++ver" query.
            /// </summary>
            PrologixGPIP_TCP
        }

        #endregion Device enum

        #region Private members

        /// <summary>
        /// Telnet Interpret As Command byte; a data byte of 0xFF is sent and received doubled.
        /// </summary>
        private const byte kIAC = 0xff;
        private TcpClient _tcpClient = null;
        /// <summary>
        /// Runs as a one-shot timer (period -1) that CheckConnection re-arms in its finally block;
        /// Close sets it to null, which ends the cycle.
        /// </summary>
        private System.Threading.Timer _timerCheckConnection = null;
        /// <summary>
        /// Keyed by address alone, so two ports on one host share one type; the shown code only
        /// adds entries, and an address is probed again only if an earlier probe cached nothing.
        /// </summary>
        private static Dictionary<IPAddress, DeviceType> _ipAddressDeviceType = new Dictionary<IPAddress, DeviceType>();
        /// <summary>
        /// When true, inbound telnet parsing and outbound IAC escaping are both skipped; Open sets
        /// it for DigiCM and NegotiateTelnetOption clears it on WILL SUPPRESS_GO_AHEAD or WILL
        /// ECHO.
        /// </summary>
        private bool _rawTCP = false;
        /// <summary>
        /// Default of 3210; every constructor overwrites it through Port.
        /// </summary>
        private int _portNumber = 3210;

        #endregion Private members

        #region

        /// <summary>
        /// Remaining reconnect attempts; reset to ReconnectTries by Open, by a successful reconnect
        /// and when CheckConnection detects a drop.
        /// </summary>
        public int RetriesLeft { get { return _retriesLeft; } }

        #endregion

        #region Protected members

        /// <summary>
        /// Loopback is kept only by CommTCP(int port). This object is also the lock that Open and
        /// CheckConnection share.
        /// </summary>
        private IPAddress _ipAddress = new IPAddress(new byte[] { 127, 0, 0, 1 });

        #endregion Protected members

        #region Properties

        private IPAddress Address
        {
            get { return _ipAddress; }
            set { }
        }

        /// <summary>
        /// Gates the reconnect branch of CheckConnection; Open sets it back to true on every call.
        /// </summary>
        public bool Reconnect = true;
        public int ReconnectTries = 10;
        /// <summary>
        /// Minimum gap between reconnect attempts, measured with _swTimeSinceLastRetry; because the
        /// check runs every 500 ms, the real gap is 5.0 to about 5.5 s.
        /// </summary>
        public TimeSpan ReconnectDelay = new TimeSpan(0, 0, 5);
        private string _computerName = string.Empty;
        public string ComputerName { get { return _computerName; } }
        /// <summary>
        /// Hides an inherited _logger with one named after this class; the Logger override exposes
        /// it.
        /// </summary>
        private new Logger _logger = LogManager.GetCurrentClassLogger();
        public override Logger Logger { get { return _logger; } }
        private int _retriesLeft;
        private string _portName = string.Empty;
        /// <summary>
        /// With masking on, inbound IAC IAC pairs are left for StripTelnetBytes and outbound bare
        /// CRs gain a NUL; Open turns it off for DigiCM.
        /// </summary>
        private bool _maskTelnet = true;
        /// <summary>
        /// Not running means no drop has been timed yet; the first tick without a connection starts
        /// it, so the first retry happens one ReconnectDelay later.
        /// </summary>
        LANMEREXStopwatch _swTimeSinceLastRetry = new LANMEREXStopwatch();
        /// <summary>
        /// Bytes StripTelnetBytes held back (a split telnet sequence or a final CR);
        /// ReceiveCallback prepends them to the next chunk.
        /// </summary>
        List<byte> _leftover = new List<byte>();
        /// <summary>
        /// Holds a single pending BeginReceive; each callback copies out bytesRead before posting
        /// the next receive, which reuses the buffer.
        /// </summary>
        private byte[] _receiveBuf = new byte[256];

        #endregion Properties

        #region Public methods/properties

        public CommTCP(int port)
        {
            this.Port = port;
        }

        /// <summary>
        /// computerName is only stored for ComputerName. Port is set last so _portName picks up the
        /// address already stored.
        /// </summary>
        public CommTCP(IPAddress ipAddress, int port, string computerName)
        {
            _computerName = computerName;
            _ipAddress = ipAddress;
            this.Port = port;
        }

        public CommTCP(string IPAddressOrHostName, int port) {
            IPAddress translatedAddress = null;

            if (!IPAddress.TryParse(IPAddressOrHostName, out translatedAddress)) {
                foreach (IPAddress ip in Dns.GetHostAddresses(IPAddressOrHostName)) {
                    if (ip.AddressFamily == AddressFamily.InterNetwork) {
                        translatedAddress = ip;
                        break;
                    }
                }
            }

            _ipAddress = translatedAddress;
            this.Port = port;
        }

        public CommTCP(IPAddress ipAddress, int port)
        {
            _ipAddress = ipAddress;
            this.Port = port;
        }

        /// <summary>
        /// Address and port come straight from the endpoint; port validation still applies through
        /// Port.
        /// </summary>
        public CommTCP(IPEndPoint endPoint)
        {
            _ipAddress = endPoint.Address;
            this.Port = endPoint.Port;
        }

        public CommTCP(IPEndPoint endPoint, string computerName)
        {
            _computerName = computerName;
            _ipAddress = endPoint.Address;
            this.Port = endPoint.Port;
        }

        /// <summary>
        /// TcpClient.Connected only reflects the last socket operation, so this can stay true after
        /// the peer goes away; CheckConnection polls to catch that. Any exception reads as closed.
        /// </summary>
        public override bool IsOpen
        {
            get
            {
                bool isOpen = false;

                try
                {
                    isOpen = _tcpClient != null && _tcpClient.Connected;
                }
                catch (Exception)
                {
                    isOpen = false;
                }

                return isOpen;
            }
        }

        public IPAddress IPAddress
        {
            get
            {
                return _ipAddress;
            }
            // Keeps _portName in step with the address; the constructors write _ipAddress directly
            // instead.
            private set
            {
                _ipAddress = value;
                _portName = string.Format("{0}:{1}", this.IPAddress, _portNumber);
            }
        }

        public override string PortName
        {
            get
            {
                return _portName;
            }
        }

        /// <summary>
        /// Built fresh on each call; GetDeviceType uses its Address as the cache key.
        /// </summary>
        public IPEndPoint RemoteEndpoint
        {
            get
            {
                return new IPEndPoint(_ipAddress, _portNumber);
            }
        }

        public bool MaskTelnet
        {
            get { return _maskTelnet; }
            set { _maskTelnet = value; }
        }

        /// <summary>
        /// Raised by CheckConnection on the timer thread once the retry budget is spent.
        /// </summary>
        public event EventHandler<EventArgs> Disconnected;

        /// <summary>
        /// Raised by Open on the caller's thread and by CheckConnection on the timer thread after a
        /// reconnect, both while _ipAddress is locked.
        /// </summary>
        public event EventHandler<EventArgs> Connected;

        /// <summary>
        /// Returns false at once if already open. Otherwise it rebuilds the client, connects,
        /// starts receiving and re-arms the check timer. Failures are logged and reported as false
        /// rather than thrown.
        /// </summary>
        public override bool Open()
        {
            bool connected = false;

            if (!this.IsOpen)
            {
                lock (_ipAddress)
                {
                    try
                    {
                        //check if the _tcpClient already has a connection
                        if (_tcpClient != null)
                        {
                            try
                            {
                                // Releases any earlier client before a new one replaces it.
                                _tcpClient.Client.Close();
                                _tcpClient.Close();
                            }
                            catch (Exception) { }
                        }

                        if (_timerCheckConnection != null)
                        {
                            // Pauses the periodic check while the connection is rebuilt; it is
                            // re-armed only after Connect succeeds.
                            _timerCheckConnection.Change(-1, -1);
                        }

                        this.Reconnect = true;
                        // Probes the address before connecting, only the first time per address.
                        // This can cost several hundred milliseconds: six port probes of up to 50
                        // ms each, an HTTP request and a 50 ms pause.
                        FingerPrintDevice(_ipAddress);
                        _tcpClient = new TcpClient();
                        _tcpClient.ReceiveTimeout = this.ReadTimeout;
                        _tcpClient.SendTimeout = this.WriteTimeout;

                        Logger.Debug(string.Format("Calling _tcpClient.Connect({0}, {1})", _ipAddress, _portNumber));

                        // Blocks until connected or throws; on failure the catch below returns
                        // false and the check timer stays stopped, so no automatic retry follows.
                        _tcpClient.Connect(_ipAddress, _portNumber);

                        Logger.Debug(string.Format("Called _tcpClient.Connect({0}, {1}) = {2}", _ipAddress, _portNumber, _tcpClient.Connected.ToString()));

                        // Drops bytes queued from an earlier connection so they are not taken as
                        // replies on this one.
                        _readQ.Clear();

                        if (_timerCheckConnection == null)
                        {
                            // The first check runs 500 ms after connecting.
                            _timerCheckConnection = new System.Threading.Timer(CheckConnection, this, 500, -1);
                        }
                        else
                        {
                            // A later Open re-arms the timer it paused above.
                            _timerCheckConnection.Change(500, -1);
                        }

                        _retriesLeft = ReconnectTries;

                        // For DigiCM: switch to raw mode, wait 2 s before receiving starts, then
                        // reapply the timeouts and turn masking off even if the wait is
                        // interrupted.
                        if (this.GetDeviceType() == DeviceType.DigiCM)
                        {
                            try
                            {
                                this._rawTCP = true;
                                System.Threading.Thread.Sleep(2000);
                            }
                            finally
                            {
                                _tcpClient.ReceiveTimeout = this.ReadTimeout;
                                _tcpClient.SendTimeout = this.WriteTimeout;
                                this.MaskTelnet = false;
                            }
                        }

                        // Starts the receive loop. Received bytes reach _readQ only through
                        // ReceiveCallback, so this must run before the Prologix query below reads
                        // a reply.
                        _tcpClient.Client.BeginReceive(_receiveBuf, 0, _receiveBuf.Length, 0, ReceiveCallback, this);

                        // A Prologix guess is confirmed by sending "++ver" and requiring
                        // "Prologix" (any case) in the reply; otherwise the port is closed and the
                        // throw is caught below, so Open returns false.
                        if (this.GetDeviceType() == DeviceType.PrologixGPIP_TCP)
                        {
                            this.Write("++ver\r\n");
                            string response = this.Read();
                            if(!Regex.IsMatch(response, "Prologix", RegexOptions.IgnoreCase))
                            {
                                this.Close();
                                throw new Exception("Problem identifying a prologix adapter");
                            }
                        }

                        // The result is read from the socket after all checks, and Connected fires
                        // only on this successful path.
                        connected = _tcpClient.Connected;
                        if (Connected != null)
                        {
                            Connected(this, new EventArgs());
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Logger.ErrorException(ex.Message, ex);

                        connected = false;
                    }
                }
            }

            return connected;
        }

        /// <summary>
        /// Telnet option codes. Bytes cast from the wire may have no name here, in which case
        /// Enum.GetName yields null in the trace text.
        /// </summary>
        private enum TELNET_OPTION : byte
        {
            TRANSMIT_BINARY = 0x00,
            ECHO = 0x01,
            SUPRESSS_GO_AHEAD = 0x03,
            STATUS = 0x05,
            TIMING_MARK = 0x06,
            NAOCRD = 0x0A,
            NAOHTS = 0x0B,
            NAOHTD = 0x0C,
            NAOFFD = 0x0D,
            NAOVTS = 0x0E,
            NAOVTD = 0x0F,
            NAOLFD = 0x10,
            EXTEND_ASCII = 0x11,
            LOGOUT = 0x12,
            BM = 0x13,
            DET = 0x14,
            SEND_LOCATION = 0x17,
            TERMINAL_TYPE = 0x18,
            END_OF_RECORD = 0x19,
            TUID = 0x1A,
            OUTMRK = 0x1B,
            TTYLOC = 0x1C,
            _3270_REGIME = 0x1D,
            X_3_PAD = 0x1E,
            NAWS = 0x1F,
            TERMINAL_SPEED = 0x20,
            TOGGLE_FLOW_CONTROL = 0x21,
            LINEMODE = 0x22,
            X_DISPLAY_LOCATION = 0x23,
            ENVIRON = 0x24,
            AUTHENTICATION = 0x25,
            ENCRYPT = 0x26,
            NEW_ENVIRON = 0x27,
            TN3270E = 0x28,
            CHARSET = 0x2A,
            COM_PORT_OPTION = 0x2C,
            KERMIT = 0x2F,
        }

        /// <summary>
        /// ReceiveCallback treats any byte from WILL to DONT as a verb, so these four values must
        /// stay contiguous (0xFB to 0xFE).
        /// </summary>
        private enum TELNET_VERB : byte
        {
            WILL = 0xFB,
            WONT = 0xFC,
            DO = 0xFD,
            DONT = 0xFE
        }

        /// <summary>
        /// Answers one request from the peer with IAC, a verb and the option; a verb byte left at 0
        /// means no reply is sent. DO is accepted only for TRANSMIT_BINARY. WILL gets DO or DONT
        /// depending on option and device type. WONT and DONT get no reply. Example: a
        /// non-Livingston peer sending FF FB 01 (WILL ECHO) receives FF FE 01 (DONT ECHO).
        /// </summary>
        private void NegotiateTelnetOption(TELNET_VERB verb, TELNET_OPTION option)
        {
            byte[] telnetRequest = { kIAC, 0x00, (byte)option };

            Logger.Trace(string.Format("{0} - NegotiateTelnetOption {1}:{2}", this.PortName, Enum.GetName(typeof(TELNET_VERB), verb), Enum.GetName(typeof(TELNET_OPTION), option)));

            CommTCP.DeviceType deviceType = this.GetDeviceType();

            switch (verb)
            {
                case TELNET_VERB.DO:
                    // Option 0 is TRANSMIT_BINARY, the only option this side agrees to perform.
                    if (option == 0)
                    {
                        telnetRequest[1] = (byte)TELNET_VERB.WILL;
                    }
                    else
                    {
                        telnetRequest[1] = (byte)TELNET_VERB.WONT;
                    }
                    break;

                case TELNET_VERB.WILL:
                    switch (option)
                    {
                        case TELNET_OPTION.SUPRESSS_GO_AHEAD:
                            this._rawTCP = false;
                            
                            // Other device types send no reply to WILL SUPPRESS_GO_AHEAD, because
                            // the verb byte stays 0.
                            if (deviceType == DeviceType.DigiCM)
                            {
                                telnetRequest[1] = (byte)TELNET_VERB.DO;
                            }                            
                            break;

                        case TELNET_OPTION.TRANSMIT_BINARY:
                            if (deviceType == DeviceType.DigiCM)
                            {
                                telnetRequest[1] = (byte)TELNET_VERB.DO;
                            }
                            else
                            {
                                telnetRequest[1] = (byte)TELNET_VERB.DONT;
                            }
                            break;

                        case TELNET_OPTION.ECHO:
                            this._rawTCP = false;

                            // Only a Livingston device is allowed to echo.
                            if (this.GetDeviceType() == DeviceType.Livingston)
                            {
                                telnetRequest[1] = (byte)TELNET_VERB.DO;
                            }
                            else
                            {
                                telnetRequest[1] = (byte)TELNET_VERB.DONT;
                            }
                            break;

                        default:
                            telnetRequest[1] = (byte)TELNET_VERB.DONT;
                            break;
                    }
                    break;

                case TELNET_VERB.WONT:
                    break;

                default:
                    break;
            }

            // The reply is sent synchronously on the receive thread while _readQ is locked, and
            // each reply is followed by a 50 ms pause.
            if (telnetRequest[1] != 0)
            {
                Logger.Trace(string.Format("{0} - NegotiateTelnetOption reply {1}:{2}", this.PortName, Enum.GetName(typeof(TELNET_VERB), telnetRequest[1]), Enum.GetName(typeof(TELNET_OPTION), telnetRequest[2])));
                _tcpClient.Client.Send(telnetRequest);
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Timer callback. It pauses the timer on entry and re-arms it in finally, so ticks never
        /// overlap and each starts 500 ms after the last one ended. While connected, it detects a
        /// closed peer; while disconnected, it spaces reconnect attempts out. Once Close has
        /// cleared the timer, it returns without work and is not re-armed.
        /// </summary>
        private void CheckConnection(object state)
        {
            try
            {
                lock (this._ipAddress)
                {
                    if (_timerCheckConnection != null)
                    {
                        lock (_timerCheckConnection)
                        {
                            _timerCheckConnection.Change(-1, -1);
                        }
                    }
                    else
                    {
                        return;
                    }

                    if (_tcpClient != null && _tcpClient.Connected)
                    {
                        try
                        {
                            // Readable plus a one-byte peek returning 0 means the peer closed the
                            // connection; readable with real data peeks as 1 and nothing happens.
                            if (_tcpClient.Client.Poll(0, SelectMode.SelectRead))
                            {
                                byte[] buff = new byte[1];
                                if (_tcpClient.Client.Receive(buff, SocketFlags.Peek) == 0)
                                {
                                    // Client disconnected
                                    throw new SocketException((int)SocketError.ConnectionReset);
                                }
                            }
                        }
                        catch (SocketException sex)
                        {
                            this.Logger.ErrorException(sex.Message, sex);
                            // A detected drop restores the full retry budget and starts timing, so
                            // the first reconnect attempt waits ReconnectDelay.
                            if (sex.SocketErrorCode != SocketError.Success)
                            {
                                this._retriesLeft = this.ReconnectTries;
                                this._swTimeSinceLastRetry.Reset();
                                this._swTimeSinceLastRetry.Start();
                            }
                        }
                    }
                    else 
                    {
                        // First tick after losing the connection: start timing; no attempt is made
                        // yet.
                        if (this.Reconnect && !this._swTimeSinceLastRetry.IsRunning)
                        {
                            this._swTimeSinceLastRetry.Reset();
                            this._swTimeSinceLastRetry.Start();
                        }
                        else if (this.Reconnect && this._swTimeSinceLastRetry.Elapsed >= this.ReconnectDelay)
                        {
                            // Each attempt uses up one retry and restarts the delay. A success
                            // restores the full budget, clears stale queued bytes and restarts the
                            // receive loop.
                            if (--this._retriesLeft >= 0)
                            {
                                // With the defaults of 10 tries and 5 s, about 50 s pass before
                                // the budget runs out. A failed Connect throws to the outer
                                // SocketException handler, and because the stopwatch was restarted
                                // before the call the delay still holds.
                                this._swTimeSinceLastRetry.Restart();
                                this.Logger.Info(string.Format("Attempting to reconnect to {0}:{1} retriesLeft={2}", _ipAddress.ToString(), _portNumber, _retriesLeft));
                                _tcpClient = new TcpClient();
                                _tcpClient.ReceiveTimeout = this.ReadTimeout;
                                _tcpClient.SendTimeout = this.WriteTimeout;
                                // Blocks the timer thread for as long as the connect takes.
                                _tcpClient.Connect(_ipAddress, _portNumber);
                                if (_tcpClient.Connected)
                                {
                                    this._retriesLeft = this.ReconnectTries;
                                    _readQ.Clear();
                                    _tcpClient.Client.BeginReceive(_receiveBuf, 0, _receiveBuf.Length, 0, ReceiveCallback, this);
                                    if (Connected != null)
                                    {
                                        Connected(this, new EventArgs());
                                    }
                                }
                                else
                                {
                                    _tcpClient.Client.Close();
                                    _tcpClient.Close();
                                }
                            }
                            else
                            {
                                // Budget spent: DigiCM gets a 2 s pause, then Disconnected is
                                // raised.
                                if (this.GetDeviceType() == DeviceType.DigiCM)
                                {
                                    System.Threading.Thread.Sleep(2000);
                                }
                                

                                if (Disconnected != null)
                                {
                                    Disconnected(this, new EventArgs());
                                }
                            }
                        }
                    }
                }
            }
            catch (SocketException sex)
            {
                this.Logger.ErrorException(sex.Message, sex);
            }
            catch (ObjectDisposedException)
            {
                // A fresh, unconnected client reads as not connected, so the next tick takes the
                // reconnect path.
                _tcpClient = new TcpClient();
            }
            catch (NullReferenceException)
            {
                _tcpClient = new TcpClient();
            }
            catch (Exception ex)
            {
                this.Logger.ErrorException(ex.Message, ex);
            }
            finally
            {
                // Re-arms for another 500 ms unless Close has cleared the timer.
                if (_timerCheckConnection != null)
                {
                    lock (_timerCheckConnection)
                    {
                        _timerCheckConnection.Change(500, -1);
                    }
                }
            }
        }

        /// <summary>
        /// Completes one asynchronous receive, appends the bytes, handles telnet, notifies readers
        /// and posts the next receive. Chunks are therefore processed one at a time, in order. Any
        /// exception ends the loop because no new receive is posted; only a reconnect starts it
        /// again.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                if (_tcpClient != null)
                {
                    // Zero bytes marks an orderly shutdown. The poll and peek confirm it, and the
                    // exception then closes the socket in the handler below.
                    int bytesRead = _tcpClient.Client.EndReceive(ar);

                    //check if there are no more bytes to read
                    //the two checks below are incase the user setup another read over 
                    //this one from within NotifyBytesReceivedHandler called few lines below
                    if (bytesRead == 0 && _tcpClient.Client.Poll(0, SelectMode.SelectRead))
                    {
                        byte[] buff = new byte[1];
                        if (_tcpClient.Client.Receive(buff, SocketFlags.Peek) == 0)
                        {
                            // Client disconnected
                            throw new SocketException((int)SocketError.ConnectionAborted);
                        }
                    }

                    // Copied out because the next BeginReceive reuses _receiveBuf.
                    byte[] actualData = new byte[bytesRead];

                    Array.Copy(_receiveBuf, actualData, bytesRead);

                    if (actualData.Length > 0)
                    {
                        lock (_readQ)
                        {
                            // Bytes already in the queue are unframed data the reader has not
                            // taken yet; only what arrives from here on is parsed.
                            int newStart = _readQ.Count;
                            // Held-back bytes go in at newStart, so a telnet sequence split across
                            // two chunks is whole again before parsing.
                            if (_leftover.Any())
                            {
                                _readQ.AddRange(_leftover);
                                _leftover.Clear();
                            }

                            _readQ.AddRange(actualData);

                            if (!_rawTCP)
                            {
                                // Handles only IAC sequences with at least two bytes after them;
                                // an IAC in the last two positions is left for StripTelnetBytes.
                                // Example: new bytes 41 FF FD 18 42 lose FF FD 18, a WONT
                                // TERMINAL_TYPE reply (FF FC 18) is sent, and 41 42 remain.
                                int indexIAC = _readQ.IndexOf(kIAC, newStart);
                                while (_readQ.Any() && indexIAC >= 0 & indexIAC < _readQ.Count - 2)
                                {
                                    byte action = _readQ[indexIAC + 1];
                                    if (action >= (byte)TELNET_VERB.WILL && action <= (byte)TELNET_VERB.DONT)
                                    {
                                        byte option = _readQ[indexIAC + 2];
                                        _readQ.RemoveRange(indexIAC, 3);
                                        _logger.Trace("ReceiveCallback removed 0x{0:X2} 0x{1:X2} 0x{2:X2}", kIAC, action, option);
                                        NegotiateTelnetOption((TELNET_VERB)action, (TELNET_OPTION)option);
                                    }
                                    else if (action == kIAC && this.MaskTelnet)
                                    {
                                        // Skips both bytes of the pair; StripTelnetBytes collapses
                                        // it into one data byte later.
                                        indexIAC += 2;
                                    }
                                    else if (action == kIAC)
                                    {
                                        // Without masking StripTelnetBytes does not run, so the
                                        // escaped 0xFF is kept here as one data byte.
                                        _readQ.RemoveAt(indexIAC++);
                                    }
                                    else
                                    {
                                        // Any other IAC pair is dropped as a two-byte command.
                                        _readQ.RemoveRange(indexIAC, 2);
                                    }

                                    // Searches again from the current position; at the end of the
                                    // queue the loop condition stops the scan.
                                    if (indexIAC < _readQ.Count)
                                    {
                                        indexIAC = _readQ.IndexOf(kIAC, indexIAC);
                                    }
                                }

                                // The new part of the queue is rebuilt from its stripped form.
                                // Partial sequences go to _leftover and are put in front of the
                                // next received chunk.
                                if (this.MaskTelnet)
                                {
                                    // Collapses IAC IAC, drops the NUL after CR, answers leftover
                                    // WILL/DO requests and returns only data bytes.
                                    actualData = StripTelnetBytes(_readQ.GetRange(newStart, _readQ.Count - newStart).ToArray(), _readQ.Count - newStart, ref _leftover);
                                    _readQ.RemoveRange(newStart, _readQ.Count - newStart);
                                    _readQ.AddRange(actualData);
                                }
                            }

                            // A handler receives a copy of the whole queue, not just the new
                            // bytes, and the queue is not cleared here. Without a handler,
                            // _dataAvailable wakes waiting readers. Either path runs while _readQ
                            // is locked.
                            if (_readQ.Any())
                            {
                                if (_bytesReceived != null)
                                {
                                    BytesReceivedEventArgs ev = new BytesReceivedEventArgs();
                                    ev.Bytes = _readQ.ToArray();

                                    this.NotifyBytesReceivedHandler(ev);
                                }
                                else
                                {
                                    this._dataAvailable.Set();
                                    Thread.Yield();
                                }
                            }
                        }
                    }

                    // Posted after processing, including for a zero-byte read that the peek did
                    // not confirm as a close.
                    _tcpClient.Client.BeginReceive(_receiveBuf, 0, _receiveBuf.Length, 0, ReceiveCallback, this);
                }
            }
            catch (SocketException sex)
            {
                // The socket is closed, so IsOpen turns false and CheckConnection's reconnect path
                // takes over.
                this.Logger.ErrorException(sex.Message, sex);

                if (_tcpClient != null)
                {
                    try
                    {
                        _tcpClient.Client.Close();
                    }
                    catch { }

                    try
                    {
                        _tcpClient.Close();
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                this.Logger.ErrorException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Walks the first numBytes of readBytes and returns the data bytes. Telnet commands are
        /// dropped, a WILL is answered with DONT and a DO with WONT, and a trailing CR or partial
        /// command is appended to leftover. Boundary tests use readBytes.Length, which equals
        /// numBytes in ReceiveCallback. Example: 41 0D 00 42 FF FF 43 0D returns 41 0D 42 FF 43 and
        /// leaves 0D in leftover.
        /// </summary>
        public byte[] StripTelnetBytes(byte[] readBytes, int numBytes, ref List<byte> leftover)
        {
            List<byte> responseArr = new List<byte>();
            List<byte> filteredBytes = new List<byte>();

            //filter out telnet commands
            for (int i = 0; i < numBytes; i++)
            {
                byte s = readBytes[i];
                if (readBytes[i] != kIAC)
                {
                    // A CR that ends the chunk waits for the next one, which decides whether a NUL
                    // after it is telnet padding.
                    if (s == 0x0D && i == readBytes.Length - 1)
                    {
                        leftover.Add(s);
                        continue;
                    }
                    filteredBytes.Add(s);

                    // Skips the NUL that telnet puts after a bare CR.
                    if (s == 0x0D && i <= readBytes.Length - 2 && readBytes[i + 1] == 0x00)
                    {
                        i++;
                    }
                }
                else if (s == 0xFF && i <= readBytes.Length - 2 && readBytes[i + 1] == 0xFF)
                {
                    filteredBytes.Add(s);
                    i++;
                }
                else if (s == 0xFF && i == readBytes.Length - 2 && readBytes[i + 1] != 0xFF)
                {
                    leftover.Add(s);
                    leftover.Add(readBytes[i + 1]);
                    i++;
                }
                else if (i == readBytes.Length - 1)
                {
                    leftover.Add(s);
                }
                else
                {
                    // i now points at the command byte that follows IAC.
                    i++;
                    s = readBytes[i];
                    if (i == readBytes.Length - 1)
                    {
                        leftover.Add(s);
                        continue;
                    }

                    switch (s)
                    {
                        // A WILL (251) is refused with DONT, and the option byte is skipped.
                        case 251:
                            responseArr.Add(0xFF);
                            responseArr.Add(0xFE);
                            responseArr.Add(readBytes[i++]);
                            continue;

                        // A DO (253) is refused with WONT, and the option byte is skipped.
                        case 253:
                            responseArr.Add(0xFF);
                            responseArr.Add(0xFC);
                            responseArr.Add(readBytes[i++]);
                            continue;

                        case 255:
                            filteredBytes.Add(s);
                            continue;

                        default:
                            break;
                    }

                    // For any other command byte, one more byte is skipped as its option.
                    i++;
                }
            }

            if (responseArr.Count > 0)
            {
                // Replies go out synchronously on the live socket.
                _tcpClient.Client.Send(responseArr.ToArray());
            }

            return filteredBytes.ToArray();
        }

        /// <summary>
        /// Static and pure. In telnet mode every 0xFF is doubled; with masking on, a CR not
        /// followed by LF (including a final CR) gets a NUL after it. Raw mode returns an unchanged
        /// copy. Example: 41 0D 42 FF 0D 0A becomes 41 0D 00 42 FF FF 0D 0A.
        /// </summary>
        public static byte[] AddTelnetBytes(byte[] writeBytes, bool bMaskTelnet, bool rawTCP)
        {
            List<byte> transformedBytes = new List<byte>(writeBytes.Length);
            for (int byteNum = 0; byteNum < writeBytes.Length; byteNum++)
            {
                byte nextTransformedByte = writeBytes[byteNum];

                transformedBytes.Add(nextTransformedByte);
                if (!rawTCP && nextTransformedByte == kIAC)
                {
                    //escape the IAC byte by doubling it
                    transformedBytes.Add(kIAC);
                }
                else if (!rawTCP && bMaskTelnet)
                {
                    if (
                        nextTransformedByte == 0x0D &&
                        byteNum < writeBytes.Length - 1 &&
                        writeBytes[byteNum + 1] != 0x0A ||
                        nextTransformedByte == 0x0D &&
                        byteNum == writeBytes.Length - 1
                        )
                    {
                        //Send \r\0 as per RFC 854 instead of a bare \r      
                        transformedBytes.Add(0x00);
                    }
                }
            }
            return transformedBytes.ToArray();
        }

        /// <summary>
        /// Closes the client, runs the base close and stops the check timer for good. Errors are
        /// logged, not thrown. Reconnect is not cleared, but with the timer gone no reconnect
        /// happens.
        /// </summary>
        public override void Close()
        {
            DeviceType deviceType = DeviceType.Unknown;

            try
            {
                // Read first, because the 2 s DigiCM pause in finally needs it even if closing
                // fails.
                deviceType = GetDeviceType();
                if (this.IsOpen)
                {
                    Logger.Debug(string.Format("Calling _tcpClient.Close({0})", this.PortName));

                    // Logs every caller frame at debug level, so the code path that closed the
                    // port can be traced.
                    System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(true);
                    for (int i = 0; i < stackTrace.FrameCount; i++)
                    {
                        System.Diagnostics.StackFrame stackFrame = stackTrace.GetFrame(i);
                        Logger.Debug("{0} - Stacktrace #{1} - Method={2} - Line={3}", this.PortName, i, stackFrame.GetMethod(), stackFrame.GetFileLineNumber());
                    }


                    _tcpClient.Close();
                    _tcpClient = null;
                }
            }
            catch (Exception ex)
            {
                this.Logger.ErrorException(ex.Message, ex);
            }
            finally
            {
                // With the client null, a receive that completes afterwards does nothing and posts
                // no new receive.
                _tcpClient = null;
                try
                {
                    base.Close();

                    if (_timerCheckConnection != null)
                    {
                        lock (_timerCheckConnection)
                        {
                            _timerCheckConnection.Change(-1, -1);
                            _timerCheckConnection = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.Logger.ErrorException(ex.Message, ex);
                }

                if (deviceType == DeviceType.DigiCM)
                {
                    System.Threading.Thread.Sleep(2000);
                }
            }
        }

        public override void Flush()
        {
            Flush(false, false);
        }

        /// <summary>
        /// Throws away everything queued in _readQ. With inBuffers, it also reads and discards
        /// bytes still waiting in the socket for up to ReadTimeout ms. Errors, including a null
        /// client, are swallowed, and _dataAvailable is always reset.
        /// </summary>
        public override void Flush(bool inBuffers, bool outBuffers)
        {
            try
            {
                lock (_tcpClient)
                {
                    List<byte> b = new List<byte>();

                    lock (_readQ)
                    {
                        b.AddRange(_readQ);
                        _readQ.Clear();
                    }

                    _tcpClient.GetStream().Flush();
                    if (inBuffers)
                    {
                        LANMEREXStopwatch sw = LANMEREXStopwatch.StartNew();
                        while (_tcpClient.Available > 0 && sw.ElapsedMilliseconds < this.ReadTimeout)
                        {
                            _tcpClient.GetStream().ReadByte();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _dataAvailable.Reset();
            }
        }

        /// <summary>
        /// Returns 0 on timeout or any failure, so a real 0x00 byte cannot be told apart; callers
        /// that need the difference use ReadByteEx.
        /// </summary>
        public override byte ReadByte()
        {
            byte value = 0;

            try
            {
                value = ReadByteEx();
            }
            catch (Exception)
            {
            }

            return value;
        }

        /// <summary>
        /// Polls _readQ every 5 ms rather than waiting on _dataAvailable, and throws
        /// TimeoutException after ReadTimeout ms without a byte. A ReadTimeout of 1000 allows about
        /// 200 polls; a value of 0 or less throws before any check.
        /// </summary>
        public override byte ReadByteEx()
        {
            byte value = 0;
            LANMEREXStopwatch sw = LANMEREXStopwatch.StartNew();

            while (sw.IsRunning && sw.ElapsedMilliseconds < this.ReadTimeout)
            {
                lock (_readQ)
                {
                    if (_readQ.Count > 0)
                    {
                        value = _readQ[0];
                        _readQ.RemoveAt(0);
                        sw.Stop();
                    }
                }

                if (sw.IsRunning)
                {
                    Thread.Sleep(5);
                }
            }

            if (sw.IsRunning)
            {
                throw new TimeoutException();
            }

            return value;
        }

        /// <summary>
        /// Throws InvalidOperationException when not open. Text is encoded with StreamEncoding,
        /// then telnet-escaped by WriteBytes, and each write is followed by a 1 ms pause.
        /// </summary>
        public override void Write(string text)
        {
            if (!this.IsOpen)
            {
                // Cannot write while port is not open
                throw new System.InvalidOperationException("Port is not open");
            }

            if (text.Length > 0)
            {
                this.Logger.Trace("{0} Write - {1}", this.PortName, text);
            }

            WriteBytes(StreamEncoding.GetBytes(text));

            Thread.Sleep(1);
        }

        public override void ManualWrite(string text)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Accepts 23 (telnet) or 1024 to 65535; for example, 80 throws
        /// ArgumentOutOfRangeException. Setting it rebuilds PortName from the current address, so
        /// constructors assign the address first.
        /// </summary>
        public int Port
        {
            get { return _portNumber; }
            set
            {
                if (value != 23)  //special case for telnet
                {
                    if (value < 1024 || value > 65535)
                    {
                        throw new ArgumentOutOfRangeException("Port must be between >= 1024 and <= 65535");
                    }
                }
                _portNumber = value;
                _portName = string.Format("{0}:{1}", this.IPAddress, _portNumber);
            }
        }

        /// <summary>
        /// Stores the value in the base class and applies it to the live client; clients created
        /// later copy it in Open and on reconnect.
        /// </summary>
        public override int ReadTimeout
        {
            set
            {
                base.ReadTimeout = value;
                if (_tcpClient != null)
                {
                    _tcpClient.ReceiveTimeout = value;
                }
            }
        }

        /// <summary>
        /// Stored in the base class and applied to any live client, just like ReadTimeout.
        /// </summary>
        public override int WriteTimeout
        {
            set
            {
                base.WriteTimeout = value;
                if (_tcpClient != null)
                {
                    _tcpClient.SendTimeout = value;
                }
            }
        }

        //none of these settings are supported for network ports
        public override bool RTS { get; set; }

        public override bool DTR { get; set; }

        public override int BaudRate { get; set; }

        public override Parity Parity { get; set; }

        public override int DataBits { get; set; }

        public override StopBits StopBits { get; set; }

        public override Handshake Handshake { get; set; }

        /// <summary>
        /// Decodes escaped binary replies. escape+terminator ends the data; escape 0x01 n v expands
        /// to n copies of v (escape 01 05 7A gives five 0x7A); escape 0x10 gives a literal 0x10;
        /// any other escaped byte is dropped. A read timeout ends the data with what has arrived.
        /// </summary>
        public override byte[] ReadBIN(byte escapeByte, byte terminatorByte)
        {
            List<byte> readBytes = new List<byte>();
            bool endFound = false;
            // If BeginTransaction fails, an empty array is returned without reading anything.
            if (this.BeginTransaction())
            {
                try
                {
                    while (!endFound)
                    {
                        // Each byte can wait up to ReadTimeout; a timeout ends the data through
                        // the catch below.
                        byte b1 = this.ReadByteEx();
                        if (b1 != escapeByte)
                        {
                            readBytes.Add(b1);
                        }
                        else
                        {
                            byte b2 = this.ReadByteEx();
                            if (b2 == terminatorByte)
                            {
                                endFound = true;
                            }
                            else if (b2 == 0x01)
                            {
                                //got a run length encoding byte
                                byte rlc = this.ReadByteEx();
                                byte val = this.ReadByteEx();
                                // A count byte of 0 adds nothing; the largest run is 255.
                                for (int i = 0; i < rlc; i++)
                                {
                                    readBytes.Add(val);
                                }
                            }
                            else if (b2 == 0x10)
                            {
                                readBytes.Add(0x10);
                            }
                        }
                    }
                }
                catch (TimeoutException)
                {
                }
                finally
                {
                    // Runs even after a timeout, so the transaction is always closed.
                    this.EndTransaction();
                }
            }
            return readBytes.ToArray();
        }

        /// <summary>
        /// Locks on the client so writes and Flush do not interleave. Bytes are escaped according
        /// to MaskTelnet and raw mode before sending. Some argument and disposal errors are
        /// swallowed; a SocketException closes the client, so IsOpen then reports false.
        /// </summary>
        public override void WriteBytes(byte[] bytes)
        {
            lock (_tcpClient)
            {
                bytes = AddTelnetBytes(bytes, this.MaskTelnet, _rawTCP);
                try
                {
                    _tcpClient.Client.Send(bytes, bytes.Length, 0);
                    // The hex dump, e.g. "0x41 0x0D 0x00 ", is built only when trace logging is
                    // on.
                    if (Logger.IsTraceEnabled)
                    {
                        string logText = string.Empty;
                        foreach (byte b in bytes)
                        {
                            logText += ("0x" + b.ToString("X2") + " ");
                        }
                        this.Logger.Trace(this.PortName + " - WriteBytes - " + logText);
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                catch (ArgumentOutOfRangeException)
                {
                }
                catch (ArgumentNullException)
                {
                }
                catch (SocketException sex)
                {
                    this.Logger.ErrorException(sex.Message, sex);
                    _tcpClient.Close();
                }
            }
        }

        /// <summary>
        /// Always reports true; the setter only forwards the value to the base class.
        /// </summary>
        public override bool RLESupported
        {
            get
            {
                return true;
            }
            set
            {
                base.RLESupported = value;
            }
        }

        /// <summary>
        /// Returns Unknown until FingerPrintDevice has cached a type for this address.
        /// </summary>
        public CommTCP.DeviceType GetDeviceType()
        {
            DeviceType deviceType;

            if (!_ipAddressDeviceType.TryGetValue(this.RemoteEndpoint.Address, out deviceType))
            {
                deviceType = DeviceType.Unknown;
            }

            return deviceType;
        }

        /// <summary>
        /// Locks the shared cache so concurrent opens to one address probe only once. Rules are
        /// tried in order: an HTTP root page whose Server header names IIS or GoAhead; telnet with
        /// no HTTP or HTTPS; 5760; 5761; 1234 with neither telnet nor HTTP. A host with 23 and 5760
        /// open and no web ports becomes Livingston. If nothing matches or a step throws, nothing
        /// is cached and the next Open probes again.
        /// </summary>
        private void FingerPrintDevice(IPAddress ipAddress)
        {
            lock (_ipAddressDeviceType)
            {
                DeviceType deviceType;

                if (!_ipAddressDeviceType.TryGetValue(ipAddress, out deviceType))
                {
                    try
                    {
                        bool http = IsPortOpen(ipAddress, 80);
                        bool https = IsPortOpen(ipAddress, 443);

                        bool telnet = IsPortOpen(ipAddress, 23);
                        bool deviceServer = IsPortOpen(ipAddress, 5760);
                        bool runserver = IsPortOpen(ipAddress, 5761);
                        bool prologixPort = IsPortOpen(ipAddress, 1234);

                        if (http)
                        {
                            // A nonblank ContentType is required before the Server header is
                            // checked; a web server matching neither name caches nothing, and
                            // later rules are not tried.
                            System.Net.HttpWebResponse socket = (System.Net.WebRequest.Create(string.Format("http://{0}", ipAddress)).GetResponse() as System.Net.HttpWebResponse);
                            if (socket != null && !string.IsNullOrWhiteSpace(socket.ContentType))
                            {
                                if (System.Text.RegularExpressions.Regex.IsMatch(socket.Server, "IIS", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                                {
                                    this._logger.Debug("FingerPrintDevice {0} as DeviceSimulator", ipAddress.ToString());
                                    _ipAddressDeviceType.Add(ipAddress, DeviceType.DeviceSimulator);
                                }
                                else if (System.Text.RegularExpressions.Regex.IsMatch(socket.Server, "GoAhead", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                                {
                                    this._logger.Debug("FingerPrintDevice {0} as DigiCM", ipAddress.ToString());
                                    _ipAddressDeviceType.Add(ipAddress, DeviceType.DigiCM);
                                }
                            }
                        }
                        else if (telnet && !http && !https)
                        {
                            this._logger.Debug("FingerPrintDevice {0} as Livingston", ipAddress.ToString());
                            _ipAddressDeviceType.Add(ipAddress, DeviceType.Livingston);
                        }
                        else if (deviceServer)
                        {
                            this._logger.Debug("FingerPrintDevice {0} as DeviceServer", ipAddress.ToString());
                            _ipAddressDeviceType.Add(ipAddress, DeviceType.DeviceServer);
                        }
                        else if (runserver)
                        {
                            this._logger.Debug("FingerPrintDevice {0} as RunServer", ipAddress.ToString());
                            _ipAddressDeviceType.Add(ipAddress, DeviceType.RunServer);
                        }
                        else if (!telnet && !http && prologixPort)
                        {
                            this._logger.Debug("FingerPrintDevice {0} as Prologix GPIB/TCP adapter", ipAddress.ToString());
                            _ipAddressDeviceType.Add(ipAddress, DeviceType.PrologixGPIP_TCP);
                        }
                    }
                    catch (Exception ex)
                    {
                        this._logger.ErrorException(ex.Message, ex);
                    }
                    finally
                    {
                        // Pauses 50 ms after every probe attempt, successful or not.
                        System.Threading.Thread.Sleep(50);
                    }
                }
            }
        }

        /// <summary>
        /// Starts an asynchronous connect and waits at most 50 ms. The result is true only if the
        /// connect finished within that time and the socket is connected; a slow host therefore
        /// reads as closed. Any exception yields false.
        /// </summary>
        private bool IsPortOpen(IPAddress ipAddress, int port)
        {
            bool isOpen = false;

            using (TcpClient tcpClient = new TcpClient())
            {
                try
                {
                    tcpClient.ReceiveTimeout = 10;
                    tcpClient.NoDelay = true;
                    IAsyncResult ar = tcpClient.BeginConnect(ipAddress, port, null, null);
                    if (ar.AsyncWaitHandle.WaitOne(50))
                    {
                        isOpen = tcpClient.Connected;
                        tcpClient.EndConnect(ar);
                    }
                    tcpClient.Close();
                }
                catch
                {
                }
            }

            return isOpen;
        }

        /// <summary>
        /// True only after FingerPrintDevice has cached the Prologix type for this address.
        /// </summary>
        public override bool IsPrologixGPIBAdapter
        {
            get
            {
                return GetDeviceType() == DeviceType.PrologixGPIP_TCP;
            }
        }

        #endregion
    }
}
