/*
 * Carries text and raw bytes over a TCP connection behind the same CommBase surface that serial
 * ports use. Open connects and creates the network stream. The blocking reads poll DataAvailable
 * and give up after ReadTimeout milliseconds with no new data. Setting Streaming to true starts an
 * asynchronous read chain instead: EndRead raises BytesReceived for each chunk, then posts the
 * next read. The _readLoopActive flag keeps that chain to a single instance. The serial settings
 * are stored but have no effect on the socket.
 */
using GarvoNia.Common.Util;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GarvoNia.Common.Communication
{
    /// <summary>
    /// One instance owns one TcpClient and the stream taken from it; Close drops the client, and
    /// the next Open builds a new one.
    /// </summary>
    public class CommTCPV2 : CommBase
    {
        private string _server;
        private int _port;
        private TcpClient _client;
        /// <summary>
        /// Set by Open from the client; until then it is null, and Read, Write and WriteBytes do
        /// nothing.
        /// </summary>
        private Stream _stream;

        private static Logger s_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read by EndRead between polls, so setting it to false ends the read chain within about
        /// 50 ms of the last data.
        /// </summary>
        private bool _streaming = false;

        /// <summary>
        /// 1 while a streaming read loop is running, so only one loop uses the receive buffer.
        /// </summary>
        private int _readLoopActive = 0;

        /// <summary>
        /// Shared by the pending BeginRead and EndRead; only the running read loop touches it.
        /// </summary>
        private byte[] _toProccessBuffer = new byte[1024];

        public CommTCPV2(string server, int port)
        {
            _server = server;
            _port = port;
            _client = new TcpClient();
        }

        public bool Streaming
        {
            get
            {
                return _streaming;
            }
            set
            {
                _streaming = value;
                // Only the caller whose CompareExchange moves the flag from 0 to 1 posts the first
                // BeginRead, so turning Streaming on twice does not start a second loop.
                if (_streaming && Interlocked.CompareExchange(ref _readLoopActive, 1, 0) == 0)
                {
                    try
                    {
                        _stream.BeginRead(_toProccessBuffer, 0, _toProccessBuffer.Length, EndRead, _stream);
                    }
                    catch
                    {
                        // If BeginRead throws, for example because _stream is still null before
                        // Open, the flag is released so a later attempt can start the loop.
                        Interlocked.Exchange(ref _readLoopActive, 0);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Completion callback of the read chain: it hands each chunk to subscribers, waits for
        /// more data, then posts the next read with itself as callback.
        /// </summary>
        private void EndRead(IAsyncResult iar)
        {
            try
            {
                var ns = (NetworkStream)iar.AsyncState;
                var bytesReceived = ns.EndRead(iar);
                // Zero bytes means the peer closed the connection, so the loop ends and frees the
                // flag without posting another read.
                if (bytesReceived == 0)
                {
                    Interlocked.Exchange(ref _readLoopActive, 0);
                    return;
                }
                if (bytesReceived > 0)
                {
                    byte[] received = new byte[bytesReceived];
                    System.Array.Copy(_toProccessBuffer, received, bytesReceived);

                    // Add Bytes Received Event
                    CommBase.BytesReceivedEventArgs bofa = new BytesReceivedEventArgs();
                    bofa.Bytes = received;
                    OnBytesReceived(bofa);

                    // A fresh buffer is put in place before the next BeginRead is posted with it.
                    _toProccessBuffer = new byte[1024];
                }

                // See if more to read...
                while (!ns.DataAvailable)
                {
                    // Polls every 50 ms. Subscribers receive no event while the socket is idle.
                    Thread.Sleep(50);
                    if (!Streaming)
                    {
                        // The flag is cleared first and then Streaming is checked again. If
                        // Streaming was turned back on in between, the setter saw the flag at 1
                        // and posted no read, so this loop takes the flag back and continues
                        // instead of leaving nobody reading.
                        Interlocked.Exchange(ref _readLoopActive, 0);
                        if (!Streaming || Interlocked.CompareExchange(ref _readLoopActive, 1, 0) != 0)
                        {
                            return;
                        }
                    }
                }

                // Passes the stream as state again, because EndRead takes it from AsyncState
                // rather than from _stream.
                ns.BeginRead(_toProccessBuffer, 0, _toProccessBuffer.Length, EndRead, ns);
            }
            catch (Exception)
            {
                // Any failure, such as the stream being closed during a read, ends the loop and
                // frees the flag so Streaming can start a new one.
                Interlocked.Exchange(ref _readLoopActive, 0);
            }
        }

        protected virtual void OnBytesReceived(BytesReceivedEventArgs e)
        {
            // Copying the delegate into a local first means a handler removed on another thread
            // between the null check and the call cannot leave a null to invoke.
            EventHandler<BytesReceivedEventArgs> handler = _bytesReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Subscriptions are kept in the base class's _bytesReceived, which OnBytesReceived reads.
        /// </summary>
        public override event EventHandler<BytesReceivedEventArgs> BytesReceived
        {
            add
            {
                try { _bytesReceived += value; }
                catch { }
            }
            remove
            {
                try { _bytesReceived -= value; }
                catch { }
            }
        }

        /// <summary>
        /// TcpClient.Connected reflects the socket state as of its last I/O, so this can still be
        /// true after the peer has gone until a read or write fails.
        /// </summary>
        public override bool IsOpen
        {
            get
            {
                bool isOpen = false;
                if (_client != null)
                {
                    if (_client.Connected)
                    {
                        isOpen = true;
                    }
                }
                return isOpen;
            }
        }

        /// <summary>
        /// Throws away incoming data by reading with a short timeout, then puts the previous
        /// timeout back.
        /// </summary>
        public virtual void Flush(int milliseconds)
        {
            if (_stream != null)
            {
                int prevTimeOut = _stream.ReadTimeout;
                try
                {
                    _stream.ReadTimeout = milliseconds;
                    StreamReader reader = new StreamReader(_stream);
                    // On a live socket this returns only when the peer closes. Otherwise the
                    // timeout raises an exception, which is logged here, and the finally block
                    // restores the timeout.
                    reader.ReadToEnd();
                    reader.Dispose();

                    _stream.ReadTimeout = prevTimeOut;
                }
                catch (Exception e)
                {
                    Logger.ErrorException(e.Message, e);
                }
                finally
                {
                    // Restores the timeout on every path, including when ReadToEnd timed out.
                    try
                    {
                        _stream.ReadTimeout = prevTimeOut;
                    }
                    catch (Exception)
                    { }
                }
            }
        }

        public override void Flush(bool inBuffers, bool outBuffers)
        {
            // Both buffer flags are ignored; there is only the one incoming stream to drain, for
            // one second.
            Flush(1000);
        }

        public override void Flush()
        {
            Flush(1000);
        }

        public override string PortName
        {
            get { return string.Format("{0}:{1}", _server, _port); }
        }

        public override byte ReadByte()
        {
            return ReadByteEx();
        }

        /// <summary>
        /// Returns 0 both on timeout and on error, so a caller cannot tell either from a real zero
        /// byte.
        /// </summary>
        public override byte ReadByteEx()
        {
            byte theByte = 0;
            try
            {
                LANMEREXStopwatch sw = LANMEREXStopwatch.StartNew();
                byte[] tempBuff = new byte[1];
                do
                {
                    // Polling DataAvailable before reading keeps Read from blocking, so the loop
                    // can stop after ReadTimeout.
                    if (((NetworkStream)_stream).DataAvailable)
                    {
                        int nRead = _stream.Read(tempBuff, 0, 1);
                        if (nRead == 1)
                        {
                            theByte = tempBuff[0];

                            if (Logger.IsTraceEnabled)
                            {
                                string stringToLog = "ReadByte - ";
                                stringToLog += theByte.ToString("X2");
                                Logger.Trace("{0} {1}", PortName, stringToLog);
                            }
                            break;
                        }
                        continue;
                    }
                    Thread.Sleep(5);
                } while (sw.ElapsedMilliseconds < ReadTimeout);
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().ErrorException(e.Message, e);
            }
            return theByte;
        }

        /// <summary>
        /// Each byte gets its own ReadTimeout, so when nothing arrives ReadBytes(4) takes about
        /// four timeouts and returns four zeros. A count of zero or less returns an empty array.
        /// </summary>
        public override byte[] ReadBytes(int numBytes)
        {
            List<byte> bytes = new List<byte>();
            while (numBytes-- > 0)
            {
                bytes.Add(ReadByteEx());
            }
            return bytes.ToArray();
        }

        public override string Read()
        {
            string readString = string.Empty;
            if (_stream != null)
            {
                readString = ReadLineSingleBreak();
            }
            return readString;
        }

        /// <summary>
        /// Waits for at least minChars bytes, then takes whatever else is already waiting, up to
        /// maxChars. Returns a shorter string on timeout and an empty one on error.
        /// </summary>
        public override string Read(int minChars, int maxChars)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException(string.Format("{0} Port is not open", PortName));
            }

            string readString = string.Empty;
            int charsRead = 0;
            try
            {
                LANMEREXStopwatch sw = LANMEREXStopwatch.StartNew();
                int nRead = 0;
                byte[] tempBuff = new byte[1024];
                StringBuilder sb = new StringBuilder();
                do
                {
                    if (((NetworkStream)_stream).DataAvailable)
                    {
                        // Asks for only the bytes still missing, so this loop never reads past
                        // minChars.
                        nRead = _stream.Read(tempBuff, charsRead, minChars - charsRead);
                        charsRead += nRead;
                        if (charsRead >= minChars)
                        {
                            break;
                        }
                        // Restarting after each chunk makes ReadTimeout a limit on idle time, not
                        // on the whole read. With minChars 5, a first chunk of 3 restarts the
                        // clock and the next read asks for 2.
                        sw.Restart();
                    }
                    else
                    {
                        Thread.Sleep(5);
                    }
                } while (sw.ElapsedMilliseconds < ReadTimeout);

                // One read without waiting for bytes already queued. With minChars 5 and maxChars
                // 10, it can add up to 5 more.
                if (((NetworkStream)_stream).DataAvailable)
                {
                    nRead = _stream.Read(tempBuff, charsRead, maxChars - charsRead);
                    charsRead += nRead;
                }

                // Bytes are decoded as ASCII, one character per byte.
                sb.Append(System.Text.Encoding.ASCII.GetString(tempBuff, 0, charsRead));
                readString = sb.ToString();
                Logger.Trace("{0} Read - {1}", PortName, readString);
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().ErrorException(e.Message, e);
            }
            return readString;
        }

        public override byte[] ReadBIN(byte escapeByte, byte terminatorByte)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads one byte at a time so that no byte after the line ending is taken from the stream.
        /// </summary>
        private string ReadLineSingleBreak()
        {
            string readString = string.Empty;
            try
            {
                LANMEREXStopwatch sw = LANMEREXStopwatch.StartNew();
                int nRead = 0;
                byte[] tempBuff = new byte[1024];
                StringBuilder sb = new StringBuilder();
                do
                {
                    if (((NetworkStream)_stream).DataAvailable)
                    {
                        nRead = _stream.Read(tempBuff, 0, 1);
                        sb.Append(System.Text.Encoding.ASCII.GetString(tempBuff, 0, nRead));
                        // NewLine comes from the base class. Matching on the string built so far
                        // also finds a multi-character ending that arrives split across reads.
                        if (sb.ToString().EndsWith(NewLine))
                        {
                            break;
                        }
                        // The clock restarts on each byte, so a slow line keeps reading as long as
                        // bytes keep coming within ReadTimeout of each other.
                        sw.Restart();
                    }
                    else
                    {
                        Thread.Sleep(5);
                    }
                } while (sw.ElapsedMilliseconds < ReadTimeout);

                // TrimEnd removes the line ending along with any other trailing whitespace. On
                // timeout the partial text is returned.
                readString = sb.ToString().TrimEnd();
                Logger.Trace("{0} ReadLine - {1}", PortName, readString);
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().ErrorException(e.Message, e);
            }
            return readString;
        }

        public override void Write(string text)
        {
            if (_stream != null)
            {
                Logger.Trace("{0} Write - {1}", PortName, text);
                // Encoding.ASCII replaces any character outside ASCII with '?'.
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
        }

        public override void ManualWrite(string text)
        {
            throw new NotSupportedException();
        }

        public override void WriteBytes(byte[] bytes)
        {
            if (_stream != null)
            {
                // The hex string is built only when trace logging is on, to avoid building it on
                // every write.
                if (Logger.IsTraceEnabled)
                {
                    string stringToLog = "WriteBytes - ";
                    foreach (var b in bytes)
                    {
                        stringToLog += b.ToString("X2");
                    }
                    Logger.Trace("{0} {1}", PortName, stringToLog);
                }
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
            }
        }

        #region PropertyHandling

        /// <summary>
        /// This and the serial settings below are plain stored values; nothing in this class
        /// applies them to the TCP connection.
        /// </summary>
        public override bool RTS
        {
            get;
            set;
        }

        public override bool DTR
        {
            get;
            set;
        }

        public override int BaudRate
        {
            get;
            set;
        }

        public override Parity Parity
        {
            get;
            set;
        }

        public override int DataBits
        {
            get;
            set;
        }

        public override StopBits StopBits
        {
            get;
            set;
        }

        public override Handshake Handshake
        {
            get;
            set;
        }

        public override NLog.Logger Logger
        {
            get
            {
                return s_logger;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Connects synchronously and returns whether the client reports itself connected. If it is
        /// already connected, it returns true without touching the stream.
        /// </summary>
        public override bool Open()
        {
            // Close sets _client to null, and a closed TcpClient cannot connect again, so a new
            // one is made here.
            if (_client == null)
            {
                _client = new TcpClient();
            }

            bool isOpen = false;
            if (!_client.Connected)
            {
                _client.Connect(_server, _port);
                // Turns off Nagle batching so short commands go out at once.
                _client.NoDelay = true;
                if (!_client.Connected)
                {
                    s_logger.Error("Not connected to {0}:{1}", _server, _port);
                }
                _stream = _client.GetStream();
                // Sets the stream's own timeout for blocking reads such as Flush. The polling
                // loops use the ReadTimeout property instead.
                _stream.ReadTimeout = 1000;
                isOpen = _client.Connected;

                try
                {
                    // Reads and discards whatever the server sends right after connecting, up to
                    // one line or until it goes idle, so later reads start clean.
                    ReadLineSingleBreak();
                }
                catch (Exception)
                { }
            }
            else
            {
                isOpen = true;
            }
            return isOpen;
        }

        /// <summary>
        /// Errors are logged, not thrown, and the call always ends with a two-second pause before
        /// returning.
        /// </summary>
        public override void Close()
        {
            try
            {
                if (IsOpen)
                {
                    Logger.Debug(string.Format("Calling TCPV2 Close({0})", PortName));
                    _client.Close();
                    _client = null;
                }
            }
            catch (Exception e)
            {
                Logger.ErrorException(e.Message, e);
            }
            finally
            {
                // Clears the client even when Close threw, so the next Open builds a new
                // connection.
                _client = null;
                try
                {
                    base.Close();
                }
                catch (Exception e)
                {
                    Logger.ErrorException(e.Message, e);
                }

                Thread.Sleep(2000);
            }
        }

        #endregion
    }
}
