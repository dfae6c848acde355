/*
 * Defines the base for a line-oriented serial-style port whose derived classes supply the
 * transport, the port settings and the raw byte reads and writes. Incoming bytes meet in the
 * protected _readQ list, and _dataAvailable is meant to stay signalled while the list holds data;
 * each consumer here locks the list, takes what it needs and resets the event once the list is
 * empty. The consumers are either a single background worker, started by the first BytesReceived
 * or MessageReceived subscriber, or the blocking Read, ReadBytes and ReadAvailable calls. Read
 * refuses to run while any handler is attached, so it never competes with the worker.
 * BeginTransaction and EndTransaction bracket exclusive use of the port through a thread-owned
 * mutex and must be paired on the same thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using GarvoNia.Common.Util;

namespace GarvoNia.Common.Communication
{
    public abstract class CommBase
    {
        #region Data

        /// <summary>
        /// Converts queued bytes to text in Read, ReadAvailable and the message worker; the message
        /// worker also uses it to count how many bytes a decoded run of lines occupies.
        /// </summary>
        public Encoding StreamEncoding = Encoding.ASCII;

        /// <summary>
        /// Shared receive buffer; every access in this class locks on the list itself, and a
        /// consumer that empties it resets _dataAvailable inside the same lock so the event and the
        /// list change together.
        /// </summary>
        protected List<byte> _readQ = new List<byte>();

        private readonly byte _kNewLine = Convert.ToByte('\n');
        private readonly byte _kCarriageReturn = Convert.ToByte('\r');

        /// <summary>
        /// Manual-reset, so once set it stays signalled for every waiter until a consumer finds the
        /// list empty and resets it.
        /// </summary>
        protected ManualResetEvent _dataAvailable = new ManualResetEvent(false);
        /// <summary>
        /// Thread-owned and re-entrant: the thread holding it may call BeginTransaction again, and
        /// each success needs its own EndTransaction.
        /// </summary>
        private Mutex _transactionMutex = new Mutex();

        /// <summary>
        /// Line terminator used by WriteLine, by Read to end a reply and by the message worker to
        /// split lines.
        /// </summary>
        protected string _newLine = "\n";

        private DateTime _lastReadDataTime = DateTime.Now;

        /// <summary>
        /// One timer instance serves both Read and ReadBytes; Read restarts it after every chunk
        /// without a terminator, ReadBytes only once at the start.
        /// </summary>
        private LANMEREXStopwatch _swReadTimer = new LANMEREXStopwatch();

        /// <summary>
        /// Milliseconds; passed straight to WaitOne and compared with the timer's elapsed
        /// milliseconds.
        /// </summary>
        private int _readTimeout = 350;
        private int _writeTimeout = 350;

        /// <summary>
        /// At most one worker exists at a time; which loop it runs depends on the event whose
        /// subscription created it.
        /// </summary>
        private BackgroundWorker _notifyWorker;

        #endregion

        #region Constructors

        protected CommBase()
        {
            
        }

        #endregion

        #region Abstract Interface

        /// <summary>
        /// Carries one line from the message worker, already split on NewLine and trimmed.
        /// </summary>
        public class MessageReceivedEventArgs : EventArgs
        {
            public string Message;
            public MessageReceivedEventArgs(string message)
            {
                Message = message;
            }
        }

        /// <summary>
        /// Bytes holds everything the bytes worker took from the queue in one pass, so one device
        /// message may be split across several events, or several messages may arrive in one.
        /// </summary>
        public class BytesReceivedEventArgs : EventArgs
        {
            public byte[] Bytes { get; set; }
            public BytesReceivedEventArgs() { }
        };

        /// <summary>
        /// Backing delegates for the custom events; Read and ReadBytes check them to refuse
        /// blocking reads while handlers consume the queue.
        /// </summary>
        protected EventHandler<BytesReceivedEventArgs> _bytesReceived;
        protected EventHandler<MessageReceivedEventArgs> _messageReceived;

        public abstract bool IsOpen { get;  }
        public abstract void Flush(bool inBuffers, bool outBuffers);
        public abstract void Flush();
        public abstract string PortName { get; }

        public abstract byte ReadByte();

        public abstract byte ReadByteEx();

        // Escape :  Read a byte and if it is the ESCAPE byte return a byte greater than the terminator
        // Read bytes from the input stream until a a value is read than the terminator
        // The escape byte plus 1 is the terminator.

        // For example
        // ReadBIN(0x27, 0x24); // Escape = 0x27 Terminator = 0x24
        // 0x01 0x00 0x01 <0x27 0x23> 0x26 <0x27 0x27> 0x00 <0x24> 
        // Return 0x01 0x00 0x01 0x26 0x27 0x00
        public abstract byte[] ReadBIN(byte escapeByte, byte terminatorByte);




        public abstract void Write(string text);
        public abstract void ManualWrite(string text);

        public abstract void WriteBytes(byte[] bytes);

        public abstract bool RTS { get; set; }

        public abstract bool DTR { get; set; }

        public abstract int BaudRate { get; set; }

        public abstract Parity Parity { get; set; }

        public abstract int DataBits { get; set; }

        public abstract StopBits StopBits { get; set; }

        public abstract Handshake Handshake { get; set; }

        public abstract NLog.Logger Logger { get; }

        public abstract bool Open();

        #endregion

        #region Public Interface

        public virtual bool IsPrologixGPIBAdapter { get { return false; } }

        /// <summary>
        /// Adding a handler while no worker exists creates one that runs the bytes loop; if a
        /// MessageReceived subscription created the worker earlier, that worker keeps running the
        /// message loop.
        /// </summary>
        public virtual event EventHandler<BytesReceivedEventArgs> BytesReceived
        {
            add
            {
                try
                {
                    _bytesReceived += value;
                }
                catch { }
                finally
                {
                    // Tests the delegate after the add, so the worker starts only once a handler
                    // is actually attached.
                    if( (null == _notifyWorker) && (_bytesReceived != null) )
                    {
                        _notifyWorker = new BackgroundWorker
                        {
                            WorkerSupportsCancellation = true
                        };
                        _notifyWorker.DoWork += _notifyWorker_DoWorkBytes;
                        _notifyWorker.RunWorkerAsync();
                    }
                }
            }
            remove
            {
                try
                {
                    _bytesReceived -= value;
                }
                catch { }
                finally
                {
                    // The worker is stopped only when no handlers of either kind are left. Setting
                    // it to null lets a later subscriber start a new one.
                    if ((null == _bytesReceived) && (null == _messageReceived) && (_notifyWorker != null))
                    {
                        try
                        {
                            _notifyWorker.CancelAsync();
                            _notifyWorker.DoWork -= _notifyWorker_DoWorkBytes;
                        }
                        catch { }
                        finally
                        {
                            _notifyWorker = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors BytesReceived but starts the worker with the message loop; the same
        /// single-worker rule applies.
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceived
        {
            add
            {
                try
                {
                    _messageReceived += value;
                }
                catch {}
                finally
                {
                    if ((null == _notifyWorker) && (_messageReceived != null))
                    {
                        _notifyWorker = new BackgroundWorker
                                        {
                                            WorkerSupportsCancellation = true
                                        };
                        _notifyWorker.DoWork += _notifyWorker_DoWorkMessage;
                        _notifyWorker.RunWorkerAsync();
                    }
                }
            }
            remove
            {
                try
                {
                    _messageReceived -= value;
                }
                catch{}
                finally
                {
                    // The worker is stopped only when no handlers of either kind are left. Setting
                    // it to null lets a later subscriber start a new one.
                    if((null == _messageReceived) && (null == _bytesReceived) && (_notifyWorker != null))
                    {
                        try
                        {
                            _notifyWorker.CancelAsync();
                            _notifyWorker.DoWork -= _notifyWorker_DoWorkMessage;
                        }
                        catch { }
                        finally
                        {
                            _notifyWorker = null;
                        }
                        
                    }
                }
            }
        }


        /// <summary>
        /// Invokes handlers synchronously on the calling thread, which for the worker loops is the
        /// BackgroundWorker thread, not the thread that subscribed.
        /// </summary>
        protected void NotifyBytesReceivedHandler(BytesReceivedEventArgs e)
        {
            if (_bytesReceived != null)
                _bytesReceived(this, e);
            
        }

        protected void NotifyMessageReceivedHandler(MessageReceivedEventArgs e)
        {
            if (_messageReceived != null)
                _messageReceived(this, e);
        }

        /// <summary>
        /// Raised by derived classes through OnComportTransactionOccured to report traffic; the
        /// args say whether it was a write and whether it was manual, and carry the text or bytes.
        /// </summary>
        public event CommPortTransactionEventHandler ComPortTransactionOccured;

        protected void OnComportTransactionOccured(CommPortTransactionEventArgs e)
        {
            if (ComPortTransactionOccured != null)
                ComPortTransactionOccured(this, e);
        }

        public class CommPortTransactionEventArgs : EventArgs
        {
            public bool IsWrite { get; set; }
            public bool IsManual { get; set; }
            public string DataText { get; set; }
            public byte [] DataBytes { get; set; }
        }

        public delegate void CommPortTransactionEventHandler(object sender, CommPortTransactionEventArgs e);

        /// <summary>
        /// Bytes loop: each pass waits for data, moves the whole queue out under the lock, then
        /// raises BytesReceived outside the lock so a slow handler does not block code that fills
        /// the queue.
        /// </summary>
        private void _notifyWorker_DoWorkBytes(object sender, DoWorkEventArgs e)
        {
            var notifyWorker = sender as BackgroundWorker;
            while( null != notifyWorker && ! notifyWorker.CancellationPending )
            {
                // The 5 second wait bounds how long a cancellation request goes unnoticed while no
                // data arrives; after a timeout the loop just re-checks CancellationPending.
                if (_dataAvailable.WaitOne(5000))
                {
                    try
                    {
                        byte[] readBytes = null;
                        lock (_readQ)
                        {
                            readBytes = _readQ.ToArray();

                            if(null != readBytes && readBytes.Length > 0)
                            {
                                _readQ.RemoveRange(0, readBytes.Length);
                            }

                            if(0 == _readQ.Count)
                            {
                                _dataAvailable.Reset();
                            }
                        }

                        if (null != readBytes && readBytes.Length > 0)
                        {
                            BytesReceivedEventArgs args = new BytesReceivedEventArgs();

                            args.Bytes = readBytes;
                            NotifyBytesReceivedHandler(args);
                        }
                    }
                    catch (Exception x)
                    {
                        // A throwing handler is logged and the loop keeps running; the bytes it
                        // was given are not put back.
                        Logger.ErrorException(x.Message, x);
                    }
                }
            }
        }

        static readonly Regex s_regOneLine = new Regex(@"\s*(.*?[\n\r]{1,2})", RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// Message loop: decodes the whole queue, cuts it after the last NewLine and leaves any
        /// partial line queued. For example, with NewLine "\n" and queued text "IDN\nStatus\n2|?",
        /// the last terminator is at index 10, so 11 bytes are removed, "2|?" stays queued, and two
        /// events carry "IDN" and "Status".
        /// </summary>
        private void _notifyWorker_DoWorkMessage(object sender, DoWorkEventArgs e)
        {
            var notifyWorker = sender as BackgroundWorker;
            while (null != notifyWorker && !notifyWorker.CancellationPending)
            {
                if (_dataAvailable.WaitOne(5000))
                {
                    try
                    {
                        string data = null;

                        lock (_readQ)
                        {
                            string tmpData = StreamEncoding.GetString(_readQ.ToArray());
                            int lastLineIndex = tmpData.LastIndexOf(NewLine);
                            if (-1 != lastLineIndex)
                            {
                                data = tmpData.Substring(0, lastLineIndex + NewLine.Length);
                                // Bytes are removed by the encoded size of the taken text rather
                                // than its character count, which keeps the queue aligned when a
                                // character needs several bytes.
                                int numCharsFromQ = StreamEncoding.GetByteCount(data);
                                _readQ.RemoveRange(0, numCharsFromQ);
                            }
                            if (_readQ.Count == 0)
                            {
                                _dataAvailable.Reset();
                            }
                        }

                        if (!string.IsNullOrEmpty(data))
                        {
                            // The outer trim, the split that drops empty entries and the per-line
                            // trim together remove empty lines and whitespace around each message.
                            data = data.Trim();
                            
                            foreach (string messageString in data.Split(new string[] { NewLine }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                NotifyMessageReceivedHandler(new MessageReceivedEventArgs(messageString.Trim()));
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Logger.ErrorException(x.Message, x);
                    }
                }
            }
        }

        /// <summary>
        /// Requests cancellation and detaches both loops, whichever one the worker runs; the loop
        /// notices only between passes, after its current wait of up to 5 seconds. Subscribed
        /// handlers stay attached, and the null field lets a later subscription start a fresh
        /// worker.
        /// </summary>
        public virtual void Close()
        {
            try
            {
                if (_notifyWorker != null)
                {
                    _notifyWorker.CancelAsync();
                    
                    try
                    {
                        _notifyWorker.DoWork -= _notifyWorker_DoWorkMessage;
                    }
                    catch (Exception) { }

                    try
                    {
                        _notifyWorker.DoWork -= _notifyWorker_DoWorkBytes;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception x) 
            {
                Logger.ErrorException(x.Message, x);
            }
            finally
            {
                _notifyWorker = null;
            }
        }

        /// <summary>
        /// Appends the current NewLine, so the terminator sent matches the one Read waits for.
        /// </summary>
        public void WriteLine(string text)
        {
            Write(text + _newLine);
        }

        public virtual bool RLESupported
        {
            get { return _rleSupported; }
            set { _rleSupported = value; }
        }

        public string NewLine
        {
            get { return _newLine; }
            set { _newLine = value; }
        }


        public DateTime LastReadDataTime
        {
            get
            {
                return _lastReadDataTime;
            }
            protected set
            {
                _lastReadDataTime = value;
            }
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// Two ports count as equal when port name, baud rate, data bits, stop bits and handshake
        /// match; parity, open state and timeouts are not compared, and a null or non-CommBase
        /// argument gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool result = false;
            if( obj is CommBase)
            {
                result = true;
                result &= result && ((CommBase)(obj)).PortName == this.PortName;
                result &= result && ((CommBase)(obj)).BaudRate == this.BaudRate;
                result &= result && ((CommBase)(obj)).DataBits == this.DataBits;
                result &= result && ((CommBase)(obj)).StopBits == this.StopBits;
                result &= result && ((CommBase)(obj)).Handshake == this.Handshake;
            }
            return result;
        }

        #endregion

        #region Private

        
        /// <summary>
        /// Waits up to one second for exclusive use.
        /// </summary>
        public bool BeginTransaction()
        {
            return BeginTransaction(1000);
        }

        /// <summary>
        /// Returns false when the wait times out; any exception from the wait is logged and also
        /// reported as false. On success the caller owns the mutex and must call EndTransaction
        /// from the same thread.
        /// </summary>
        public bool BeginTransaction(int timeout)
        {
            try
            {
                bool success = _transactionMutex.WaitOne(timeout, false);
                if (success)
                    _lockCount++;
                return success;
            }
            catch (Exception x)
            {
                Logger.Error(x);
                return false;
            }
               
            
        }

        /// <summary>
        /// ReleaseMutex throws if the calling thread does not own the mutex, so this must follow a
        /// successful BeginTransaction on the same thread; Sleep(0) then yields the rest of the
        /// time slice so a waiting thread can take the mutex.
        /// </summary>
        public void EndTransaction()
        {
            _lockCount--;
            _transactionMutex.ReleaseMutex();
            Thread.Sleep(0);
        }

        /// <summary>
        /// Count of successful BeginTransaction calls not yet matched by EndTransaction.
        /// </summary>
        private int _lockCount = 0;
    

        public virtual string Read()
        {
            return Read(1);
        }

        /// <summary>
        /// Int16.MaxValue makes the limit 32767 characters.
        /// </summary>
        public virtual string Read(int minChars)
        {
            return Read(minChars, Int16.MaxValue);
        }


        /// <summary>
        /// Stream Read, stops on a new line reply.  Assumptions, no data in the stream can lead off with new line.
        /// Server replies with a line feed
        /// <br>MINIMAL</br>
        /// <br>Startup|</br>
        /// <br>IDN|</br>
        /// <br>SM:0:S:16777216:Q:0:0:3:MICRO2200VNA1073</br>
        /// <br>Status|</br>
        /// <br>2|?Error bit mask: 5</br>
        /// <br>2|?Invalid command</br>
        /// <br>2|?Extra data found</br>
        /// </summary>
        public virtual string Read(int minChars, int maxChars)
        {
            // Blocking reads and the notify worker would take bytes from the same queue, so a read
            // is refused while either event has a handler.
            if(!IsOpen)
            {

                throw new InvalidOperationException(string.Format("{0} Port is not open", PortName));
            }
            if (_messageReceived != null)
            {
                throw new InvalidOperationException("Cannot call read with a MessageReceived handler");
            }
            if(_bytesReceived != null)
            {
                throw new InvalidOperationException("Cannot call read with a BytesReceived handler");
            }


            string result = string.Empty;

            _swReadTimer.Restart();

            // checkStart stays true until the first non-whitespace character; char.IsWhiteSpace
            // includes CR and LF, so blank lines and padding before a reply are discarded.
            bool checkStart = true;
            bool termFound = false;

            do
            {
                byte[] readResult;

                if (_dataAvailable.WaitOne(_readTimeout))
                {
                    lock (_readQ)
                    {
                        // Takes no more bytes than the characters still allowed; the comparison
                        // counts one byte per character, as with the default ASCII encoding.
                        readResult = _readQ.GetRange(0, Math.Min(_readQ.Count, maxChars - result.Length)).ToArray();
                        _readQ.RemoveRange(0, readResult.Length);

                        if (0 == _readQ.Count)
                        {
                            _dataAvailable.Reset();
                        }
                    }

                    string inData = StreamEncoding.GetString(readResult);

                    for (int readIndex = 0; !termFound && readIndex < inData.Length; readIndex++)
                    {
                        var ch = inData[readIndex];
                        if (checkStart)
                        {
                            if (!char.IsWhiteSpace(ch))
                            {
                                result += ch.ToString();
                                checkStart = false;
                            }
                        }
                        else
                        {
                            result += ch.ToString();
                            // The terminator is matched on the accumulated text, so a
                            // multi-character NewLine split across two chunks is still found.
                            if (result.EndsWith(NewLine))
                            {
                                termFound = true;
                                // If we have stuff left over in readResult we need to put them on the queue
                                // to be read on the next call.
                                if (readIndex + 1 < inData.Length)
                                {
                                    inData = inData.Substring(readIndex + 1);

                                    lock (_readQ)
                                    {
                                        // The leftover goes to the front of the queue, ahead of
                                        // anything that arrived meanwhile, and the event is set so
                                        // the next reader sees it. For example, from the chunk "
                                        // OK\nNEXT\n" the spaces are skipped, "OK\n" is returned
                                        // and "NEXT\n" is requeued.
                                        _readQ.InsertRange(0, StreamEncoding.GetBytes(inData));
                                        if (_readQ.Count != 0)
                                        {
                                            _dataAvailable.Set();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Restarting after every chunk without a terminator makes the timeout measure
                    // silence since the last data, so a reply that keeps trickling in may take
                    // longer than ReadTimeout overall.
                    if (!termFound)
                        _swReadTimer.Restart();
                    
                }

                // On timeout without a terminator, the text gathered so far is returned, plus
                // whatever is queued when it exceeds minChars bytes; no terminator is required.
                if (!termFound && _swReadTimer.ElapsedMilliseconds > _readTimeout)
                {
                    _swReadTimer.Stop();
                    lock (_readQ)
                    {
                        // Strictly greater: with the default minChars of 1, at least 2 queued
                        // bytes are needed for them to be appended.
                        if (_readQ.Count > minChars)
                        {
                            byte[] readBytes = _readQ.GetRange(0, Math.Min(_readQ.Count, maxChars - result.Length)).ToArray();

                            result += StreamEncoding.GetString(readBytes);

                            _readQ.RemoveRange(0, readBytes.Length);

                            if (0 == _readQ.Count)
                            {
                                _dataAvailable.Reset();
                            }
                      
                        }
                    }
                    break;
                }

            } while (result.Length < maxChars && !termFound);


            Logger.Trace("{0} Read - {1}", PortName, result);
            // The result keeps its trailing NewLine; only leading whitespace was removed.
            return result;
        }

        /// <summary>
        /// Collects up to numBytes bytes; unlike Read, the timer is not restarted when data
        /// arrives, so the call is bounded by about ReadTimeout overall and returns fewer bytes,
        /// possibly none, on timeout. Only a MessageReceived handler blocks the call.
        /// </summary>
        public virtual byte [] ReadBytes(int numBytes)
        {
            if(!IsOpen)
            {
                throw new InvalidOperationException(string.Format("{0} Port is not open", PortName));
            }
            if(_messageReceived != null)
            {
                throw new InvalidOperationException("Cannot call read with a MessageReceived handler");
            }

            List<byte> acc = new List<byte>();

            _swReadTimer.Restart();

            // Each wait uses the ReadTimeout property, while the loop limit reads the _readTimeout
            // field directly.
            int timeout = ReadTimeout;

            do
            {
                if (_dataAvailable.WaitOne(timeout))
                {
                    lock (_readQ)
                    {
                        // Takes only what is still missing, leaving any extra bytes queued for the
                        // next reader.
                        int transferCount = Math.Min(numBytes - acc.Count, _readQ.Count);
                        acc.AddRange(_readQ.GetRange(0, transferCount));
                        _readQ.RemoveRange(0, transferCount);

                        if (0 == _readQ.Count)
                        {
                            _dataAvailable.Reset();
                        }
                    }
                }

            } while (_swReadTimer.ElapsedMilliseconds <= _readTimeout && acc.Count < numBytes);

            byte [] result = acc.ToArray();
            // Logged as ASCII regardless of StreamEncoding.
            Logger.Trace("{0} Read - {1}", PortName, Encoding.ASCII.GetString(result));

            return result;
        }

        /// <summary>
        /// Takes everything queued without waiting for a terminator, checking for data for only 1
        /// ms; it returns an empty string when nothing is queued or decoding fails.
        /// </summary>
        public virtual string ReadAvailable()
        {
            var result = string.Empty;
            try
            {
                if (_dataAvailable.WaitOne(1))
                {
                    lock (_readQ)
                    {
                        try
                        {
                            result = StreamEncoding.GetString(_readQ.ToArray());
                            Logger.Trace("{0} ReadAvailable: {1}", PortName, result);
                        }
                        catch (Exception x)
                        {
                            Logger.ErrorException(x.Message, x);
                        }
                        finally
                        {
                            // Cleared in finally, so the queue is emptied even when decoding
                            // throws, and those bytes are dropped.
                            _readQ.Clear();
                            _dataAvailable.Reset();
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Logger.ErrorException(x.Message, x);
            }
            return result;
        }


        /// <summary>
        /// Milliseconds; the value Read and ReadBytes wait for and compare against.
        /// </summary>
        public virtual int ReadTimeout
        {
            get { return _readTimeout; }
            set { _readTimeout = value;  }
        }

        public virtual int WriteTimeout
        {
            get { return _writeTimeout; }
            set { _writeTimeout = value; }
        }
    
        #endregion

        private bool _rleSupported = false;
    }
}
