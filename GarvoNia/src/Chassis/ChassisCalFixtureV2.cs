/*
 * Drives a calibration fixture over a serial line using short text commands that end in a carriage
 * return, on top of ChassisBase and a shared CommBase port. The static Identify runs before any
 * instance exists: it resets the port and looks for the model string in the reply. An instance
 * then configures and opens the port in Connect. ReadSummary reads the firmware version, recovers
 * a silent fixture with resets and probes slot 1, so Modules holds at most one module. The
 * request/response helpers each write one command and read one reply, and most of them wrap that
 * exchange in a CommBase transaction so exchanges on the shared port don't interleave. Bay-indexed
 * accessors map bay 0 to the fixture itself and bay 1 to Modules[0].
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

using GarvoNia.Common.Communication;
using GarvoNia.Common.Util;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Modules;

namespace GarvoNia.Chassis
{
    /// <summary>
    /// Modules holds at most one entry, at index 0, and it stands for slot or bay 1; ToString,
    /// ReadModel and ReadFirmwareVersion read the module from that index.
    /// </summary>
    public class ChassisCalFixtureV2 : ChassisBase
    {
        // Defaults used for communication parameters
        protected const int kdefaultBaudRate = 9600;
        /// <summary>
        /// ReadSummary raises the read timeout to 3000 while it waits for a reply to a reset, then
        /// puts back the saved value.
        /// </summary>
        protected const int kdefaultReadTimout = 1500;
        protected const int kdefaultWriteTimeout = 1000;

        // SCPI Terminator String
        protected const string kTerminator = "\r";

        // Constant Queries
        protected const string kModQuery = "?MODULE";
        /// <summary>
        /// A deliberately invalid command; the fixture answers kInvalidResponse ("N,0"), which Ping
        /// and ReadSummary use as a liveness check.
        /// </summary>
        protected const string kInvalidQuery = "?";
        protected const string kVerQuery = "?VER";
        protected const string kVexQuery = "?VEX";
        /// <summary>
        /// The reply to this reset is expected to contain kModelNumber; Identify and ReadSummary
        /// both use that to confirm they are talking to the fixture.
        /// </summary>
        protected const string kReset = "!RST";
        protected const string kTakeReading = "?III";

        // Constant Responses
        protected const string kInvalidResponse = "N,0";

        // Model Number String
        private const string kModelNumber = "CalFixtureHPC";

        protected static NLog.Logger s_logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static so that Identify can set the port's line terminator before any instance exists.
        /// </summary>
        public static string NewLine
        {
            get
            {
                return kTerminator;
            }
        }

        public override string ToString()
        {
            // Produces text such as "COM3 - CalFixtureHPC (No module)" when Modules is empty;
            // otherwise the parentheses hold the model of Modules[0].
            return string.Format("{0} - {1} ({2})", PortName, Model, Modules.Count == 0 ? "No module" : Modules[0].Model);
        }

        /// <summary>
        /// Returns true, with state Operational, only if a reset reply contains the model string
        /// within three attempts; otherwise state stays Unknown. The InvalidOperationException
        /// thrown when the port won't open is caught by the general handler below, so callers only
        /// see false. A port opened here is closed again only when the retry loop finishes without
        /// an exception, and the transaction is ended in every case.
        /// </summary>
        public static bool Identify(ref CommBase comm, out ChassisState state)
        {
            bool bSuccess = false;
            state = ChassisState.Unknown;
            const int kNumTriesPerPort = 3;

            // If the transaction can't be acquired, the port is not touched and false is returned.
            if (comm.BeginTransaction())
            {
                try
                {
                    bool bOpenClose = false;
                    if (!comm.IsOpen)
                    {
                        comm.Open();
                        bOpenClose = true;
                    }
                    if (!comm.IsOpen)
                    {
                        s_logger.Error("Cannot open requested COM Port" + comm.PortName);
                        throw new InvalidOperationException("Cannot open requested COM Port" + comm.PortName);
                    }

                    comm.BaudRate = kdefaultBaudRate;
                    comm.ReadTimeout = kdefaultReadTimout;
                    comm.WriteTimeout = kdefaultWriteTimeout;
                    comm.NewLine = NewLine;

                    // Tries at most three times and stops at the first success. The flush before
                    // each reset discards stale bytes, so Read sees the reply to this reset.
                    for (int ii = 0; (ii < kNumTriesPerPort) && (!bSuccess); ii++)
                    {
                        comm.Flush();
                        comm.Write(kReset + kTerminator);
                        // Contains lets the reply carry other text around the model name; the
                        // reply is trimmed first.
                        if(comm.Read().Trim().Contains(kModelNumber))
                        {
                            bSuccess = true;
                            state = ChassisState.Operational;
                        }
                    }

                    if (bOpenClose)
                    {
                        comm.Close();
                    }
                }
                catch (IOException e)
                {
                    s_logger.ErrorException(e.Message, e);
                    Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                    Trace.TraceError(e.Message);
                }
                catch (Exception e)
                {
                    s_logger.ErrorException(e.Message, e);
                    Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                    Trace.TraceError(e.Message);
                }
                finally
                {
                    comm.EndTransaction();
                }
            }

            return bSuccess;
        }

        #region Private Properties and Methods

        /// <summary>
        /// Backing field for SerialNumber; it starts empty and changes only through the internal
        /// setter.
        /// </summary>
        protected string _serialNumber = string.Empty;
        protected string _moduleNumber = string.Empty;

        #endregion Public Properties and Methods

        #region Public Properties and Methods

        /// <summary>
        /// Starts with an empty module list sized for the single slot; ReadSummary fills it.
        /// </summary>
        public ChassisCalFixtureV2(ref CommBase comm, ChassisState state)
            : base(ref comm, state)
        {
            _Modules = new System.Collections.Generic.List<ModuleBase>(1);
        }

        /// <summary>
        /// Sends "?" with the terminator and expects exactly "N,0" back after trimming. The port is
        /// closed again only if this call opened it and no exception occurred.
        /// </summary>
        public override bool Ping()
        {
            bool bSuccess = false;
            bool bClosePort = false;

            // Connected, not IsOpen, decides whether Ping opens the port itself and must close it
            // afterwards.
            if (!Connected)
            {
                _comm.Open();
                bClosePort = true;
            }

            if (_comm.IsOpen && BeginTransaction(2000))
            {
                try
                {
                    _comm.Write(kInvalidQuery + kTerminator);

                    // Needs an exact match after trimming, which is stricter than ReadSummary's
                    // Contains test on the same reply.
                    if (_comm.Read().Trim().Equals(kInvalidResponse))
                    {
                        bSuccess = true;
                    }

                    if (bClosePort)
                    {
                        _comm.Close();
                    }
                }
                catch (Exception e)
                {
                    s_logger.ErrorException(e.Message, e);
                }
                finally
                {
                    EndTransaction();
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Connected is set to true before the transaction starts and is then overwritten by the
        /// result of Open; each failure path sets it back to false. The port is set to 9600 baud, 8
        /// data bits, no parity and one stop bit before it opens. Summary data is read whenever
        /// either flag is set, because ReadDetails only walks the modules that ReadSummary puts in
        /// Modules.
        /// </summary>
        public override bool Connect(bool bReadSummary, bool bReadDetails)
        {
            bool bSuccess = false;

            try
            {
                Connected = true;

                if (BeginTransaction(2000))
                {
                    try
                    {
                        _comm.BaudRate = kdefaultBaudRate;
                        _comm.ReadTimeout = kdefaultReadTimout;
                        _comm.WriteTimeout = kdefaultWriteTimeout;
                        _comm.DataBits = 8;
                        _comm.Parity = Parity.None;
                        _comm.StopBits = StopBits.One;
                        _comm.NewLine = kTerminator;

                        // Open's return value decides both success and Connected, so a port that
                        // fails to open skips every read below.
                        Connected = bSuccess = _comm.Open();

                        if (bSuccess)
                        {
                            if (bReadSummary || bReadDetails)// update chassis serial and modules identification and serial number
                                ReadSummary();

                            if (bReadDetails)
                                ReadDetails();
                        }
                    }
                    finally
                    {
                        // EndTransaction runs even if an exception is thrown after BeginTransaction.
                        EndTransaction();
                    }
                }
                else
                {
                    Connected = false;
                    Debug.WriteLine("failed to begin a transaction");
                }
            }
            catch (NullReferenceException nrEx)
            {
                Connected = bSuccess = false;
                Debug.WriteLine(nrEx.Message);
            }
            catch (Exception ex)
            {
                Connected = bSuccess = false;
                Debug.WriteLine(ex.Message);
            }

            return bSuccess;
        }

        /// <summary>
        /// Returns true at once, with no port traffic, if the last stamped read was less than 30
        /// seconds ago. For example, a good read at t=0 makes a call at t=20 return true, and a
        /// call at t=31 queries the fixture again. After 30 seconds, a State other than Operational
        /// or Unknown, a null port or a failed transaction all give false.
        /// </summary>
        public override bool ReadSummary()
        {
            // Determine if the module is present and what it is
            bool bSuccess = true; // no modules is now "success" in version 2

            if ((DateTime.Now - _dtSummaryRead).TotalSeconds > 30)  // summary data is only good for 30 seconds
            {
                bSuccess = false;

                if ((State == ChassisState.Operational) || (State == ChassisState.Unknown))
                {
                    if ((_comm != null) && _comm.BeginTransaction())
                    {
                        bool bClosePort = false;

                        if (!_comm.IsOpen)
                        {
                            bClosePort = true;
                            _comm.Open();
                        }

                        try
                        {
                            // The trimmed ?VEX reply replaces FirmwareVersion only if it is
                            // non-empty, so a blank reply keeps the earlier value.
                            string strResponse = ReadString(kVexQuery + kTerminator, string.Empty);

                            if (strResponse.Trim().Length > 0)
                                FirmwareVersion = strResponse.Trim();

                            // try the invalid command, but if there's no response, try a reset
                            strResponse = ReadString(kInvalidQuery + kTerminator, string.Empty);
                            // ReadString returns its empty default both on a timeout or other
                            // exception and on an empty read, so this branch covers every failed
                            // "?".
                            if (strResponse.Length == 0)
                            {
                                // no response, about to reboot the cal fixture
                                s_logger.Error("No response to '?', about to try a reset");

                                bool bResponseGood = false;
                                // Counts i down from 3 to 1, so there are at most three resets,
                                // and stops once the model string has been seen.
                                for (int i = 3; (!bResponseGood) && (i > 0); i--)
                                {
                                    _comm.Flush();
                                    _comm.WriteLine(kReset);
                                    int nTimeOutSave = _comm.ReadTimeout;
                                    // The saved timeout is restored right after the reads, so the
                                    // rest of the exchange uses the normal timeout.
                                    _comm.ReadTimeout = 3000;
                                    strResponse = _comm.Read();

                                    // Gives the fixture one more read period to send the reply
                                    // containing the model string when the first read came back
                                    // blank.
                                    if (string.IsNullOrWhiteSpace(strResponse))
                                    {
                                        // reread
                                        strResponse = _comm.Read();
                                    }
                                    _comm.ReadTimeout = nTimeOutSave;
                                    // The model string has no regex metacharacters, so this match
                                    // is a plain substring test.
                                    if (Regex.Match(strResponse, kModelNumber).Success)
                                    {
                                        // the reset worked
                                        s_logger.Debug("Reboot success");

                                        // Sends "?" again after a good reset, so strResponse now
                                        // holds the reply that the N,0 check below examines. If
                                        // all three resets fail, strResponse keeps the last reset
                                        // reply and that check decides the result.
                                        _comm.Write(kInvalidQuery + kTerminator);

                                        strResponse = _comm.Read();

                                        bResponseGood = true;
                                    }
                                }
                            }

                            // Contains accepts N,0 anywhere in the reply, including inside a
                            // longer reply.
                            if (strResponse.Contains(kInvalidResponse))  // if this comes back we're assumably talking to the cal fixture
                            {
                                // A non-empty ?VER reply is what turns bSuccess back to true; its
                                // text is not stored.
                                strResponse = ReadString(kVerQuery + kTerminator, string.Empty);
                                if (strResponse.Trim().Length > 0)
                                {
                                    bSuccess = true;

                                    // don't assume HPC
                                    ModuleBase.ModuleTypes type;
                                    // Slot 1 is probed and the module class is picked from the
                                    // type it reports, without assuming any single module type.
                                    // Only MSA and analog modules are added, and only if their own
                                    // summary read succeeds. Modules is cleared just before the
                                    // identified module is added, so it holds at most one entry.
                                    if (ModuleAssembly.Identify(1, this, out type))
                                    {
                                        // If Identify fails, or if the new module's own
                                        // ReadSummary fails, Modules keeps whatever it held
                                        // before. A reported type other than MSA or AnalogModule
                                        // leaves bSuccess true and Modules unchanged.
                                        switch (type)
                                        {
                                            case ModuleBase.ModuleTypes.MSA:
                                                ModuleMSA moduleMSA = new ModuleMSA(1, this);
                                                if (moduleMSA.ReadSummary())
                                                {
                                                    Modules.Clear();
                                                    Modules.Add(moduleMSA);
                                                }
                                                break;
                                            case ModuleBase.ModuleTypes.AnalogModule:
                                                ModuleAnalogModule moduleAnalog = new ModuleAnalogModule(1, this);
                                                if (moduleAnalog.ReadSummary())
                                                {
                                                    Modules.Clear();
                                                    Modules.Add(moduleAnalog);
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        catch (IOException e)
                        {
                            s_logger.ErrorException(e.Message, e);
                            Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                            Trace.TraceError(e.Message);
                            // Clearing bSuccess here keeps the cache timestamp below from being
                            // refreshed after a failed exchange.
                            bSuccess = false;
                        }
                        catch (Exception e)
                        {
                            s_logger.ErrorException(e.Message, e);
                            Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                            Trace.TraceError(e.Message);
                            bSuccess = false;
                        }
                        finally
                        {
                            // Ends the transaction first, then closes the port only if this call
                            // opened it.
                            _comm.EndTransaction();

                            if (bClosePort)
                            {
                                _comm.Close();
                            }
                        }
                    }
                }


                // The 30-second cache is stamped only on success in the Operational state, so
                // while State is Unknown every call queries the fixture again.
                if (bSuccess && State == ChassisState.Operational)
                {
                    _dtSummaryRead = DateTime.Now;
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Returns the trimmed ?MODULE reply. It returns an empty string if the transaction isn't
        /// acquired, if the read fails or if the reply is blank.
        /// </summary>
        public string ReadModuleType()
        {
            string strResult = string.Empty;

            if (BeginTransaction())
            {
                try
                {
                    strResult = ReadString(kModQuery + kTerminator, "").Trim();
                }
                catch (Exception e)
                {
                    s_logger.ErrorException(e.Message, e);
                }
                finally
                {
                    EndTransaction();
                }
            }

            return strResult;
        }

        /// <summary>
        /// Returns the raw ?III reply without trimming, so a trailing terminator may remain; it
        /// returns an empty string when no transaction is acquired or the read fails.
        /// </summary>
        public string TakeReading()
        {
            string strResult = string.Empty;

            if (BeginTransaction())
            {
                try
                {
                    strResult = ReadString(kTakeReading + kTerminator, "");
                }
                catch (Exception e)
                {
                    s_logger.ErrorException(e.Message, e);
                }
                finally
                {
                    EndTransaction();
                }
            }

            return strResult;
        }

        /// <summary>
        /// The foreach casts each entry to ModuleAssembly, so an entry of another ModuleBase type
        /// would throw InvalidCastException here and in ClearChanges.
        /// </summary>
        public override void ReadDetails()
        {
            foreach (ModuleAssembly module in Modules)
            {
                module.ReadDetails();
            }
        }

        public override void ClearChanges()
        {
            foreach (ModuleAssembly module in Modules)
            {
                module.ClearChanges();
            }
        }

        /// <summary>
        /// Reports the fixture as connected without any port traffic.
        /// </summary>
        public override bool StillConnected()
        {
            return true;
        }

        #endregion Private Properties and Methods

        #region Public Accessors

        /// <summary>
        /// Builds lines such as "On: COM3\nSN: \n\nLower - X". Modules are walked from the last to
        /// the first, so a slot 2 (Upper) entry would come before slot 1 (Lower). A slot number
        /// other than 1 or 2 adds nothing.
        /// </summary>
        public override string QuickSummary
        {
            get
            {
                string strSummary = string.Empty;

                strSummary += string.Format("On: {0}\n", _comm.PortName);
                strSummary += string.Format("SN: {0}\n", SerialNumber);
                for (int i = Modules.Count - 1; i >= 0; i--)
                {
                    var module = (ModuleAssembly)Modules[i];
                    switch (module.SlotNumber)
                    {
                        case 1:
                            strSummary += string.Format("\nLower - {0}", module.Model);
                            break;
                        case 2:
                            strSummary += string.Format("\nUpper - {0}", module.Model);
                            break;
                    }
                }

                return strSummary;
            }
        }

        public override Image Image
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Returns the backing field as it stands; no read from the device happens here.
        /// </summary>
        public override string SerialNumber
        {
            get
            {
                return _serialNumber;
            }
            internal set
            {
                _serialNumber = value;
            }
        }

        public override string ModelNameAndPosition
        {
            get
            {
                return Model;
            }
        }

        /// <summary>
        /// The getter always returns the kModelNumber constant, whatever the device reported.
        /// </summary>
        public override string Model
        {
            get
            {
                return kModelNumber;
            }
            internal set { throw new NotImplementedException(); }
        }

        public override string MessageStore
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The &amp;= operator does not short-circuit, so every module's WriteChanges runs even
        /// after one of them fails. An empty module list gives true.
        /// </summary>
        public override bool WriteChanges()
        {
            bool result = true;

            foreach(ModuleBase module in _Modules)
            {
                result &= module.WriteChanges();
            }

            return result;
        }

        /// <summary>
        /// Accepts only bay 0 or bay 1, throws InvalidOperationException for any other bay, and
        /// returns an empty string.
        /// </summary>
        public string ReadSerialNumber(byte bayNumber)
        {
            string strResult = string.Empty;

            if (bayNumber != 0 && bayNumber != 1)
                throw new InvalidOperationException();

            return strResult;
        }

        public override string ReadModel()
        {
            return ReadModel(0);
        }

        /// <summary>
        /// Bay 0 gives the fixture's own model. Bay 1 gives the model of Modules[0], and the Count
        /// check guards the indexing, so bay 1 with an empty list returns an empty string. Any
        /// other bay throws InvalidOperationException.
        /// </summary>
        public string ReadModel(byte bayNumber)
        {
            string strResult = string.Empty;

            switch (bayNumber)
            {
                case 0:
                    strResult = Model;
                    break;
                case 1:
                    if ((_Modules.Count >= bayNumber) && (_Modules[bayNumber - 1] != null))
                    {
                        strResult = _Modules[bayNumber - 1].Model;
                    }
                    break;
                default:
                    throw new InvalidOperationException();
            }

            return strResult;
        }

        /// <summary>
        /// Uses the same bay mapping as ReadModel: bay 0 gives the fixture's FirmwareVersion, bay 1
        /// gives the module's FirmwareVersion or an empty string, and any other bay throws.
        /// </summary>
        public string ReadFirmwareVersion(byte bayNumber)
        {
            string strResult = string.Empty;

            switch (bayNumber)
            {
                case 0:
                    strResult = FirmwareVersion;
                    break;
                case 1:
                    if ((_Modules.Count >= bayNumber) && (_Modules[bayNumber - 1] != null))
                    {
                        strResult = _Modules[bayNumber - 1].FirmwareVersion;
                    }
                    break;
                default:
                    throw new InvalidOperationException();
            }

            return strResult;
        }

        public ModuleBase.ModuleTypes ReadType(byte bayNumber)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte bayNumber, ushort offset, out byte val)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte bayNumber, ushort offset, out ushort val)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte bayNumber, ushort offset, out short val)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte bayNumber, ushort offset, out int val)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte bayNumber, ushort offset, out float val)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte bayNumber, ushort offset, out double val)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte bayNumber, ushort offset, out string val, byte length)
        {
            throw new NotImplementedException();
        }

        public override bool WriteModuleEE(byte bayNumber, ushort offset, byte val)
        {
            throw new NotImplementedException();
        }

        public override bool WriteModuleEE(byte bayNumber, ushort offset, short val)
        {
            throw new NotImplementedException();
        }

        public override bool WriteModuleEE(byte bayNumber, ushort offset, float val)
        {
            throw new NotImplementedException();
        }

        public override bool WriteModuleEE(byte bayNumber, ushort offset, double val)
        {
            throw new NotImplementedException();
        }

        public override bool WriteModuleEE(byte bayNumber, ushort offset, string val, byte maxLength)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Forwards with flush set to false, so bytes waiting on the port are not discarded first.
        /// </summary>
        public override bool Send(byte bayNumber, string command, out string response)
        {
            return Send(false, bayNumber, command, out response);
        }

        /// <summary>
        /// Needs an open port, bay 1 and at least one module; otherwise it returns false with an
        /// empty response and does no I/O. The flush happens before the transaction is acquired.
        /// The terminator is appended only when missing, so "?VER" and "?VER\r" both go out with
        /// exactly one. Success means a non-empty trimmed reply. An exception is traced and gives
        /// false.
        /// </summary>
        public override bool Send(bool flush, byte bayNumber, string command, out string response)
        {
            bool result = false;
            response = string.Empty;

            if ((_comm != null) && _comm.IsOpen && (bayNumber == 1) && (Modules.Count > 0))
            {
                try
                {
                    if (flush)
                    {
                        _comm.Flush();
                    }

                    if(_comm.BeginTransaction())
                    {
                        try
                        {
                            _comm.Write(command);
                            if(!command.EndsWith(kTerminator))
                            {
                                _comm.Write(kTerminator);
                            }

                            response = _comm.Read().Trim();
                            if(response.Length > 0)
                            {
                                result = true;
                            }
                        }
                        finally
                        {
                            _comm.EndTransaction();
                        }
                    }
                }
                catch(Exception e)
                {
                    Trace.TraceError(e.Message);
                }
            }

            return result;
        }

        public override float ReadFloat(string strWrite, float fDefault)
        {
            throw new NotImplementedException();
        }

        public override double ReadDouble(string strWrite, double fDefault)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region ChassisBase virtual method implementation

        public string ReadMessageStore()
        {
            throw new NotImplementedException();
        }

        public string ReadMessageStore(byte bayNumber)
        {
            throw new NotImplementedException();
        }

        public override string ReadSerialNumber()
        {
            throw new NotImplementedException();
        }

        public string ReadModelNumber()
        {
            throw new NotImplementedException();
        }

        public override string ReadFirmwareVersion()
        {
            throw new NotImplementedException();
        }

        public ModuleBase.ModuleTypes ReadModuleType(byte slotNumber)
        {
            throw new NotImplementedException();
        }
        #endregion // ChassisBase virtual method implementation

        #region ChassisBase required absrtact method implementation
        /// <summary>
        /// Uses no transaction and no flush, and catches no exceptions, so a read failure reaches
        /// the caller. Only a reply starting with 'r' is parsed: the characters after it go to
        /// AsciiHex.ToByte. Any other reply returns defaultValue.
        /// </summary>
        public override byte ReadByte(string strMessage, byte defaultValue)
        {
            byte nResult = defaultValue;
            _comm.Write(strMessage);

            string strResponse = _comm.Read().Trim();
            if (strResponse.Length > 0 && strResponse[0] == 'r')
            {
                nResult = AsciiHex.ToByte(strResponse.Substring(1));
            }

            return nResult;
        }

        public override short ReadInt16(string strMessage, short nDefaultValue)
        {
            throw new NotImplementedException();
        }

        public override int ReadInt32(string strMessage, int nDefaultValue)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Adds no terminator, so callers must include it, as the kTerminator suffixes above do.
        /// The reply comes back untrimmed. The default is returned if the transaction isn't
        /// acquired or if any exception, such as a read timeout, is thrown.
        /// </summary>
        public override string ReadString(string strMessage, string strDefaultValue)
        {
            string result = strDefaultValue;

            if (_comm.BeginTransaction())
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strMessage);
                    result = _comm.Read();
                }
                catch (Exception)
                {
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }

            return result;
        }

        public override bool WriteString(string strWrite)
        {
            return WriteString(strWrite, true);
        }

        /// <summary>
        /// When it waits, only a reply starting with "+" or "A,0" sets the result to true; any
        /// other reply is traced. The flush in finally discards whatever follows, so the next
        /// exchange starts clean.
        /// </summary>
        public override bool WriteString(string strWrite, bool waitForResponse)
        {
            bool result = false;

            if ((_comm != null) && _comm.BeginTransaction(_comm.WriteTimeout))
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strWrite);
                    if (waitForResponse)
                    {
                        string strResponse = _comm.Read();
                        if (strResponse.StartsWith("+") || strResponse.StartsWith("A,0"))
                        {
                            result = true;
                        }
                        else
                        {
                            Trace.TraceError("WriteString bad response" + strResponse);
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError(e.Message);
                }
                finally
                {
                    _comm.Flush();
                    _comm.EndTransaction();
                }
            }

            return result;
        }

        /// <summary>
        /// Only a reply starting with "+" is parsed: the rest goes to AsciiHex.ToFloat. Any other
        /// reply, a failed transaction or an exception returns fDefault.
        /// </summary>
        public override float ReadSingle(string strWrite, float fDefault)
        {
            float result = fDefault;

            if (_comm.BeginTransaction())
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strWrite);
                    string strResponse = _comm.Read();
                    if (strResponse.StartsWith("+"))
                    {
                        result = AsciiHex.ToFloat(strResponse.Substring(1));
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }

            return result;
        }

        /// <summary>
        /// Sends every command inside one transaction and pauses 10 ms between each write and its
        /// read. Each command must carry its own terminator. If an exception stops the loop, the
        /// results already read are kept and the later entries stay null; if the transaction is not
        /// acquired, every entry is null.
        /// </summary>
        public override string[] ReadStrings(string[] aCommands)
        {
            string[] results = new string[aCommands.Length];
            if (_comm.BeginTransaction())
            {
                try
                {
                    for (int ii = 0; ii < aCommands.Length; ii++)
                    {
                        _comm.Write(aCommands[ii]);
                        System.Threading.Thread.Sleep(10);
                        results[ii] = _comm.Read().TrimEnd();  // strip off the ending \r
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError(e.Message);
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }

            return results;
        }

        public override bool VerifyResponse(string responseText, out int responseCode, out string responseData)
        {
            throw new NotImplementedException();
        }

        public string[] WriteStrings(string[] aCommands)
        {
            throw new NotImplementedException();
        }

        public override void SyncTime()
        {
        }

        /// <summary>
        /// Returns the same product ID whatever is attached to the fixture.
        /// </summary>
        public override ProductIDs ProductID
        {
            get { return ProductIDs.nVCalFixture; }
        }

        public override Thread UpdateFirmware()
        {
            throw new NotImplementedException();
        }

        public override bool RemoveFirmware(FirmwareManager.FirmwareFileInfo fwInfo)
        {
            throw new NotImplementedException();
        }

        public override bool AddFirmware(FirmwareManager.FirmwareFileInfo fwInfo)
        {
            throw new NotImplementedException();
        }

        internal override void SensorToPC(int moduleNumber)
        {
            throw new NotImplementedException();
        }

        internal override void SensorToChassis(int moduleNumber)
        {
            throw new NotImplementedException();
        }

        internal override bool RxDataBlock(int moduleNumber, int address, byte[] aBytes)
        {
            throw new NotImplementedException();
        }

        internal override bool TxDataBlock(int moduleNumber, int address, ref byte[] receiveBuf)
        {
            throw new NotImplementedException();
        }

        internal override bool InvokeBSL(int moduleNumber)
        {
            throw new NotImplementedException();
        }

        internal override bool ResetBSL(int moduleNumber)
        {
            throw new NotImplementedException();
        }

        internal override bool SetPassword(int moduleNumber, byte[] password)
        {
            throw new NotImplementedException();
        }

        public override bool FirmwareUpdateAllowed()
        {
            throw new NotImplementedException();
        }

        public override bool ReadString(string strMessage, string strDefaultValue, out int responseCode, out string responseData)
        {
            throw new NotImplementedException();
        }
        #endregion // ChassisBase required absrtact method implementation
    }
}
