/*
 * Drives a calibration fixture chassis over a serial link, where each command is a string ended by
 * a carriage return and each reply is read back as one line of text. The static Identify probe
 * checks whether a port answers the model query with this fixture's model string. Connect opens
 * the port at 9600 baud 8N1 and can then run ReadSummary and ReadDetails. ReadSummary reads the
 * firmware text, tries a reset sequence on a unit that gives no status, and builds the single
 * module in slot 1. The bay-numbered memory reads and writes and Send accept only bay 1, most
 * exchanges run inside a comm transaction, and replies are judged by prefix: 'r' or '+' for data
 * and "A,0" for an accepted write.
 */
#region Using directives

using GarvoNia.Common.Communication;
using GarvoNia.Modules;
using GarvoNia.Modules.nVisionModules;
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

#endregion

namespace GarvoNia.Chassis
{
    public class ChassisCalFixture : ChassisBase
    {
        #region Constructor

        /// <summary>
        /// Class-wide logger shared by the static Identify probe and the instance methods; it
        /// records caught exceptions and the reset messages in ReadSummary.
        /// </summary>
        protected static NLog.Logger s_logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Serial settings applied by both Identify and Connect; ReadSummary raises ReadTimeout to
        /// 10000 while it waits for a reset reply and puts the saved value back afterwards.
        /// </summary>
        protected const int kdefaultBaudRate = 9600;
        protected const int kdefaultReadTimout = 1500;
        protected const int kdefaultWriteTimeout = 1000;

        /// <summary>
        /// Every command ends with this carriage return, and Identify and Connect also set it as
        /// the comm NewLine so writes and reads use the same delimiter.
        /// </summary>
        protected const string kTerminator = "\r";
        /// <summary>
        /// Query strings sent as they stand: ReadSummary stores the trimmed kVerQuery reply as
        /// FirmwareVersion, Identify compares the kModQuery reply with kModelNumber, and Ping only
        /// checks that reply for any text.
        /// </summary>
        protected const string kVerQuery = "^~V";
        protected const string kModQuery = "^~M";

        /// <summary>
        /// Reply that Identify expects to kModQuery after trimming, compared case-sensitively; it
        /// is also the fixed value of Model.
        /// </summary>
        private const string kModelNumber = "CALFIXTURE";

        /// <summary>
        /// Static so that the static Identify can use the terminator before any instance exists.
        /// </summary>
        public static String NewLine
        {
            get { return kTerminator; }
        }

