/*
 * Wraps a serial port for the shared communication base class, turning bytes that arrive on the
 * port's receive callback into a shared read queue that the read methods consume. Settings are
 * cached in fields and pushed to the live port when one exists; Open builds a new port from those
 * cached values, so settings made while closed take effect on the next Open. Incoming bytes reach
 * the queue through ReadChars, called both from the DataReceived handler and from ReadBIN's
 * polling loop, always under the queue lock. ReadBIN and Flush bracket their work with
 * BeginTransaction/EndTransaction, and each read and write raises a transaction event carrying the
 * bytes or text.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using NLog;
using GarvoNia.Common.Util;


namespace GarvoNia.Common.Communication
{
    #region CommSerial Class

    /// <summary>
    /// Class for serial communication
    /// </summary>
    public class CommSerial : CommBase
    {

        #region Private members
        private const int kdefaultBaud = 9600;
        private const Parity kdefaultParity = Parity.None;
        private const int kdefaultDataBits = 8;
        private const StopBits kdefaultStopBits = StopBits.One;
        private const Handshake kdefaultHandshake = Handshake.None;
        private int _baudRate;
        private int _databits;
        private StopBits _stopBits;
        private Parity _parity;
        private Handshake _handshake;
        private LANMEREXSerialPort _port;
        private string _portName;
        private bool _rtsEnable;
        private bool _dtrEnable;
        private Logger _logger;

        #endregion

        #region Constructors
        /// <summary>
        /// Constructor with default port settings.
        /// </summary>
        /// <param name="portName"></param>
        public CommSerial(string portName)
            : this(portName, kdefaultBaud, kdefaultParity, kdefaultDataBits, kdefaultStopBits, kdefaultHandshake)
        {
        }

        /// <summary>
        /// Construction with baud rate parameter
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        public CommSerial(string portName, int baudRate)
            : this(portName, baudRate, Parity.None, 8, StopBits.One, Handshake.None)
        {
        }

        /// <summary>
        /// Construction with baud rate and parity parameter
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        /// <param name="parity"></param>
        /// <param name="dataBits"></param>
        /// <param name="stopBits"></param>
        /// <param name="handShake"></param>
        public CommSerial(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handShake)
        {
            try
            {
                // Fields get defaults first; the property setters below then overwrite them. No
                // port exists yet, so the setters only store values.
                _baudRate = kdefaultBaud;
                _databits = kdefaultDataBits;
                _stopBits = StopBits.One;
                _portName = string.Empty;
                _logger = LogManager.GetCurrentClassLogger();

                CommPort = portName;
                BaudRate = baudRate;
                Parity = parity;
                DataBits = dataBits;
                StopBits = stopBits;
                Handshake = handShake;
            }
            catch (Exception ex)
            {
                // Any failure while applying settings is traced and swallowed, so construction
                // always completes, possibly with some settings left at their defaults.
                Trace.TraceError(ex.Message);
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Is RTS signal enabled or not.  COM port value corresponding to hardware signal
        /// </summary>
        public override bool RTS
        {
            get { return _rtsEnable; }
            // Like the other setting properties, the value is cached so Open can apply it to a
            // port created later, and is forwarded at once when a port already exists.
            set
            {
                _rtsEnable = value;
                if (_port != null)
                {
                    _port.RtsEnable = value;
                }
            }
        }

        /// <summary>
        /// Is DTR signal enabled or not.  COM port value corresponding to hardware signal
        /// </summary>
        public override bool DTR
        {
            get { return _dtrEnable; }
            set
            {
                _dtrEnable = value;
                if (_port != null)
                {
                    _port.DtrEnable = value;
                }
            }
        }

        /// <summary>
        /// False when no port has been created yet or after Close has released it.
        /// </summary>
        public override bool IsOpen
        {
            get { return _port != null && _port.IsOpen; }
        }

        /// <summary>
        /// Open communication.
        /// </summary>
        public override bool Open()
        {
            bool returnVal = false;
            try
            {
                // A port whose name no longer matches PortName is torn down so the block below
                // builds a fresh one with the current name.
                if (_port != null && (_port.PortName != PortName))
                {
                    _port.Close();
                    _port.Dispose();
                    _port = null;
                    Trace.TraceError("PortName != _port.PortName");
                }
                //Create or reconfigure port
                if (_port == null)
                {
                    _port = new LANMEREXSerialPort();

                    // The handler feeds the read queue; Close unsubscribes it before releasing the
                    // port so no callback runs against a released port.
                    _port.DataReceived += _port_DataReceived;    // removed again in Close
                    _port.PortName = PortName;
                    _port.BaudRate = BaudRate;
                    _port.Parity = Parity;
                    _port.DataBits = DataBits;
                    _port.StopBits = StopBits;
                    _port.Handshake = Handshake;
                    // Timeouts come from the base class values, which the ReadTimeout/WriteTimeout
                    // overrides keep in step with the port.
                    _port.ReadTimeout = ReadTimeout;
                    _port.WriteTimeout = WriteTimeout;
                    _port.RtsEnable = RTS;
                    _port.DtrEnable = DTR;
                    _port.NewLine = NewLine;                    
                }

                //try to open
                if (_port != null)
                {
                    if (!_port.IsOpen)
                    {
                        _port.Close();
                        _port.Dispose();
                        _port.Open();
                    }
                    // The result reflects the port's actual state, so an Open on an already-open
                    // port returns true without reopening.
                    returnVal = _port.IsOpen;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // SerialPort.Open raises this when access to the port is denied; unlike other
                // failures it is passed on to the caller instead of becoming a false result.
                Trace.TraceError(ex.Message);
                // Rethrow to put error message onscreen.
                throw;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
                returnVal = false;
            }
            return returnVal;
        }

        /// <summary>
        /// Called by SerialPort when it receives data.
        /// </summary>
        /// <param name="sender">Should be _port.</param>
        /// <param name="e"></param>
        private void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // The callback comes from the serial port on its own thread, so the port may
                // already be closed or released by the time it runs.
                if (_port != null && _port.IsOpen)
                {
                    switch (e.EventType)
                    {
                        // Only character events are handled; other event types leave the queue
                        // untouched.
                        case SerialData.Chars:
                            ReadChars();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged here because nothing above this callback would catch them.
                Logger.ErrorException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Append received bytes to the read queue.
        /// </summary>
        private void ReadChars()
        {
            try
            {
                // The queue lock is held for the whole read so a reader never sees a partial
                // append, and so the callback and ReadBIN's polling call cannot interleave.
                lock (_readQ)
                {
                    LastReadDataTime = DateTime.Now;

                    // Reads exactly what the driver reports as waiting; with zero bytes the array
                    // is empty and an event with no bytes is still raised.
                    int bytesToRead = _port.BytesToRead;
                    byte[] data = new byte[bytesToRead];
                    _port.Read(data, 0, bytesToRead);
                    byte[] dataCopy = new byte[bytesToRead];
                    data.CopyTo(dataCopy, 0);
                    CommPortTransactionEventArgs args = new CommPortTransactionEventArgs
                    {
                        DataBytes = data
                    };
                    // Listeners are notified before the bytes join the queue and before waiters
                    // are signalled.
                    OnComportTransactionOccured(args);
                    _readQ.AddRange(data);
                    // Signals that data is waiting; Flush resets this after emptying the queue.
                    _dataAvailable.Set();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
            }
        }

        /// <summary>
        /// Close the communication port.
        /// </summary>
        public override void Close()
        {
            try
            {
                // Locks the instance so two Close calls cannot release the port at the same time.
                lock (this)
                {
                    // Base cleanup runs first, then the port is released; setting it to null makes
                    // IsOpen false and forces Open to build a new port.
                    base.Close();

                    if (_port != null)
                    {
                        _port.DataReceived -= _port_DataReceived;
                        _port.Close();
                        _port.Dispose();
                        _port = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Read-only here; the name is set through the write-only CommPort property.
        /// </summary>
        public override string PortName
        {
            get { return _portName; }
        }

        public string CommPort
        {
            set
            {
                // Changing the name on a live port is also pushed to it; Open compares the two
                // names to decide whether to rebuild.
                _portName = value;
                if (_port != null)
                {
                    _port.PortName = value;
                }
            }
        }

        public override void Flush()
        {
            // Clears only the read queue; the driver's own buffers are kept.
            Flush(false, false);
        }

        public override void Flush(bool inBuffers, bool outBuffers)
        {
            try
            {
                if (IsOpen)
                {
                    // Skipped entirely if the port is closed or a transaction cannot be started,
                    // so pending bytes survive in that case.
                    if (BeginTransaction())
                    {
                        try
                        {
                            lock (_readQ)
                            {
                                if (_readQ.Count > 0)
                                {
                                    string data = string.Format("{0} Flushing - {1} bytes : ", PortName, _readQ.Count);
                                    for (int i = 0; i < _readQ.Count; i++)
                                    {
                                        data += _readQ[i].ToString("X2");
                                    }
                                    _readQ.Clear();
                                }
                            }
                            if (inBuffers)
                            {
                                // Discarding the driver buffers drops bytes not yet moved into the
                                // queue (input) or not yet sent (output).
                                _port.DiscardInBuffer();
                            }
                            if (outBuffers)
                            {
                                _port.DiscardOutBuffer();
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // Always ends the transaction and clears the data-available signal so
                            // no waiter wakes for bytes that were just flushed.
                            EndTransaction();
                            _dataAvailable.Reset();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Read single BYTE from COM port.
        /// </summary>
        /// <returns></returns>
        public override byte ReadByte()
        {
            // Any failure, including a missing port, is logged and yields 0.
            byte data = 0;
            try
            {
                data = ReadByteEx();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return data;
        }

        /// <summary>
        /// Polls the queue every 5 ms until a byte arrives or the port's ReadTimeout in
        /// milliseconds passes; a received 0x00 and a timeout both return 0.
        /// </summary>
        public override byte ReadByteEx()
        {
            byte data = 0;
            LANMEREXStopwatch watch = LANMEREXStopwatch.StartNew();
            while (watch.IsRunning && watch.ElapsedMilliseconds <= _port.ReadTimeout)
            {
                lock (_readQ)
                {
                    if (_readQ.Count > 0)
                    {
                        data = _readQ[0];
                        _readQ.RemoveAt(0);
                        // Stopping the watch ends the loop and skips the sleep below.
                        watch.Stop();
                    }
                }
                if (watch.IsRunning)
                {
                    System.Threading.Thread.Sleep(5);
                }
            }
            return data;
        }

        /// <summary>
        /// Read from COM port until escaped terminating byte.
        /// </summary>
        /// <param name="escapeByte"></param>
        /// <param name="terminatorByte"></param>
        /// <returns></returns>
        public override byte[] ReadBIN(byte escapeByte, byte terminatorByte)
        {
            bool done = false;
            byte[] data = new byte[0];
            // Counts polling passes; after more than ten, the queue contents are traced once per
            // call to show what the read is stuck on.
            int j = 1;

            // A registered message handler conflicts with this blocking read, so the call is
            // refused.
            if (_messageReceived != null)
            {
                throw new InvalidOperationException("Cannot call read with a MessageReceived handler");
            }
            if (BeginTransaction())
            {
                try
                {
                    #region Wait for escaped termination with timeout
                    List<byte> resultList = new List<byte>();

                    bool firstPass = true;
                    LANMEREXStopwatch watch = LANMEREXStopwatch.StartNew();
                    while (!done)
                    {
                        if (_readQ.Count > 0)
                        {
                            lock (_readQ)
                            {
                                // First pass scans for an escape followed by the terminator,
                                // stepping two bytes past each escape so an escaped pair is not
                                // read as the start of the end marker. Example with escape 0x10
                                // and terminator 0x03, queue 41 10 10 42 10 03: escape at 1 is
                                // followed by 10, search resumes at 3 and finds 4, which is
                                // followed by 03.
                                int escapeIndex = _readQ.IndexOf(escapeByte);
                                bool terminatorFound = false;


                                // Determine if terminator is available, ignoring embedded twice escaped sequences.
                                while (!terminatorFound && (-1 != escapeIndex))
                                {
                                    if (escapeIndex < (_readQ.Count - 1))
                                    {
                                        if (_readQ[escapeIndex + 1] == terminatorByte)
                                        {
                                            terminatorFound = true;
                                        }
                                        else if (escapeIndex < (_readQ.Count - 2))
                                        {
                                            escapeIndex = _readQ.IndexOf(escapeByte, escapeIndex + 2);
                                        }
                                        else
                                        {
                                            escapeIndex = -1;
                                        }
                                    }
                                    else
                                    {
                                        // An escape as the very last queued byte cannot show its
                                        // follower yet, so the scan stops and waits for more data.
                                        escapeIndex = -1; //No terminator found.
                                    }
                                }
                                if (terminatorFound)
                                {
                                    // The end marker is two bytes, so an escape at or beyond this
                                    // index cannot start one that lies wholly inside the queue.
                                    var badTerminatorCheckLimit = _readQ.Count - 2;
                                    // Occasionally the above code returns the wrong terminator - (-1)
                                    // This is an extra sanity check
                                    escapeIndex = _readQ.IndexOf(escapeByte);
                                    while ((-1 != escapeIndex) && (escapeIndex < badTerminatorCheckLimit))
                                    {
                                        if (j > 10 && firstPass)
                                        {
                                            firstPass = false;
                                            string queueText = string.Format("{0} ReadBIN _readQ = ", PortName);
                                            for (int contents = 0; contents < _readQ.Count; contents++)
                                            {
                                                queueText += _readQ[contents].ToString("X2");
                                            }
                                            Logger.Trace(queueText);
                                        }
                                        byte nextChar = _readQ[escapeIndex + 1];

                                        if (nextChar == terminatorByte) // Found correct terminator.
                                        {
                                            break;
                                        }
                                        if (nextChar == escapeByte) // Found double escape
                                        {
                                            escapeIndex = _readQ.IndexOf(escapeByte, escapeIndex + 2);
                                        }
                                        else
                                        {
                                            escapeIndex = _readQ.IndexOf(escapeByte, escapeIndex + 1);
                                        }
                                    }
                                    if (escapeIndex != -1)
                                    {
                                        // Takes everything before the escape of the end marker;
                                        // with the example queue this is 41 10 10 42, and all six
                                        // bytes are removed from the queue.
                                        resultList = _readQ.GetRange(0, escapeIndex);
                                        // Remove entire message including escape and terminator characters.
                                        _readQ.RemoveRange(0, escapeIndex + 2);
                                        done = true; // found terminator
                                    }
                                }
                            }
                        }
                        if (!done)
                        {
                            // No terminator found yet.
                            if (watch.ElapsedMilliseconds >= _port.ReadTimeout)   // COM port timeout
                            {
                                Logger.Error(string.Format("{0} ReadBIN timeout! ({1} bytes) - {2}", PortName, data.Length, AsciiHex.AsASCIIHex(data)));
                                done = true;
                            }
                            else
                            {
                                // Waits, then pulls any waiting bytes straight from the port
                                // instead of relying only on the receive callback.
                                System.Threading.Thread.Sleep(50);
                                ReadChars();                // Append any new characters
                            }
                            j++;
                        }
                    }
                    #endregion Wait for escaped termination with timeout

                    // Unescape characters.
                    if (resultList.Count > 0)
                    {
                        var newList = new List<byte>();


                        // Decodes escape sequences by moving plain bytes to newList and handling
                        // the byte after each escape; the cases below test fixed values rather
                        // than the escapeByte parameter.
                        while (resultList.Count > 0)
                        {
                            int escapeIndex = resultList.IndexOf(escapeByte);
                            if (escapeIndex == -1)
                            {
                                // No escape characters, move whole list into result.
                                newList.AddRange(resultList.GetRange(0, resultList.Count));
                                resultList.Clear();
                            }
                            else
                            {
                                if (escapeIndex > 0)
                                {
                                    // Set first bytes in resultList to actual data.
                                    newList.AddRange(resultList.GetRange(0, escapeIndex));
                                    resultList.RemoveRange(0, escapeIndex);
                                }
                                // With the example body 41 10 10 42, 41 is copied, the 10 10 pair
                                // becomes one 10, and 42 is copied, giving 41 10 42.
                                switch (resultList[1])
                                {
                                    // Run-length form is escape, 01, count, byte; for example 10
                                    // 01 05 20 expands to five 20 bytes, and a count of 0 stands
                                    // for 256.
                                    case 0x01: // run-length encoded sequence
                                        if (RLESupported)
                                        {
                                            int amount = Convert.ToInt32(resultList[2]);
                                            if (amount == 0)
                                            {
                                                amount = 256;
                                            }
                                            byte rleChar = resultList[3];
                                            for (int cnt = 0; cnt < amount; cnt++)
                                            {
                                                newList.Add(rleChar);
                                            }
                                            resultList.RemoveRange(0, 4);
                                        }
                                        else
                                        {
                                            // Without run-length support the marker byte 01 itself
                                            // is kept as data and only the two-byte pair is
                                            // consumed.
                                            newList.Add(resultList[1]);
                                            resultList.RemoveRange(0, 2);
                                        }
                                        break;
                                    case 0x03:
                                        // Anything after this marker is dropped and decoding ends.
                                        resultList.Clear();
                                        break;
                                    case 0x10: // double escape
                                        newList.Add(0x10);
                                        resultList.RemoveRange(0, 2);
                                        break;
                                    default:
                                        // Fall out of loop.
                                        resultList.Clear();
                                        break;
                                }
                            }
                        }
                        data = newList.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error<Exception>(string.Format("{0} ReadBIN exception! {1}", PortName, ex.Message), ex);
                    Logger.ErrorException(ex.Message, ex);
                }
                finally
                {
                    EndTransaction();
                    // Traced on every call, whether the read succeeded, timed out or failed.
                    Logger.Trace(string.Format("{0} ReadBIN ({1} bytes) - {2}", PortName, data.Length, AsciiHex.AsASCIIHex(data)));
                }
            }
            return data;
        }

        private void ReadReceiveQueue(ref string text, int minChars, int maxChars, ref bool done)
        {
            if (_readQ.Count > 0)
            {
                lock (_readQ)
                {
                    // Takes bytes one at a time, each turned into a char, until a line is complete
                    // or the queue is empty; done is passed by reference so a caller can keep
                    // calling until it is set.
                    while (_readQ.Count > 0 && !done)
                    {
                        char c = Convert.ToChar(_readQ[0]);
                        _readQ.RemoveAt(0);

                        // Avoid invalid first character.
                        if (text.Length == 0 && char.IsControl(c))
                        {
                            continue; 
                        }
                        {
                            text += c;   //    Append character.
                            // A line ends when the collected text ends with the NewLine sequence,
                            // which is kept in the text.
                            if (text.EndsWith(NewLine))
                            {
                                done = true;
                            }
                            else if (text.Length >= maxChars)
                            {
                                // Also stops once maxChars characters are collected, even with no
                                // NewLine seen.
                                done = true;        // Error - size exceeded.
                            }
                        }
                    }
                }
            }
        }


        public override void WriteBytes(byte[] bytes)
        {
            try
            {
                if (!IsOpen)
                {
                    throw new InvalidOperationException("Port is not open");
                }
                // Bytes go to the port before listeners are told, so the event reports data
                // already handed to the driver.
                _port.Write(bytes, 0, bytes.Length);
                CommPortTransactionEventArgs args = new CommPortTransactionEventArgs()
                {
                    IsWrite = true,
                    DataBytes = bytes
                };
                OnComportTransactionOccured(args);
                // The hex text is built only when trace logging is on, for example bytes 0A FF
                // give "WriteBytes - 0AFF".
                if (Logger.IsTraceEnabled)
                {
                    string dataText = "WriteBytes - ";
                    foreach (byte item in bytes)
                    {
                        dataText += item.ToString("X2");
                    }
                    Logger.Trace("{0} {1}", PortName, dataText);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override void Write(string text)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("Port is not open");
            }
            // Empty text sends nothing and raises no event.
            if (text.Length > 0)
            {
                _port.Write(text);
                CommPortTransactionEventArgs args = new CommPortTransactionEventArgs()
                {
                    IsWrite = true,
                    DataText = text
                };
                OnComportTransactionOccured(args);
                Logger.Trace("{0} Write - {1}", PortName, text);
            }
        }

        /// <summary>
        /// Same as Write, except the event is flagged as manual so listeners can tell these writes
        /// apart.
        /// </summary>
        public override void ManualWrite(string text)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("Port is not open");
            }
            if (text.Length > 0)
            {
                _port.Write(text);

                CommPortTransactionEventArgs args = new CommPortTransactionEventArgs()
                {
                    IsWrite = true,
                    IsManual = true,
                    DataText = text
                };

                OnComportTransactionOccured(args);
                Logger.Trace("{0} Write - {1}", PortName, text);
            }
        }
        #endregion

        #region Public properties
        public override int ReadTimeout
        {
            set
            {
                // The base value is what Open uses for a new port and what ReadByteEx and ReadBIN
                // compare against through the port.
                base.ReadTimeout = value;
                if (_port != null)
                {
                    _port.ReadTimeout = value;
                }
            }
        }

        public override int WriteTimeout
        {
            set
            {
                base.WriteTimeout = value;
                if (_port != null)
                {
                    _port.WriteTimeout = value;
                }
            }
        }

        public override int BaudRate
        {
            get { return _baudRate; }
            set
            {
                // On an open port the new rate is applied by rebuilding it: the old port is
                // released and Open creates one using the cached rate; a closed port just takes
                // the value.
                _baudRate = value;
                if (_port != null)
                {
                    try
                    {
                        //we just close and open the serial port if it
                        //is currently open. 
                        //If the port is closed, then no changed event will be raised.
                        if (_port.IsOpen)
                        {
                            _port.Close();
                            _port.Dispose();
                            _port = null;
                            Open();
                        }
                        else
                        {
                            _port.BaudRate = value;
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        //this should not happen, since we already use this value
                        //before somewhere. But if it happens, then there is no
                        //problem, just leave the internal value as it is and
                        //don't inform the user (the user won't notice this anyway).
                    }
                    finally
                    {
                        //update the property, because the underlying port may changed
                        //the correct value asynchronously or may not set invalid values.
                        _baudRate = _port.BaudRate;
                    }
                }
            }
        }

        public override Parity Parity
        {
            get { return _parity; }
            set
            {
                _parity = value;
                if (_port != null)
                {
                    _port.Parity = value;
                }
            }
        }

        public override int DataBits
        {
            get { return _databits; }
            set
            {
                _databits = value;
                if (_port != null)
                {
                    _port.DataBits = value;
                }
            }
        }

        public override StopBits StopBits
        {
            get { return _stopBits; }
            set
            {
                _stopBits = value;
                if (_port != null)
                {
                    _port.StopBits = value;
                }
            }
        }

        public override Handshake Handshake
        {
            get { return _handshake; }
            set
            {
                _handshake = value;
                if (_port != null)
                {
                    _port.Handshake = value;
                }
            }
        }

        /// <summary>
        /// The class logger set in the constructor, used by the read, write and close paths.
        /// </summary>
        public override Logger Logger
        {
            get { return _logger; }
        }
        #endregion

    }
    #endregion


} //namespace GarvoNia.Common.Communication