        /// <summary>
        /// With no module loaded, port COM3 gives "COM3 - CALFIXTURE (No module)"; otherwise the
        /// text in brackets is the first module's Model.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} - {1} ({2})",
                this.PortName,
                this.Model,
                this.Modules.Count == 0 ? "No module" : this.Modules[0].Model);
        }

        /// <summary>
        /// Static probe that hides the base Identify with new, so it runs only when called through
        /// this class. It returns true and sets state to Operational only when the trimmed reply
        /// equals kModelNumber. Any other reply, a refused transaction or a caught exception
        /// returns false and leaves state Unknown.
        /// </summary>
        public new static bool Identify(ref CommBase comm, out ChassisState state)
        {
            bool retVal = false;
            state = ChassisState.Unknown;

            // Holding the transaction stops other users of the shared comm from writing between
            // the query and its reply; if the transaction is refused, nothing is sent and false is
            // returned.
            if (comm.BeginTransaction())
            {
                try
                {
                    // Records whether this probe opened the port, so that a port the caller
                    // already had open is left open.
                    bool closeWhenDone = false;
                    
                    if (!comm.IsOpen)
                    {
                        comm.Open();
                        closeWhenDone = true;
                    }

                    // Open can leave the port closed. The exception thrown here is caught by the
                    // general catch below, so the caller gets false and no exception.
                    if (!comm.IsOpen)
                    {
                        s_logger.Error("Cannot open requested COM Port" + comm.PortName);
                        throw new System.InvalidOperationException("Cannot open requested COM Port" + comm.PortName);
                    }

                    // These settings are applied after opening and before the query, so the probe
                    // runs at 9600 baud with the CR terminator whatever the port was set to
                    // before.
                    comm.BaudRate = kdefaultBaudRate;
                    comm.ReadTimeout = kdefaultReadTimout;
                    comm.WriteTimeout = kdefaultWriteTimeout;
                    comm.NewLine = NewLine;

                    // Throws away bytes already waiting, so the Read below does not take a stale
                    // line as the answer to kModQuery.
                    comm.Flush();
                    comm.Write(kModQuery + NewLine);

                    string response = comm.Read();

                    if (response.Trim().Equals(kModelNumber))
                    {
                        retVal = true;
                        state = ChassisState.Operational;
                    }

                    if (closeWhenDone)
                    {
                        comm.Close();
                    }
                }
                catch (System.IO.IOException ex)
                {
                    s_logger.ErrorException(ex.Message, ex);
                    System.Diagnostics.Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                    System.Diagnostics.Trace.TraceError(ex.Message);
                }
                catch (Exception ex)
                {
                    s_logger.ErrorException(ex.Message, ex);
                    System.Diagnostics.Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                    System.Diagnostics.Trace.TraceError(ex.Message);
                }
                finally
                {
                    // Runs on every way out of the try, including after a caught exception, so the
                    // transaction is always released.
                    comm.EndTransaction();
                }
            }

            return retVal;
        }

        #endregion

        /// <summary>
        /// Backing store for SerialNumber; it stays empty unless the internal setter assigns it,
        /// and QuickSummary prints it.
        /// </summary>
        protected String _serialNumber = String.Empty;
        protected String _moduleNumber = String.Empty;

        /// <summary>
        /// A capacity of one fits ReadSummary, which clears the list and then adds at most one
        /// module, the one in slot 1.
        /// </summary>
        public ChassisCalFixture(ref GarvoNia.Common.Communication.CommBase comm, ChassisBase.ChassisState state)
            : base(ref comm, state)
        {
            _Modules = new System.Collections.Generic.List<GarvoNia.Modules.ModuleBase>(1);
        }

        /// <summary>
        /// Returns true when the trimmed reply to kModQuery has any text, without comparing it with
        /// kModelNumber. When the chassis is not Connected, it opens the port for the probe and
        /// closes it again afterwards.
        /// </summary>
        public override bool Ping()
        {
            bool retVal = false;
            bool bConnecting = false;

            if (!this.Connected)
            {
                this._comm.Open();
                bConnecting = true;
            }
            // If the port did not open, nothing is sent and the result stays false.
            if (this._comm.IsOpen)
            {
                this._comm.Write(kModQuery + NewLine);
                String s = this._comm.Read();
                if (s.Trim().Length > 0)
                {
                    retVal = true;
                }
                if (bConnecting)
                {
                    this._comm.Close();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Sets up and opens the port inside a transaction started with 2000 as its argument, then
        /// can load device data. Connected is set to the return value at the end, so a refused
        /// transaction or a caught exception leaves it false.
        /// </summary>
        public override bool Connect(bool bReadSummary, bool bReadDetails)
        {
            bool bRetVal = false;
            try
            {
                this.Connected = true;
                if (this.BeginTransaction(2000))
                {
                    try
                    {
                        // The port is given a fixed frame of 9600 baud, 8 data bits, no parity,
                        // one stop bit and a CR line ending before Open, the same settings
                        // Identify uses.
                        this._comm.BaudRate = kdefaultBaudRate;
                        this._comm.ReadTimeout = kdefaultReadTimout;
                        this._comm.WriteTimeout = kdefaultWriteTimeout;
                        this._comm.DataBits = 8;
                        this._comm.Parity = Parity.None;
                        this._comm.StopBits = StopBits.One;
                        this._comm.NewLine = kTerminator;

                        this.Connected = bRetVal = this._comm.Open();
                        if (bRetVal)
                        {
                            // ReadDetails works on the module list that ReadSummary builds, so a
                            // request for details alone still runs the summary first.
                            if (bReadSummary || bReadDetails)
                            {
                                this.ReadSummary();
                            }
                            if (bReadDetails)
                            {
                                this.ReadDetails();
                            }
                        }
                    }
                    finally
                    {
                        this.EndTransaction();
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                s_logger.ErrorException(ex.Message, ex);
                bRetVal = false;
            }
            catch (Exception ex)
            {
                s_logger.ErrorException(ex.Message, ex);
                bRetVal = false;
            }
            this.Connected = bRetVal;
            return bRetVal;
        }

        /// <summary>
        /// Refreshes the firmware text and the module list at most once every 30 seconds, and
        /// inside that window returns true with no I/O. For example, after a good read at time t, a
        /// call at t+20 s returns true at once and a call at t+31 s queries the device again.
        /// </summary>
        public override bool ReadSummary()
        {
            bool retVal = true;
            if ((DateTime.Now - _dtSummaryRead).TotalSeconds > 30)
            {
                retVal = false;
                // Only a chassis in the Operational or Unknown state is queried. In any other
                // state the result is false and the timestamp does not move, so the next call
                // tries again.
                if (this.State == ChassisBase.ChassisState.Operational || this.State == ChassisBase.ChassisState.Unknown)
                {
                    if (_comm != null)
                    {
                        // The port is opened inside the transaction, and the flag makes the
                        // finally block close it only when this call opened it.
                        if (_comm.BeginTransaction())
                        {
                            bool bClosePortWhenComplete = false;
                            if (!_comm.IsOpen)
                            {
                                bClosePortWhenComplete = true;
                                this._comm.Open();
                            }
                            try
                            {
                                // ReadString returns the empty default on a refused transaction or
                                // an exception, so an empty reply leaves FirmwareVersion as it
                                // was.
                                string sReadBack = this.ReadString(kVerQuery + NewLine, string.Empty);
                                if (sReadBack.Trim().Length > 0)
                                {
                                    this.FirmwareVersion = sReadBack.Trim();
                                }
                                // The reply to '?' is the status tested below; an empty reply
                                // counts as an unresponsive unit and starts the reset loop.
                                sReadBack = this.ReadString("?" + NewLine, string.Empty);
                                if (sReadBack.Length == 0)
                                {
                                    s_logger.Error("No response to '?', about to try a reset");
                                    bool rebootGood = false;
                                    // Up to three reset attempts, with i at 3, 2 and 1, stopping
                                    // at the first attempt that gets the expected reply.
                                    for (int i = 3; !rebootGood && i > 0; i--)
                                    {
                                        this._comm.Flush();
                                        this._comm.WriteLine("^~r");
                                        System.Threading.Thread.Sleep(10);
                                        this._comm.WriteLine("^~R");
                                        int oldTimeout = this._comm.ReadTimeout;
                                        this._comm.ReadTimeout = 10000;
                                        sReadBack = this._comm.Read(3);
                                        if (string.IsNullOrWhiteSpace(sReadBack))
                                        {
                                            sReadBack = this._comm.Read(3);
                                        }
                                        // The saved timeout is restored before the reply is
                                        // checked, so later commands use the normal timeout
                                        // whether or not the reset worked.
                                        this._comm.ReadTimeout = oldTimeout;
                                        // The pattern needs a literal '$', then any one character,
                                        // then '@' anywhere in the reply. On a match, '?' is sent
                                        // again and its reply replaces sReadBack for the check
                                        // below.
                                        if (System.Text.RegularExpressions.Regex.Match(sReadBack, @"\$.@").Success)
                                        {
                                            s_logger.Debug("Reboot success");
                                            this._comm.Write("?" + NewLine);
                                            sReadBack = this._comm.Read();
                                            rebootGood = true;
                                        }
                                    }
                                }
                                // Module discovery goes on only when the text now in sReadBack
                                // contains "N,0"; otherwise retVal stays false.
                                if (sReadBack.Contains("N,0"))
                                {
                                    // Any non-empty reply to "?VEX" makes the summary count as
                                    // good, even if no module is then recognised or the module's
                                    // own ReadSummary fails.
                                    sReadBack = this.ReadString("?VEX\r", string.Empty);
                                    if (sReadBack.Trim().Length > 0)
                                    {
                                        retVal = true;

                                        // The list is cleared only after the device has answered,
                                        // so a failed poll keeps the previous module list.
                                        this.Modules.Clear();
                                        GarvoNia.Modules.ModuleBase.ModuleTypes mtype;
                                        // Only slot 1 is probed. The switch builds the matching
                                        // nVision module class and adds it only when that module's
                                        // own ReadSummary succeeds, and a type not listed here
                                        // leaves the list empty.
                                        if (ModulenVision.Identify(1, this, out mtype))
                                        {
                                            switch (mtype)
                                            {
                                                case GarvoNia.Modules.ModuleBase.ModuleTypes.Pressure:
                                                    {
                                                        GarvoNia.Modules.nVisionModules.ModulePressure modp = new GarvoNia.Modules.nVisionModules.ModulePressure(1, this);
                                                        if (modp.ReadSummary())
                                                        {
                                                            this.Modules.Add(modp);
                                                        }
                                                        break;
                                                    }
                                                case GarvoNia.Modules.ModuleBase.ModuleTypes.RTD100:
                                                    {
                                                        GarvoNia.Modules.nVisionModules.ModuleRTD100 modr = new GarvoNia.Modules.nVisionModules.ModuleRTD100(1, this);
                                                        if (modr.ReadSummary())
                                                        {
                                                            this.Modules.Add(modr);
                                                        }
                                                        break;
                                                    }
                                                case GarvoNia.Modules.ModuleBase.ModuleTypes.MA20:
                                                    {
                                                        GarvoNia.Modules.nVisionModules.ModuleMA20 mod = new ModuleMA20(1, this);
                                                        if (mod.ReadSummary())
                                                        {
                                                            this.Modules.Add(mod);
                                                        }
                                                        break;
                                                    }
                                                case GarvoNia.Modules.ModuleBase.ModuleTypes.MA20Plus:
                                                    {
                                                        GarvoNia.Modules.nVisionModules.ModuleMA20Plus mod = new ModuleMA20Plus(1, this);
                                                        if (mod.ReadSummary())
                                                        {
                                                            this.Modules.Add(mod);
                                                        }
                                                        break;
                                                    }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (System.IO.IOException ex)
                            {
                                // IO errors and every other exception are logged and traced, and
                                // the summary is reported as failed.
                                s_logger.ErrorException(ex.Message, ex);
                                System.Diagnostics.Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                                System.Diagnostics.Trace.TraceError(ex.Message);
                                retVal = false;
                            }
                            catch (Exception ex)
                            {
                                s_logger.ErrorException(ex.Message, ex);
                                System.Diagnostics.Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                                System.Diagnostics.Trace.TraceError(ex.Message);
                                retVal = false;
                            }
                            finally
                            {
                                // The transaction is released before the port is closed, and both
                                // steps run even after an exception.
                                _comm.EndTransaction();
                                if (bClosePortWhenComplete)
                                {
                                    _comm.Close();
                                }
                            }
                        }
                    }
                }

                // The timestamp moves only on success while the state is Operational, so a chassis
                // still in the Unknown state is queried again on every call.
                if (retVal && this.State == ChassisBase.ChassisState.Operational)
                {
                    this._dtSummaryRead = System.DateTime.Now;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Asks each module found by ReadSummary to read its details; every list entry is cast to
        /// ModulenVision, and the cast throws for any other type.
        /// </summary>
        public override void ReadDetails()
        {
            foreach (ModuleBase mod in this.Modules)
            {
                ((GarvoNia.Modules.nVisionModules.ModulenVision)mod).ReadDetails();
            }
        }


        /// <summary>
        /// Passes ClearChanges on to each module, with the same ModulenVision cast as ReadDetails.
        /// </summary>
        public override void ClearChanges()
        {
            foreach (ModuleBase mod in this.Modules)
            {
                ((GarvoNia.Modules.nVisionModules.ModulenVision)mod).ClearChanges();
            }
        }

        /// <summary>
        /// Always reports true without touching the port.
        /// </summary>
        public override bool StillConnected()
        {
            return true;
        }

        #region Read Only Properties

        /// <summary>
        /// Builds "On: &lt;port&gt;", a newline, "SN: &lt;serial&gt;" and a newline, then one line
        /// for each module, taken from last to first. Slot 1 prints as Lower and slot 2 as Upper,
        /// and modules in other slots add nothing. For example, port COM3 with an empty serial and
        /// one slot-1 module gives "On: COM3\nSN: \n\nLower - " followed by that module's Model.
        /// </summary>
        public override string QuickSummary
        {
            get
            {
                string retVal = string.Empty;
                retVal += string.Format("On: {0}\n", this._comm.PortName);
                retVal += string.Format("SN: {0}\n", SerialNumber);

                // show the modules - reverse order

                for (int i = this.Modules.Count - 1; i >= 0; i--)
                {
                    ModulenVision module = (ModulenVision)this.Modules[i];
                    switch (module.SlotNumber)
                    {
                        case 1:
                            retVal += string.Format("\nLower - {0}", module.Model);
                            break;
                        case 2:
                            retVal += string.Format("\nUpper - {0}", module.Model);
                            break;
                    }
                }

                return retVal;
            }
        }

        public override System.Drawing.Image Image
        {
            get
            {
                throw new System.NotImplementedException();
            }
        }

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

        /// <summary>
        /// Same value as Model, with no position added.
        /// </summary>
        public override string ModelNameAndPosition
        {
            get
            {
                return this.Model;
            }
        }
        
        /// <summary>
        /// Always kModelNumber, whatever the device reports.
        /// </summary>
        public override string Model
        {
            get
            {
                return kModelNumber;
            }
            internal set
            {
                throw new System.NotImplementedException();
            }
        }
        
        public override string MessageStore
        {
            get
            {
                throw new System.NotImplementedException();
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }

        #endregion

        #region Host Level Query Commands


        /// <summary>
        /// Uses &amp;= rather than &amp;&amp;, so every module is written even after one fails. The
        /// result is true only if all writes succeed, and true for an empty list.
        /// </summary>
        public override bool WriteChanges()
        {
            bool retVal = true;
            foreach (ModuleBase mod in _Modules)
            {
                retVal &= mod.WriteChanges();
            }
            return retVal;
        }


        public string ReadSerialNumber(byte bayNumber)
        {
            String retVal = string.Empty;

            if (bayNumber != 0 && bayNumber != 1)
            {
                throw new InvalidOperationException();
            }
            
            return retVal;
        }

        /// <summary>
        /// Bay 0 is the chassis itself, so this returns kModelNumber.
        /// </summary>
        public override string ReadModel()
        {
            return ReadModel(0);
        }

        /// <summary>
        /// Bay 0 gives the chassis Model, and bay 1 gives the first module's Model or empty text
        /// when no module is loaded. Any other bay throws InvalidOperationException.
        /// </summary>
        public string ReadModel(byte bayNumber)
        {
            String retVal = string.Empty;

            switch (bayNumber)
            {
                case 0:
                    {
                        retVal = Model;
                        break;
                    }
                case 1:
                    {
                        // The Count check runs first, so an empty list gives empty text and no
                        // index error; bay 1 maps to list index 0.
                        if (this._Modules.Count >= bayNumber && this._Modules[bayNumber - 1] != null)
                        {
                            retVal = this._Modules[bayNumber - 1].Model;
                        }
                        break;
                    }
                default:
                    {
                        throw new InvalidOperationException();

                    }
            }
            return retVal;
        }

        /// <summary>
        /// Same bay rules as ReadModel(byte): bay 0 returns the chassis FirmwareVersion that
        /// ReadSummary sets, bay 1 returns the loaded module's version, and other bays throw.
        /// </summary>
        public string ReadFirmwareVersion(byte bayNumber)
        {
            String retVal = string.Empty;

            switch (bayNumber)
            {
                case 0:
                    {
                        retVal = this.FirmwareVersion;
                        break;
                    }
                case 1:
                    {
                        if (this._Modules.Count >= bayNumber && this._Modules[bayNumber - 1] != null)
                        {
                            retVal = this._Modules[bayNumber - 1].FirmwareVersion;
                        }
                        break;
                    }
                default:
                    {
                        throw new InvalidOperationException();

                    }
            }
            return retVal;
        }

        /// <summary>
        /// Queries the device over a port that must already be open, and accepts only bay 1; other
        /// bays throw. A trimmed reply that contains "RTD" or starts with "R10" gives RTD100. Any
        /// other reply, no reply or a refused transaction gives Empty.
        /// </summary>
        public ModuleBase.ModuleTypes ReadType(byte bayNumber)
        {
            ModuleBase.ModuleTypes retVal = ModuleBase.ModuleTypes.Empty;

            if (bayNumber == 1) // lower module
            {
                if (this._comm != null && this._comm.IsOpen)
                {
                    if (this._comm.BeginTransaction())
                    {
                        if (retVal == ModuleBase.ModuleTypes.Empty)
                        {
                            this._comm.Write("?VEX\r");
                            String sResponse = this._comm.Read().Trim();
                            if (sResponse.Length > 0)
                            {
                                if (sResponse.Contains("RTD") || sResponse.StartsWith("R10"))
                                {
                                    retVal = ModuleBase.ModuleTypes.RTD100;
                                }
                            }
                        }
                        this._comm.EndTransaction();
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return retVal;
        }

        /// <summary>
        /// Reads one byte of module memory. The request is "md", then the offset and the size as
        /// four-digit upper-case hex, then CR, so offset 0x0010 sends "md00100001\r". A reply
        /// starting with 'r' is decoded from the rest. Any other reply, a closed port or a refused
        /// transaction returns false and leaves val at 0xff, and bays other than 1 throw.
        /// </summary>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out byte val)
        {
            bool retVal = false;
            val = 0xff;

            if (bayNumber == 1) // lower module
            {
                if (this._comm != null && this._comm.IsOpen)
                {
                    if (this._comm.BeginTransaction())
                    {
                        try
                        {
                            // Marshal.SizeOf is taken of val's type, so each overload sends its
                            // own width: 1 here, 2 for ushort, 4 for int and float, and 8 for
                            // double.
                            string test = String.Format("md{0:X4}{1:X4}", offset, (ushort)System.Runtime.InteropServices.Marshal.SizeOf(val)) + kTerminator;
                            this._comm.Write(test);
                            String str = this._comm.Read().Trim();
                            if (str.StartsWith("r"))
                            {
                                val = GarvoNia.Common.Util.AsciiHex.ToByte(str.Substring(1).TrimEnd());
                                retVal = true;
                            }
                        }
                        finally
                        {
                            this._comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return retVal;
        }

        /// <summary>
        /// Same request as the byte overload but with size 2, so offset 0x0020 sends
        /// "md00200002\r"; on failure val stays 0xffff.
        /// </summary>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out ushort val)
        {
            bool retVal = false;
            val = 0xffff;

            if (bayNumber == 1) // lower module
            {
                if (this._comm != null && this._comm.IsOpen)
                {
                    if (this._comm.BeginTransaction())
                    {
                        try
                        {
                            string test = String.Format("md{0:X4}{1:X4}", offset, (ushort)System.Runtime.InteropServices.Marshal.SizeOf(val)) + kTerminator;
                            this._comm.Write(test);
                            String str = this._comm.Read().Trim();
                            if (str.StartsWith("r"))
                            {
                                val = GarvoNia.Common.Util.AsciiHex.ToUInt16(str.Substring(1).TrimEnd());
                                retVal = true;
                            }
                        }
                        finally
                        {
                            this._comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return retVal;
        }

        /// <summary>
        /// Reads through the ushort overload and reinterprets the bits, so 0xFFFF becomes -1 and
        /// 0x8000 becomes -32768. A failed read also gives -1 from the 0xffff default, so only the
        /// return value shows failure.
        /// </summary>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out short val)
        {
            ushort u16;
            bool retVal = this.ReadModuleEE(bayNumber, offset, out u16);
            val = (short)u16;
            return retVal;
        }

        /// <summary>
        /// Sends size 4, so offset 0x0040 sends "md00400004\r"; on failure val stays int.MaxValue.
        /// </summary>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out int val)
        {
            bool retVal = false;
            val = int.MaxValue;

            if (bayNumber == 1) // lower module
            {
                if (this._comm != null && this._comm.IsOpen)
                {
                    if (this._comm.BeginTransaction())
                    {
                        try
                        {
                            string test = String.Format("md{0:X4}{1:X4}", offset, (ushort)System.Runtime.InteropServices.Marshal.SizeOf(val)) + kTerminator;
                            this._comm.Write(test);
                            String str = this._comm.Read().Trim();
                            if (str.StartsWith("r"))
                            {
                                // The decoded uint is cast to int, so in an unchecked context a
                                // value above int.MaxValue comes out negative; 0xFFFFFFFE, for
                                // example, gives -2.
                                val = (int)GarvoNia.Common.Util.AsciiHex.ToUInt32(str.Substring(1).TrimEnd());
                                retVal = true;
                            }
                        }
                        finally
                        {
                            this._comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return retVal;
        }

        /// <summary>
        /// Sends size 4 and decodes the reply with AsciiHex.ToFloat; on failure val stays
        /// float.MaxValue.
        /// </summary>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out float val)
        {
            bool retVal = false;
            val = float.MaxValue;

            if (bayNumber == 1) // lower module
            {
                if (this._comm != null && this._comm.IsOpen)
                {
                    if (this._comm.BeginTransaction())
                    {
                        try
                        {
                            string test = String.Format("md{0:X4}{1:X4}", offset, (ushort)System.Runtime.InteropServices.Marshal.SizeOf(val)) + kTerminator;
                            this._comm.Write(test);
                            String str = this._comm.Read().Trim();
                            if (str.StartsWith("r"))
                            {
                                val = GarvoNia.Common.Util.AsciiHex.ToFloat(str.Substring(1).TrimEnd());
                                retVal = true;
                            }
                        }
                        finally
                        {
                            this._comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return retVal;
        }
        
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out double val)
        {
            bool retVal = false;
            val = double.MaxValue;

            if (bayNumber == 1) // lower module
            {
                if (this._comm != null && this._comm.IsOpen)
                {
                    if (this._comm.BeginTransaction())
                    {
                        string test = String.Format("md{0:X4}{1:X4}", offset, (ushort)System.Runtime.InteropServices.Marshal.SizeOf(val)) + kTerminator;
                        if (this._comm.BeginTransaction())
                        {
                            this._comm.Write(test);
                            String str = this._comm.Read().Trim();
                            this._comm.EndTransaction();
                            if (str.StartsWith("r"))
                            {
                                val = GarvoNia.Common.Util.AsciiHex.ToDouble(str.Substring(1).TrimEnd(), false);
                                retVal = true;
                            }
                        }
                        this._comm.EndTransaction();
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return retVal;
        }

        /// <summary>
        /// Uses length directly as the size field, so offset 0x0020 with length 10 sends
        /// "md0020000A\r". The text after 'r', with trailing whitespace removed, is returned
        /// unchanged. Exceptions are swallowed and give false with empty text.
        /// </summary>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out String val, byte length)
        {
            bool retVal = false;
            val = string.Empty;

            if (bayNumber == 1) // lower module
            {
                if (this._comm != null && this._comm.IsOpen)
                {
                    if (this._comm.BeginTransaction())
                    {
                        try
                        {
                            string test = String.Format("md{0:X4}{1:X4}", offset, length) + kTerminator;
                            this._comm.Write(test);
                            String str = this._comm.Read().Trim();
                            if (str.StartsWith("r"))
                            {
                                val = str.Substring(1).TrimEnd();
                                retVal = true;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            this.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return retVal;
        }

        /// <summary>
        /// Writes one byte as "MW", the offset and the size in four-digit hex, the text from
        /// AsciiHex.AsASCIIHex, then CR. Success needs the trimmed reply to be exactly "A,0". Any
        /// other reply, an exception, a closed port or a refused transaction gives false, and bays
        /// other than 1 throw.
        /// </summary>
        public override bool WriteModuleEE(byte bayNumber, ushort offset, byte val)
        {
            bool retVal = false;

            if (bayNumber == 1) // lower module
            {
                if (this._comm != null && this._comm.IsOpen)
                {
                    if (this._comm.BeginTransaction())
                    {
                        try
                        {
                            string test = String.Format("MW{0:X4}{1:X4}{2}", offset, (ushort)System.Runtime.InteropServices.Marshal.SizeOf(val), GarvoNia.Common.Util.AsciiHex.AsASCIIHex(val)) + kTerminator;
                            this._comm.Write(test);
                            if (this._comm.Read().Trim().Trim().Equals("A,0"))
                            {
                                retVal = true;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            this._comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return retVal;
        }

        /// <summary>
        /// Same frame as the byte write with size 2; here exceptions are not caught and reach the
        /// caller once the finally has released the transaction.
        /// </summary>
        public override bool WriteModuleEE(byte bayNumber, ushort offset, short val)
        {
            bool retVal = false;

            if (bayNumber == 1) // lower module
            {
                if (this._comm != null && this._comm.IsOpen)
                {
                    if (this._comm.BeginTransaction())
                    {
                        try
                        {
                            string test = String.Format("MW{0:X4}{1:X4}{2}", offset, (ushort)System.Runtime.InteropServices.Marshal.SizeOf(val), GarvoNia.Common.Util.AsciiHex.AsASCIIHex(val, false)) + kTerminator;
                            this._comm.Write(test);
                            if (this._comm.Read().Trim().Trim().Equals("A,0"))
                            {
                                retVal = true;
                            }
                        }
                        finally
                        {
                            this._comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return retVal;
        }

        /// <summary>
        /// Size 4 float write. As in the short write, exceptions reach the caller after the finally
        /// releases the transaction.
        /// </summary>
        public override bool WriteModuleEE(byte bayNumber, ushort offset, float val)
        {
            bool retVal = false;

            if (bayNumber == 1) // lower module
            {
                if (this._comm != null && this._comm.IsOpen)
                {
                    if (this._comm.BeginTransaction())
                    {
                        try
                        {
                            string test = String.Format("MW{0:X4}{1:X4}{2}", offset, (ushort)System.Runtime.InteropServices.Marshal.SizeOf(val), GarvoNia.Common.Util.AsciiHex.AsASCIIHex(val, false)) + kTerminator;
                            this._comm.Write(test);
                            if (this._comm.Read().Trim().Trim().Equals("A,0"))
                            {
                                retVal = true;
                            }
                        }
                        finally
                        {
                            this._comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return retVal;
        }

        /// <summary>
        /// Size 8 double write, otherwise the same as the float write.
        /// </summary>
        public override bool WriteModuleEE(byte bayNumber, ushort offset, double val)
        {
            bool retVal = false;

            if (bayNumber == 1) // lower module
            {
                if (this._comm != null && this._comm.IsOpen)
                {
                    if (this._comm.BeginTransaction())
                    {
                        try
                        {
                            string test = String.Format("MW{0:X4}{1:X4}{2}", offset, (ushort)System.Runtime.InteropServices.Marshal.SizeOf(val), GarvoNia.Common.Util.AsciiHex.AsASCIIHex(val, false)) + kTerminator;
                            this._comm.Write(test);
                            if (this._comm.Read().Trim().Trim().Equals("A,0"))
                            {
                                retVal = true;
                            }
                        }
                        finally
                        {
                            this._comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return retVal;
        }

        /// <summary>
        /// Sends maxLength as the size field and lets AsASCIIHex(val, maxLength) produce the data
        /// text; success again needs the trimmed reply "A,0".
        /// </summary>
        public override bool WriteModuleEE(byte bayNumber, ushort offset, String val, byte maxLength)
        {
            bool retVal = false;

            if (bayNumber == 1) // lower module
            {
                string test = String.Format("MW{0:X4}{1:X4}{2}", offset, maxLength, GarvoNia.Common.Util.AsciiHex.AsASCIIHex(val, maxLength)) + kTerminator;
                this._comm.Write(test);
                if (this._comm.Read().Trim().Equals("A,0"))
                {
                    retVal = true;
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return retVal;
        }


        /// <summary>
        /// Shorthand for Send without a flush first.
        /// </summary>
        public override bool Send(byte bayNumber, string command, out string response)
        {
            return Send(false, bayNumber, command, out response);
        }
        /// <summary>
        /// Sends a raw command to bay 1, adds the CR terminator only when the command lacks it, and
        /// returns the trimmed reply. Nothing is sent unless the port is open, the bay is 1 and at
        /// least one module is loaded. True means a non-empty reply came back.
        /// </summary>
        public override bool Send(bool flush, byte bayNumber, string command, out string response)
        {
            bool bRetVal = false;
            response = string.Empty;
            if (this._comm != null && this._comm.IsOpen && bayNumber == 1 && this.Modules.Count > 0)
            {
                try
                {
                    // Clears waiting input before the transaction is taken, so leftover bytes are
                    // not read as this command's reply.
                    if (flush)
                    {
                        this._comm.Flush();
                    }
                    if (this._comm.BeginTransaction())
                    {
                        try
                        {
                            this._comm.Write(command);
                            if (!command.EndsWith(kTerminator))
                            {
                                this._comm.Write(kTerminator);
                            }

                            response = this._comm.Read().Trim();

                            if (response.Length > 0)
                            {
                                bRetVal = true;
                            }
                        }
                        finally
                        {
                            this._comm.EndTransaction();
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.Message);
                }
            }
            return bRetVal;
        }

        /// <summary>
        /// Starts the transaction with the comm's WriteTimeout. Only a trimmed reply of exactly 9
        /// characters starting with 'r' is accepted: the 'r' plus the eight characters passed to
        /// AsciiHex.ToFloat. Any other reply returns fDefault.
        /// </summary>
        public override float ReadFloat(string strWrite, float fDefault)
        {
            float retVal = fDefault;
            if (this._comm.BeginTransaction(this._comm.WriteTimeout))
            {
                try
                {
                    this._comm.Write(strWrite);
                    String str = this._comm.Read().Trim();
                    if (str.Length > 0 && str[0] == 'r' && str.Length == 9)
                    {
                        retVal = GarvoNia.Common.Util.AsciiHex.ToFloat(str.Substring(1), false);
                    }
                }
                finally
                {
                    this._comm.EndTransaction();
                }
            }
            return retVal;
        }

        public override double ReadDouble(string strWrite, double fDefault)
        {
            double retVal = fDefault;
            if (this._comm.BeginTransaction(this._comm.WriteTimeout))
            {
                try
                {
                    this._comm.Write(strWrite);
                    String str = this._comm.Read().TrimEnd();
                    if (str.Length > 0 && str[0] == 'r' && str.Length == 17)
                    {
                        retVal = GarvoNia.Common.Util.AsciiHex.ToDouble(str.Substring(1), false);
                    }
                }
                finally
                {
                    this._comm.EndTransaction();
                }
            }
            return retVal;
        }

        #endregion


        #region For Other Levels of commands

        public string ReadMessageStore()
        {
            throw new System.NotImplementedException();
        }

        public string ReadMessageStore(byte bayNumber)
        {
            throw new System.NotImplementedException();
        }

        public override string ReadSerialNumber()
        {
            throw new System.NotImplementedException();
        }

        public string ReadModelNumber()
        {
            throw new System.NotImplementedException();
        }

        public override string ReadFirmwareVersion()
        {
            throw new System.NotImplementedException();
        }

        public ModuleBase.ModuleTypes ReadModuleType(byte slotNumber)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Sends and reads with no transaction and no flush. A trimmed reply starting with 'r' is
        /// decoded from the rest, and any other reply returns defaultValue.
        /// </summary>
        public override byte ReadByte(string strMessage, byte defaultValue)
        {
            byte retVal = defaultValue;
            this._comm.Write(strMessage);
            System.String str = this._comm.Read().Trim();
            if (str.Length > 0 && str[0] == 'r')
            {
                retVal = GarvoNia.Common.Util.AsciiHex.ToByte(str.Substring(1));
            }
            return retVal;
        }

        public override short ReadInt16(string strMessage, short nDefaultValue)
        {
            throw new System.NotImplementedException();
        }
        public override int ReadInt32(string strMessage, int nDefaultValue)
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// Flushes, sends strMessage as given and returns the raw reply without trimming. A refused
        /// transaction or any exception returns strDefaultValue, and ReadSummary relies on the
        /// empty default to detect that no answer came.
        /// </summary>
        public override string ReadString(string strMessage, string strDefaultValue)
        {
            string retVal = strDefaultValue;
            if (this._comm.BeginTransaction())
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strMessage);
                    retVal = _comm.Read();
                }
                catch (Exception)
                {
                }
                finally
                {
                    this._comm.EndTransaction();
                }
            }
            return retVal;
        }
        public override bool WriteString(string strWrite)
        {
            return WriteString(strWrite, true);
        }
        /// <summary>
        /// A reply starting with "+" or "A,0" counts as success. retVal is set only from a reply,
        /// so with waitForResponse false the method returns false.
        /// </summary>
        public override bool WriteString(string strWrite, bool waitForResponse)
        {
            bool retVal = false;
            if (this._comm != null && this._comm.BeginTransaction(this._comm.WriteTimeout))
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strWrite);
                    if (waitForResponse)
                    {
                        String response = _comm.Read();
                        if (response.StartsWith("+") || response.StartsWith("A,0"))
                        {
                            retVal = true;
                        }
                        else
                        {
                            System.Diagnostics.Trace.TraceError("WriteString bad response" + response);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.Message);
                }
                finally
                {
                    // Flushing again before the transaction is released drops any unread bytes, so
                    // the next user does not receive them.
                    _comm.Flush();
                    this._comm.EndTransaction();
                }
            }
            return retVal;
        }
        /// <summary>
        /// Unlike ReadFloat, this expects replies that start with '+' and does not check their
        /// length. The rest of the reply goes to AsciiHex.ToFloat, and exceptions give fDefault.
        /// </summary>
        public override float ReadSingle(string strWrite, float fDefault)
        {
            float retVal = fDefault;
            if (this._comm.BeginTransaction())
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strWrite);
                    String response = _comm.Read();
                    if (response.StartsWith("+"))
                    {
                        retVal = GarvoNia.Common.Util.AsciiHex.ToFloat(response.Substring(1));
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    this._comm.EndTransaction();
                }
            }
            return retVal;
        }


        /// <summary>
        /// Sends all commands under one transaction, pausing 10 ms before each read and storing
        /// each reply, with trailing whitespace removed, at the matching index. If an exception
        /// stops the loop, the remaining entries stay null. A refused transaction returns an
        /// all-null array of the same length.
        /// </summary>
        public override string[] ReadStrings(string[] aCommands)
        {
            string[] retVal = new string[aCommands.Length];
            if (this._comm.BeginTransaction())
            {
                try
                {
                for (int i = 0; i < aCommands.Length; i++)
                {
                    _comm.Write(aCommands[i]);
                    Thread.Sleep(10);
                    retVal[i] = _comm.Read().TrimEnd();
                }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.Message);
                }
                finally
                {
                    this._comm.EndTransaction();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Examples: for "+4142", Convert.ToByte("41", 16) succeeds, so one character is skipped
        /// and "4142" is decoded. For "+" alone, Substring(1, 2) is out of range, toSkip becomes
        /// the full length 1, and empty text is decoded. responseCode is 0 for every accepted
        /// reply.
        /// </summary>
        public override bool VerifyResponse(string responseText, out int responseCode, out string responseData)
        {
            bool retVal = false;
            responseCode = -1;
            responseData = string.Empty;

            // Only replies starting with '+' are accepted. If the two characters after '+' are not
            // hex, one extra leading character is skipped before the payload is decoded. A reply
            // too short for the probe gives empty data.
            if (responseText.StartsWith("+")) // Entire thing is returned
            {
                int toSkip = 1;
                try
                {
                    // Only the success of the parse matters here; the value itself is discarded.
                    byte test = Convert.ToByte(responseText.Substring(1, 2), 16);
                }
                catch (FormatException)
                {
                    toSkip = 2;
                }
                catch (ArgumentOutOfRangeException)
                {
                    toSkip = responseText.Length;
                }
                responseData = GarvoNia.Common.Util.AsciiHex.ToString(responseText.Substring(toSkip));
                responseCode = 0;
                retVal = true;
            }
            return retVal;
        }


        public string[] WriteStrings(string[] aCommands)
        {
            throw new System.NotImplementedException();
        }

        #endregion

        #region Used by MSP430 Firmware Updater

        /// <summary>
        /// Does nothing for this chassis.
        /// </summary>
        public override void SyncTime()
        {

        }

        /// <summary>
        /// Fixed product identifier for this chassis type.
        /// </summary>
        public override GarvoNia.Chassis.Common.ProductIDs ProductID
        {
            get
            {
                return GarvoNia.Chassis.Common.ProductIDs.nVCalFixture;
            }
        }
        #endregion

        public override System.Threading.Thread UpdateFirmware()
        {
            throw new System.NotImplementedException();
        }
        public override bool RemoveFirmware(GarvoNia.Chassis.Common.Util.FirmwareManager.FirmwareFileInfo fwInfo)
        {
            throw new System.NotImplementedException();
        }

        public override bool AddFirmware(GarvoNia.Chassis.Common.Util.FirmwareManager.FirmwareFileInfo fwInfo)
        {
            throw new System.NotImplementedException();
        }



        #region Not Used

        internal override void SensorToPC(int moduleNumber)
        {
            throw new System.NotImplementedException();
        }

        internal override void SensorToChassis(int moduleNumber)
        {
            throw new System.NotImplementedException();
        }

        internal override bool RxDataBlock(int moduleNumber, int address, byte[] aBytes)
        {
            throw new System.NotImplementedException();
        }

        internal override bool TxDataBlock(int moduleNumber, int address, ref byte[] receiveBuf)
        {
            throw new System.NotImplementedException();
        }

        internal override bool InvokeBSL(int moduleNumber)
        {
            throw new System.NotImplementedException();
        }

        internal override bool ResetBSL(int moduleNumber)
        {
            throw new System.NotImplementedException();
        }

        internal override bool SetPassword(int moduleNumber, byte[] password)
        {
            throw new System.NotImplementedException();
        }

        public override bool FirmwareUpdateAllowed()
        {
            throw new System.NotImplementedException();
        }

        #endregion

        public override Boolean ReadString(String strMessage, String strDefaultValue, out Int32 responseCode, out String responseData)
        {
            throw new NotImplementedException();
        }


    }
}
