/*
 * Drives a fixture on a serial port that carries one module in bay 1, using
 * carriage-return-terminated text commands. Identify and WaitForReboot recognise the fixture by
 * sending the exit-pass-through command until a reply starting with <EXIT> comes back. Connect
 * then sets up the port, and ReadSummary fills Modules. The memory and number helpers each wrap
 * one write and one read in a _comm transaction and decode ASCII-hex replies. UpdateFirmware runs
 * a thread that flashes the fixture through a one-character bootloader handshake, resets it, then
 * flashes the module through a checksummed frame protocol reached with pass-through commands,
 * sharing _abortUpdate and _fwProgressCounter across those steps.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using GarvoNia.Common;
using GarvoNia.Common.Communication;
using GarvoNia.Common.Util;
using GarvoNia.Modules;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Modules.nVisionModules;
using Image = System.Drawing.Image;

namespace GarvoNia.Chassis
{
    public class ChassisAPMFixture : ChassisBase
    {
        /// <summary>
        /// Polled between steps by UpdateFirmwareThread and APMSendProgramBlock. It is set by
        /// AbortUpdate from another thread, and also by APMSendProgramBlock when the bootloader
        /// cannot be resynchronised. UpdateFirmwareThread clears it on entry and again after a
        /// fully successful update.
        /// </summary>
        protected bool _abortUpdate = false;
        protected const int kdefaultBaudRate = 9600;
        /// <summary>
        /// Read timeout in milliseconds that Identify, Connect and the finally blocks restore.
        /// Several methods lower it for a short time (500 ms or 50 ms during polling and block
        /// programming) and set it back afterwards.
        /// </summary>
        protected const int kdefaultReadTimout = 1500;
        protected const int kdefaultWriteTimeout = 1000;

        /// <summary>
        /// Every text command ends with this carriage return. Identify and Connect also assign it
        /// as the port's NewLine, so a plain Read collects one reply per command.
        /// </summary>
        protected const string kTerminator = "\r";
        /// <summary>
        /// Version query. Ping treats any non-empty reply as proof of life, and ReadSummary stores
        /// the trimmed reply as FirmwareVersion.
        /// </summary>
        protected const string kVEXQuery = "VEX?";
        /// <summary>
        /// Switches the fixture into pass-through mode. EnableByPassMode, ResetBSL and
        /// ReadModuleEE(string) count a reply that contains kstrAPMPassTruMode as confirmation.
        /// </summary>
        protected const string kPassThruMode = "^~M";
        /// <summary>
        /// Leaves pass-through mode. A reply beginning with kstrAPMExitResponse is what Identify,
        /// WaitForReboot, UpdateModuleFirmware and DisableByPassMode wait for before they go on.
        /// </summary>
        protected const string kExitPassThruMode = "^~X";
        /// <summary>
        /// Identification query sent by Identify after pass-through has been left. Its trimmed
        /// reply must start with kModelNumber before the fixture is reset and accepted.
        /// </summary>
        protected const string kIDQuery = "#*ID?";

        /// <summary>
        /// Calibration commands. SetUserspan, SetOffset and SetCalDate send them through ReadChars
        /// with the value appended after the trailing space, and always after kstrDisablePassword
        /// has been answered with "R".
        /// </summary>
        protected const string kSetUserspan = "#*SC ";
        protected const string kstrSetZeroOffset = "#*ZC ";
        /// <summary>
        /// Sent by Save through WriteString without waiting for a reply, between fixed pauses
        /// before and after.
        /// </summary>
        protected const string kstrSave = "CAL_STORE";
        protected const string kSetCalDate = "#*DC ";
        protected const string kstrDisablePassword = "#*CALU";
        /// <summary>
        /// Sent by ZeroGauge through WriteString. Success only means the write did not fail,
        /// because no reply is awaited.
        /// </summary>
        protected const string kstrZeroGauge = "ZERO_MEAS";


        /// <summary>
        /// ReadType reports Pressure only when the first module's firmware version starts with this
        /// text. Any other version, or no module, gives Empty.
        /// </summary>
        protected const string kVEXPrefix = "R13";
        /// <summary>
        /// Serves two purposes: Identify expects the ID reply to start with it, and the Model
        /// property always returns it unchanged.
        /// </summary>
        protected const string kModelNumber = "1 ID CRYSTAL,";

        /// <summary>
        /// One-character protocol of the fixture bootloader, as the update thread uses it. A ping
        /// '@' is answered '$'. 'B' erases and streams '-' until 'e'. 'P' opens a block and is
        /// answered 'r', and the block itself is answered 'p' or 'n'. 'E' ends programming and is
        /// answered 'p' or 'n'.
        /// </summary>
        protected const string kBLPing = "@";
        protected const string kBL_PING_ACK = "$";
        protected const string kBL_ERASE_BLandAPP = "B";
        protected const string kBL_BLOCK_ERASE_RUNNING = "-";
        protected const string kBL_ERASE_APP_ACK = "e";
        protected const string kBL_PROGRAM_BLOCK = "P";
        protected const string kBL_PROGRAM_BLOCK_COMMAND_ACK = "r";
        protected const string kBL_PROGRAM_ACK = "p";
        protected const string kBL_PROGRAM_NACK = "n";
        protected const string kBL_PROGRAM_END = "E";

        /// <summary>
        /// Start of the reply to kExitPassThruMode. Identify and UpdateModuleFirmware test it with
        /// StartsWith after trimming, while WaitForReboot and DisableByPassMode test it with
        /// Contains.
        /// </summary>
        protected const string kstrAPMExitResponse = "<EXIT>";
        /// <summary>
        /// Reply text expected after kPassThruMode. ReadModuleEE(string) requires the trimmed reply
        /// to equal it exactly, while EnableByPassMode and ResetBSL only require the reply to
        /// contain it.
        /// </summary>
        protected const string kstrAPMPassTruMode = "APM";

        /// <summary>
        /// Step counter for the module update. UpdateModuleFirmware resets it before erasing and
        /// before programming; EraseAppCode multiplies it into the erase progress, and both phases
        /// log its value.
        /// </summary>
        int _fwProgressCounter = 0;

        /// <summary>
        /// Lower bound of the fixture flash counted in the overall CRC. UpdateFirmwareThread feeds
        /// one 0xFF byte for each address from here up to XPm_FLASH_START_ADDRESS, 0x1100 - 0x1000
        /// = 256 bytes, before the image data.
        /// </summary>
        protected const int APM_FLASH_START_ADDRESS = 0x1000;
        /// <summary>
        /// Block size shared by both bootloaders. A fixture program frame is this plus 5 bytes: the
        /// 'P' command byte, two address bytes and two checksum bytes, 69 bytes in all.
        /// </summary>
        protected const int kBL_PROGRAM_BLOCK_SIZE = 64;

        /// <summary>
        /// Module flash map used by EraseAppCode and ProgramAppCode. Programming starts at 0x1100,
        /// the area 0xF400–0xF7FF is left unerased and unprogrammed, and the range from 0xF800 is
        /// erased and programmed like the application.
        /// </summary>
        protected const int XPm_FLASH_START_ADDRESS = 0x1100;
        protected const int XPm_CAL_DATA_START = 0xF400;
        protected const int XPm_CAL_DATA_END = 0xF7FF;
        protected const int XPm_BL_START = 0xF800;
        protected const int XPm_BL_END = 0xFDFF;

        /// <summary>
        /// Holds the State value that was current when UpdateFirmwareThread started, recorded just
        /// before State becomes UpdatingFirmware.
        /// </summary>
        private ChassisState _firmwareUpdateStartState;

        private static NLog.Logger sLogger = NLog.LogManager.GetCurrentClassLogger();
        #region Constructor
        /// <summary>
        /// Static so that Identify, which runs before any instance exists, can assign the
        /// terminator as comm.NewLine.
        /// </summary>
        public static String NewLine
        {
            get { return kTerminator; }
        }

        /// <summary>
        /// Gives the port, the fixed model text and the first module's model, or "No module" when
        /// Modules is empty.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} - {1} ({2})", PortName, Model, Modules.Count == 0 ? "No module" : Modules[0].Model);
        }
        /// <summary>
        /// Identify device on comm port.  For a comm port to be valid, the port must be able to resolve the device type
        /// </summary>
        public static bool Identify(ref CommBase comm, out ChassisState state)
        {
            // Returns true only when three steps all succeed: the fixture answers the exit command
            // within about 6 s, its ID reply starts with kModelNumber, and it reports <EXIT> again
            // within 20 000 ms after *RST. Any exception is traced and gives false with state
            // Unknown.
            bool bConnected = false;
            state = ChassisState.Unknown;

            // Records whether this call opened the port, so the port is closed afterwards only if
            // it was closed on entry.
            bool weOpened = false;
            // If the transaction cannot be taken, the method returns false at once without
            // touching the port.
            if (comm.BeginTransaction())
            {
                try
                {
                    
                    if (!comm.IsOpen)
                    {
                        comm.Open();
                        weOpened = true;
                    }
                    if (!comm.IsOpen)
                    {
                        throw new InvalidOperationException("Cannot open requested COM Port" + comm.PortName);
                    }
                    // Fixed settings for identification: 9600 baud, 1500 ms read timeout, 1000 ms
                    // write timeout and a carriage-return line ending.
                    comm.BaudRate = kdefaultBaudRate;
                    comm.ReadTimeout = kdefaultReadTimout;
                    comm.WriteTimeout = kdefaultWriteTimeout;
                    comm.NewLine = ChassisAPMFixture.NewLine;

                    // Drops anything already buffered, so the first reply read belongs to the
                    // command that is sent next.
                    comm.Flush();

                    string response = string.Empty;
                    var sw = LANMEREXStopwatch.StartNew();
                    // Shortens each read to 500 ms while polling. The finally block puts
                    // kdefaultReadTimout back on every exit path.
                    comm.ReadTimeout = 500;
                    // Flushes and resends the exit command until a trimmed reply starts with
                    // <EXIT> or 6 s pass, so the fixture is out of pass-through mode before the ID
                    // query.
                    while (!response.StartsWith(ChassisAPMFixture.kstrAPMExitResponse) && sw.Elapsed < TimeSpan.FromSeconds(6))
                    {
                        comm.Flush();
                        comm.Write(ChassisAPMFixture.kExitPassThruMode + ChassisAPMFixture.kTerminator);
                        response = comm.Read().Trim();
                    }

                    // The loop also ends when the 6 s run out, so the prefix is checked again
                    // here. Without it the fixture is treated as absent, and the catch below turns
                    // the exception into a false result.
                    if (!response.StartsWith(ChassisAPMFixture.kstrAPMExitResponse))
                    {
                        bConnected = false;
                        throw new Exception("No response from APM query");
                    }

                    // Restores the normal read timeout for the ID query, whose reply may take
                    // longer than the 500 ms polling reads.
                    comm.ReadTimeout = kdefaultReadTimout;
                    comm.Flush();
                    comm.Write(kIDQuery + ChassisAPMFixture.kTerminator);
                    response = comm.Read();

                    // Trimmed so that leading whitespace or line endings in the reply do not
                    // defeat the prefix match against kModelNumber.
                    if (response.Trim().StartsWith(kModelNumber))
                    {
                        // Resets the fixture and waits up to 20 000 ms for it to answer the exit
                        // command. Only an Operational result marks the device as connected.
                        comm.Write("*RST" + kTerminator);
                        if (ChassisAPMFixture.WaitForReboot(comm,20000) == ChassisState.Operational)
                        {
                            bConnected = true;
                            state = ChassisState.Operational;
                        }
                    }
                    // Closing here on success is safe to repeat: the finally block closes again
                    // only if the port is still open.
                    if (weOpened)
                    {
                        comm.Close();
                    }
                }
                catch (IOException ex)
                {
                    Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                    Trace.TraceError(ex.Message);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                    Trace.TraceError(ex.Message);
                }
                finally
                {
                    // Runs on every path: it restores the read timeout, closes the port only if
                    // this call opened it and it is still open, then releases the transaction.
                    comm.ReadTimeout = kdefaultReadTimout;
                    if (weOpened && comm.IsOpen)
                    {
                        comm.Close();
                    }
                    comm.EndTransaction();
                }
            }
            return bConnected;
        }

        /// <summary>
        /// Backing field for SerialNumber. It starts empty and can only be set through the internal
        /// setter.
        /// </summary>
        protected string _serialNumber = String.Empty;
        protected string _moduleNumber = String.Empty;
        /// <summary>
        /// Modules is created with room for the one module this fixture carries; ReadSummary adds
        /// or replaces that entry.
        /// </summary>
        public ChassisAPMFixture(ref CommBase comm, ChassisState state)
            : base(ref comm, state)
        {
            _Modules = new List<ModuleBase>(1);
        }
        #endregion
        #region Public Methods

        public override bool Ping()
        {
            // Sends the version query and treats any non-empty trimmed reply as alive. The port is
            // opened for the call when the chassis is not Connected, and closed again afterwards.
            bool bPingResult = false;
            bool weOpened = false;
            if (!this.Connected)
            {
                _comm.Open();
                weOpened = true;
            }

            // When the port still fails to open, no command is sent and the result stays false.
            if (_comm.IsOpen)
            {
                _comm.Write(kVEXQuery + kTerminator);
                if (_comm.Read().Trim().Length > 0)
                {
                    bPingResult = true;
                }
                if (weOpened)
                {
                    _comm.Close();
                }
            }
            return bPingResult;
        }

        public override bool Connect(bool bReadSummary, bool bReadDetails)
        {
            // Returns whether the port opened. Connected follows the same value, and any exception
            // makes both false after releasing a transaction this call took.
            bool bConnected = false;

            bool bInTransaction = false;
            try
            {
                // Connected is raised before the transaction so that code run during the summary
                // reads can see the chassis as connected. It is then overwritten with the result
                // of Open, or set to false on failure.
                Connected = true;
                // Waits for the port transaction with a limit of 2000. If it is not granted,
                // Connected is cleared and nothing is configured.
                if (BeginTransaction(2000))
                {
                    bInTransaction = true;
                    _comm.BaudRate = kdefaultBaudRate;
                    _comm.ReadTimeout = kdefaultReadTimout;
                    _comm.WriteTimeout = kdefaultWriteTimeout;
                    // 8 data bits, no parity and one stop bit, together with the 9600 baud set
                    // above.
                    _comm.DataBits = 8;
                    _comm.Parity = Parity.None;
                    _comm.StopBits = StopBits.One;
                    _comm.NewLine = kTerminator;

                    // Open's result decides both the return value and Connected, so a port that
                    // fails to open skips the reads.
                    Connected = bConnected = _comm.Open();
                    if (bConnected)
                    {
                        // Details are read from the module objects that the summary creates, so
                        // asking for details always runs the summary first.
                        if (bReadSummary | bReadDetails) { ReadSummary(); }
                        if (bReadDetails) { ReadDetails(); }
                    }
                    

                    // Ends the transaction on the normal path; the catch blocks end it only when
                    // bInTransaction shows it was begun.
                    EndTransaction();
                }
                else
                {
                    Connected = false;
                }
            }
            catch (NullReferenceException ex)
            {
                Trace.TraceError(ex.Message);
                Connected = bConnected = false;
                if (bInTransaction) { EndTransaction(); }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
                Connected = bConnected = false;
                if (bInTransaction) { EndTransaction(); }
            }
            return bConnected;
        }
        public override void Disconnect()
        {
            // Takes the fixture out of pass-through mode before the base class disconnects. The
            // exit reply is read and thrown away.
            if (_comm.IsOpen)
            {
                _comm.Flush();
                _comm.Write(kExitPassThruMode + kTerminator);
                _comm.Read();
            }
            base.Disconnect();

        }

        public override bool ReadSummary()
        {
            // Returns true without any I/O when the last summary is less than 5 s old.
            bool bSuccess = true;
            // _dtSummaryRead advances only after a successful read in Operational state. Setting
            // it to DateTime.MinValue, as the firmware thread does after a reboot, forces the next
            // call to talk to the device.
            if ((DateTime.Now - _dtSummaryRead).TotalSeconds > 5)
            {
                bSuccess = false;
                // In any state other than Operational or Unknown, for example while firmware is
                // updating, no I/O is attempted and the result is false.
                if (this.State == ChassisState.Operational || this.State == ChassisState.Unknown)
                {
                    // Opens the port only for this call when it is closed, and the finally block
                    // closes it again.
                    if (_comm != null && _comm.BeginTransaction())
                    {
                        bool bWeOpened = false;
                        if (!_comm.IsOpen)
                        {
                            bWeOpened = true;
                            _comm.Open();
                        }
                        try
                        {
                            // ReadString flushes, sends VEX? and returns the raw line, or "" if
                            // the read failed. A blank reply leaves bSuccess false.
                            String strResponse = ReadString(kVEXQuery + kTerminator, "");
                            if (strResponse.Trim().Length > 0)
                            {
                                FirmwareVersion = strResponse.Trim();
                                bSuccess = true;
                                ModuleBase.ModuleTypes type;
                                // Asks the module in bay 1 for its type. If Identify returns
                                // false, Modules is left unchanged while the result stays true,
                                // because the version read succeeded.
                                if (ModulenVision.Identify(1, this, out type))
                                {
                                    switch (type)
                                    {
                                        case ModuleBase.ModuleTypes.Pressure:
                                            {
                                                
                                                // An existing pressure module is refreshed in place.
                                                // Its details are reread only if its summary read
                                                // succeeds.
                                                if (Modules.Count > 0 && Modules[0] is ModulePressure)
                                                {
                                                    var gp = (Modules[0] as ModulePressure);
                                                    if (gp.ReadSummary())
                                                    {
                                                        gp.ReadDetails();
                                                    }
                                                }
                                                else
                                                {
                                                    // A new pressure module replaces the list only after
                                                    // its own summary succeeds, so a failed read keeps
                                                    // the previous entry.
                                                    ModulePressure gp = new ModulePressure(1, this);
                                                    if (gp.ReadSummary())
                                                    {
                                                        Modules.Clear();
                                                        Modules.Add(gp);
                                                    }
                                                }
                                            }
                                            break;
                                        // An unknown type still replaces the list with a
                                        // ModuleUnknown placeholder in bay 1.
                                        case ModuleBase.ModuleTypes.Unknown:
                                            {
                                                Modules.Clear();
                                                ModuleUnknown gj = new ModuleUnknown(1, this);
                                                Modules.Add(gj);
                                            }
                                            break;
                                        // Any other reported type counts as failure, so
                                        // _dtSummaryRead is not advanced.
                                        default: bSuccess = false;
                                            break;
                                    }
                                    
                                }
                            }
                        }
                        catch (IOException ex)
                        {
                            Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                            Trace.TraceError(ex.Message);
                            bSuccess = false;
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                            Trace.TraceError(ex.Message);
                            bSuccess = false;
                        }
                        finally
                        {
                            // The transaction is released before the port is closed, on both
                            // success and error paths.
                            _comm.EndTransaction();

                            if (bWeOpened)
                            {
                                _comm.Close();
                            }
                        }
                    }
                }
                // A summary run in Unknown state does not start the 5 s skip window, so the next
                // call reads again.
                if (bSuccess && this.State == ChassisState.Operational)
                {
                    _dtSummaryRead = DateTime.Now;
                }
            }
            else
            {
                Trace.WriteLine("** Skipping Summary because it has been run withing the timespan ***");
            }
            return bSuccess;
        }

        public override void ReadDetails()
        {

            // Every entry in Modules must be a ModulenVision; an entry of another type makes the
            // cast throw InvalidCastException.
            foreach (ModuleBase mod in this.Modules)
            {
                ((ModulenVision)mod).ReadDetails();
            }
        }
        public override void ClearChanges()
        {
            // Same cast rule as ReadDetails: every module must be a ModulenVision.
            foreach (ModuleBase mod in this.Modules)
            {
                ((ModulenVision)mod).ClearChanges();
            }
        }

        public override bool StillConnected()
        {
            // Up to three Ping attempts, each opening the port if needed. The first success ends
            // the check.
            bool StillConnected = Ping();
            if (StillConnected == false) { StillConnected = Ping(); }
            if (StillConnected == false) { StillConnected = Ping(); }
            return StillConnected;
        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Always returns the same image resource, whatever the state or module.
        /// </summary>
        public override Image Image
        {
            get { return GarvoNia.Chassis.Common.Properties.Resources.UnknownModule_48; }
        }

        public override string SerialNumber
        {
            get { return _serialNumber; }
            internal set { _serialNumber = value; }
        }

        public override string ModelNameAndPosition
        {
            get { return Model; }
        }

        public override string Model
        {
            // Fixed text that Identify also requires at the start of the ID reply. The setter
            // always throws NotSupportedException.
            get { return kModelNumber; }
            internal set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Example layout: "On: COM3\nSN: &lt;serial&gt;\n" followed by "\n&lt;module model&gt;"
        /// when a module exists. With no module the text ends after the serial line.
        /// </summary>
        public override string QuickSummary
        {
            get
            {
                string strSummary = string.Empty;
                strSummary += string.Format("On: {0}\n", _comm.PortName);
                strSummary += string.Format("SN: {0}\n", SerialNumber);
                // The fixture holds one module, in bay 1.
                if (Modules.Count > 0)
                {
                    strSummary += string.Format("\n{0}", Modules[0].Model);
                }
                return strSummary;
            }
        }

        /// <summary>
        /// Both accessors throw NotImplementedException; this fixture offers no message store.
        /// </summary>
        public override string MessageStore
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Uses &amp;= rather than &amp;&amp;, so every module's WriteChanges runs even after one
        /// fails. The result is true only if all succeed, and true for an empty list.
        /// </summary>
        public override bool WriteChanges()
        {
            bool result = true;
            foreach (ModuleBase mod in _Modules)
            {
                result &= mod.WriteChanges();
            }

            return result;
        }
        #endregion
        #region Protected Methods

        #region Chassis

        /// <summary>
        /// Model of the module in bay 1, or an empty string when there is no module. No device I/O
        /// is done.
        /// </summary>
        public override string ReadModel()
        {
            string mdl = String.Empty;
            if (_Modules.Count > 0 && _Modules[0] != null)
            {
                mdl = _Modules[0].Model;
            }
            return mdl;
        }

        /// <summary>
        /// Returns the version ReadSummary cached from the VEX? reply; no query is sent.
        /// </summary>
        public string ReadFirmwareVersionChassis()
        {
            return FirmwareVersion;
        }

        public override string ReadFirmwareVersion()
        {
            return ReadFirmwareVersionChassis();
        }

        /// <summary>
        /// Firmware version held by the first module object, or an empty string if there is none.
        /// </summary>
        public string ReadFirmwareVersionModule()
        {
            string ver = String.Empty;
            if (_Modules.Count > 0 && _Modules[0] != null)
            {
                ver = _Modules[0].FirmwareVersion;
            }
            return ver;
        }

        /// <summary>
        /// The answer comes from Modules[0] only. Its firmware version must start with R13 for
        /// Pressure; anything else gives Empty.
        /// </summary>
        public ModuleBase.ModuleTypes ReadType(byte bayNumber)
        {
            ModuleBase.ModuleTypes moduleType = ModuleBase.ModuleTypes.Empty;
            if (_Modules.Count > 0 && _Modules[0] != null)
            {
                if (_Modules[0].FirmwareVersion.StartsWith(kVEXPrefix))
                {
                    moduleType = ModuleBase.ModuleTypes.Pressure;
                }
            }
            return moduleType;
        }

        public override bool ReadModuleEE(byte bayNumber, UInt16 offset, out byte val)
        {
            // Returns false, with val left at 0xFF, when the port is closed, the transaction is
            // refused or the reply does not start with 'r'.
            bool bSuccess = false;
            val = 0xFF;
            // Only bay 1 exists on this fixture. Any other bay throws InvalidOperationException
            // instead of returning false, and the other ReadModuleEE and WriteModuleEE overloads
            // follow the same rule.
            if (bayNumber == 1)
            {
                // Requires the port to be open already; unlike Ping, this method never opens it.
                if (_comm != null && _comm.IsOpen && _comm.BeginTransaction())
                {
                    try
                    {
                        // Request format: "md", then the offset as 4 hex digits, then the byte
                        // count as 4 hex digits. Marshal.SizeOf of a byte is 1, so offset 0x0010
                        // gives "md00100001\r".
                        string strCommand = String.Format("md{0:X4}{1:X4}", offset, (UInt16)Marshal.SizeOf(val)) + kTerminator;
                        _comm.Write(strCommand);
                        String strResponse = _comm.Read().Trim();
                        // A reply is "r" followed by hex digits. The text after the 'r' is passed
                        // to AsciiHex with trailing whitespace removed.
                        if (strResponse.StartsWith("r"))
                        {
                            val = AsciiHex.ToByte(strResponse.Substring(1).TrimEnd());
                            bSuccess = true;
                        }
                    }
                    finally
                    {
                        _comm.EndTransaction();
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bSuccess;
        }
        /// <summary>
        /// Same exchange as the byte overload. On failure val is 0xFFFF.
        /// </summary>
        public override bool ReadModuleEE(byte bayNumber, UInt16 offset, out UInt16 val)
        {
            bool bSuccess = false;
            val = 0xFFFF;
            if (bayNumber == 1)
            {
                if (_comm != null && _comm.IsOpen && _comm.BeginTransaction())
                {
                    try
                    {
                        // Marshal.SizeOf(UInt16) is 2, so offset 0x0010 gives "md00100002\r".
                        string strCommand = String.Format("md{0:X4}{1:X4}", offset, (UInt16)Marshal.SizeOf(val)) + kTerminator;
                        _comm.Write(strCommand);
                        String strResponse = _comm.Read().Trim();
                        if (strResponse.StartsWith("r"))
                        {
                            val = AsciiHex.ToUInt16(strResponse.Substring(1).TrimEnd());
                            bSuccess = true;
                        }
                    }
                    finally
                    {
                        _comm.EndTransaction();
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bSuccess;
        }
        /// <summary>
        /// Reads the value as UInt16 and reinterprets the bits. A device value of 0xFFFE becomes
        /// -2, and the failure default 0xFFFF becomes -1.
        /// </summary>
        public override bool ReadModuleEE(byte bayNumber, UInt16 offset, out Int16 val)
        {
            UInt16 value;
            bool bReturn = ReadModuleEE(bayNumber, offset, out value);
            val = (Int16)value;
            return bReturn;
        }
        /// <summary>
        /// On failure val is int.MaxValue, which a real read can never return through this path
        /// because the value is read as UInt32 and then cast.
        /// </summary>
        public override bool ReadModuleEE(byte bayNumber, UInt16 offset, out Int32 val)
        {
            bool bSuccess = false;
            val = int.MaxValue;
            if (bayNumber == 1)
            {
                if (_comm != null && _comm.IsOpen && _comm.BeginTransaction())
                {
                    try
                    {
                        // Marshal.SizeOf(Int32) is 4, so the length field is "0004".
                        string strCommand = String.Format("md{0:X4}{1:X4}", offset, (UInt16)Marshal.SizeOf(val)) + kTerminator;
                        _comm.Write(strCommand);
                        String strResponse = _comm.Read().Trim();
                        if (strResponse.StartsWith("r"))
                        {
                            // Parsed as unsigned and reinterpreted, so 0xFFFFFFFF becomes -1.
                            val = (Int32)AsciiHex.ToUInt32(strResponse.Substring(1).TrimEnd());
                            bSuccess = true;
                        }
                    }
                    finally
                    {
                        _comm.EndTransaction();
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bSuccess;
        }
        /// <summary>
        /// On failure val is Single.MaxValue; the request length field is "0004".
        /// </summary>
        public override bool ReadModuleEE(byte bayNumber, UInt16 offset, out Single val)
        {
            bool bSuccess = false;
            val = Single.MaxValue;
            if (bayNumber == 1)
            {
                if (_comm != null && _comm.IsOpen && _comm.BeginTransaction())
                {
                    try
                    {
                        string strCommand = String.Format("md{0:X4}{1:X4}", offset, (UInt16)Marshal.SizeOf(val)) + kTerminator;
                        _comm.Write(strCommand);

                        String strResponse = _comm.Read().Trim();

                        if (strResponse.StartsWith("r"))
                        {
                            // The digits after the 'r' are turned into the float by
                            // AsciiHex.ToFloat.
                            val = AsciiHex.ToFloat(strResponse.Substring(1).TrimEnd());
                            bSuccess = true;
                        }
                    }
                    finally
                    {
                        _comm.EndTransaction();
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bSuccess;
        }
        /// <summary>
        /// On failure val is double.MaxValue.
        /// </summary>
        public override bool ReadModuleEE(byte bayNumber, UInt16 offset, out Double val)
        {
            bool bSuccess = false;
            val = double.MaxValue;
            if (bayNumber == 1)
            {
                if (_comm != null && _comm.IsOpen && _comm.BeginTransaction())
                {
                    // Marshal.SizeOf(double) is 8, so offset 0x0100 gives "md01000008\r".
                    string strCommand = String.Format("md{0:X4}{1:X4}", offset, (UInt16)Marshal.SizeOf(val)) + kTerminator;
                    if (_comm.BeginTransaction())
                    {
                        _comm.Write(strCommand);
                        String strResponse = _comm.Read().Trim();
                        _comm.EndTransaction();
                        if (strResponse.StartsWith("r"))
                        {
                            val = AsciiHex.ToDouble(strResponse.Substring(1).TrimEnd(), false);
                            bSuccess = true;
                        }
                    }
                    _comm.EndTransaction();
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bSuccess;
        }
        /// <summary>
        /// Reads a length-byte field while the fixture is in pass-through mode and returns the raw
        /// hex text after 'r', undecoded. Every exception is swallowed and gives false.
        /// </summary>
        public override bool ReadModuleEE(byte bayNumber, UInt16 offset, out string val, byte length)
        {
            bool bSuccess = false;
            val = string.Empty;

            if (bayNumber == 1)
            {
                if (_comm != null && _comm.IsOpen && _comm.BeginTransaction())
                {
                    try
                    {
                        // Enters pass-through mode first. The memory read happens only if the
                        // trimmed reply is exactly "APM".
                        _comm.Write(kPassThruMode + kTerminator);
                        String strResponse = _comm.Read().Trim();

                        if (strResponse == kstrAPMPassTruMode)
                        {
                            // The length field comes from the caller's length parameter instead of
                            // a type size; 16 at offset 0x0040 gives "md00400010\r".
                            string strCommand = String.Format("md{0:X4}{1:X4}", offset, length) + kTerminator;
                            _comm.Write(strCommand);
                            strResponse = _comm.Read().Trim();
                            if (strResponse.StartsWith("r"))
                            {
                                val = strResponse.Substring(1).TrimEnd();
                                bSuccess = true;
                            }
                            // Leaves pass-through mode after the read whether or not it succeeded,
                            // and discards the exit reply.
                            _comm.Write(kExitPassThruMode + kTerminator);
                            strResponse = _comm.Read().Trim();
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                    finally
                    {
                        EndTransaction();
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bSuccess;
        }


        /// <summary>
        /// Success requires the trimmed reply to be exactly "A,0". Exceptions are swallowed and
        /// give false.
        /// </summary>
        public override bool WriteModuleEE(byte bayNumber, UInt16 offset, Byte val)
        {
            bool bSuccess = false;
            if (bayNumber == 1)
            {
                if (_comm != null && _comm.IsOpen && _comm.BeginTransaction())
                {
                    try
                    {
                        // "MW" plus 4 hex digits of offset, 4 hex digits of size (1 for a byte)
                        // and the value as ASCII hex from AsciiHex, ended with a carriage return.
                        string strCommand = String.Format("MW{0:X4}{1:X4}{2}", offset, Marshal.SizeOf(val), AsciiHex.AsASCIIHex(val)) + kTerminator;
                        _comm.Write(strCommand);
                        if ((_comm.Read().Trim().Trim() == "A,0"))
                        {
                            bSuccess = true;
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                    finally
                    {
                        _comm.EndTransaction();
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bSuccess;
        }
        /// <summary>
        /// Same write format with a size field of 0002. Unlike the byte overload, exceptions here
        /// reach the caller after the transaction is released.
        /// </summary>
        public override bool WriteModuleEE(byte bayNumber, UInt16 offset, Int16 val)
        {
            bool bSuccess = false;
            if (bayNumber == 1)
            {
                if (_comm != null && _comm.IsOpen && _comm.BeginTransaction())
                {
                    try
                    {
                        string strCommand = String.Format("MW{0:X4}{1:X4}{2}", offset, Marshal.SizeOf(val), AsciiHex.AsASCIIHex(val, false)) + kTerminator;
                        _comm.Write(strCommand);
                        if ((_comm.Read().Trim().Trim() == "A,0"))
                        {
                            bSuccess = true;
                        }
                    }
                    finally
                    {
                        _comm.EndTransaction();
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bSuccess;
        }
        /// <summary>
        /// Writes a 4-byte float, with size field 0004, formatted by AsciiHex.AsASCIIHex with its
        /// false flag.
        /// </summary>
        public override bool WriteModuleEE(byte bayNumber, UInt16 offset, Single val)
        {
            bool bSuccess = false;
            if (bayNumber == 1)
            {
                if (_comm != null && _comm.IsOpen && _comm.BeginTransaction())
                {
                    try
                    {
                        string strCommand = String.Format("MW{0:X4}{1:X4}{2}", offset, Marshal.SizeOf(val), AsciiHex.AsASCIIHex(val, false)) + kTerminator;
                        _comm.Write(strCommand);
                        if ((_comm.Read().Trim().Trim() == "A,0"))
                        {
                            bSuccess = true;
                        }
                    }
                    finally
                    {
                        _comm.EndTransaction();
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bSuccess;
        }
        /// <summary>
        /// Writes an 8-byte double, with size field 0008. Only an exact "A,0" reply counts as
        /// success.
        /// </summary>
        public override bool WriteModuleEE(byte bayNumber, UInt16 offset, Double val)
        {
            bool bSuccess = false;
            if (bayNumber == 1)
            {
                if (_comm != null && _comm.IsOpen && _comm.BeginTransaction())
                {
                    try
                    {
                        string strCommand = String.Format("MW{0:X4}{1:X4}{2}", offset, Marshal.SizeOf(val), AsciiHex.AsASCIIHex(val, false)) + kTerminator;
                        _comm.Write(strCommand);
                        if ((_comm.Read().Trim().Trim() == "A,0"))
                        {
                            bSuccess = true;
                        }
                    }
                    finally
                    {
                        _comm.EndTransaction();
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bSuccess;
        }
        /// <summary>
        /// Writes straight to _comm, without the open-port check or the transaction the other
        /// overloads take, so the port must already be open.
        /// </summary>
        public override bool WriteModuleEE(byte bayNumber, UInt16 offset, String val, Byte maxLength)
        {
            bool bSuccess = false;
            if (bayNumber == 1)
            {
                // The size field is maxLength, and AsciiHex is given the same maxLength for the
                // string data, so offset 0x0040 with maxLength 16 starts "MW00400010".
                string strCommand = String.Format("MW{0:X4}{1:X4}{2}", offset, maxLength, AsciiHex.AsASCIIHex(val, maxLength)) + kTerminator;
                _comm.Write(strCommand);
                if ((_comm.Read().Trim() == "A,0"))
                {
                    bSuccess = true;
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bSuccess;
        }

        /// <summary>
        /// Send APM Command
        /// </summary>
        public override bool Send(byte bayNumber, string command, out string response)
        {
            // Sends without flushing first; see the flushing overload for the rules.
            return Send(false, bayNumber, command, out response);
        }
        /// <summary>
        /// Send APM Command, optionally flushing first
        /// </summary>
        public override bool Send(bool flush, byte bayNumber, string command, out string response)
        {
            // Succeeds only with an open port, bay 1 and at least one module. In every other case
            // it returns false with an empty response.
            bool bSuccess = false;
            response = string.Empty;
            if (_comm != null && _comm.IsOpen && bayNumber == 1 && Modules.Count > 0)
            {
                try
                {
                    // The optional flush happens before the transaction is taken.
                    if (flush)
                    {
                        _comm.Flush();
                    }
                    if (_comm.BeginTransaction())
                    {
                        try
                        {
                            _comm.Write(command);
                            // Adds the terminator only when it is missing, so "VEX?" and "VEX?\r"
                            // send the same bytes.
                            if (!command.EndsWith(kTerminator))
                                _comm.Write(kTerminator);
                            response = _comm.Read().Trim();

                            // Any non-empty trimmed reply counts as success; its content is not
                            // checked.
                            if (response.Length > 0)
                            {
                                bSuccess = true;
                            }
                        }
                        finally
                        {
                            _comm.EndTransaction();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                }
            }
            return bSuccess;
        }

        /// <summary>
        /// The command is sent exactly as given, so the caller must include the terminator. The
        /// transaction wait uses the port's write timeout as its limit.
        /// </summary>
        public override Single ReadFloat(string strWrite, Single fDefault)
        {
            Single value = fDefault;
            if (_comm.BeginTransaction(_comm.WriteTimeout))
            {
                try
                {
                    _comm.Write(strWrite);
                    string strResponse = _comm.Read().Trim();
                    // Accepts only 'r' followed by exactly 8 hex digits, 1 + sizeof(UInt32) * 2 =
                    // 9 characters after trimming. Anything else leaves fDefault.
                    if (strResponse.Length > 0 && strResponse[0] == 'r' && strResponse.Length == 1 + sizeof(UInt32) * 2)
                    {
                        value = AsciiHex.ToFloat(strResponse.Substring(1), false);
                    }
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            return value;
        }
        /// <summary>
        /// Same pattern as ReadFloat for an 8-byte value.
        /// </summary>
        public override Double ReadDouble(string strWrite, Double fDefault)
        {
            Double value = fDefault;
            if (_comm.BeginTransaction(_comm.WriteTimeout))
            {
                try
                {
                    _comm.Write(strWrite);
                    // Only the end is trimmed, so a reply with leading whitespace fails the 'r'
                    // test below.
                    string strResponse = _comm.Read().TrimEnd();
                    // Requires 'r' plus exactly 16 hex digits, 17 characters in all.
                    if (strResponse.Length > 0 && strResponse[0] == 'r' && strResponse.Length == 1 + sizeof(UInt64) * 2)
                    {
                        value = AsciiHex.ToDouble(strResponse.Substring(1), false);
                    }
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            return value;
        }
        /// <summary>
        /// Taken from the first module object, or an empty string when there is none; no I/O is
        /// done.
        /// </summary>
        public override String ReadSerialNumber()
        {
            String sn = String.Empty;
            if (_Modules.Count > 0 && _Modules[0] != null)
            {
                sn = _Modules[0].SerialNumber;
            }
            return sn;
        }

        /// <summary>
        /// Writes and reads without a transaction or flush. Any reply starting with 'r' is parsed;
        /// otherwise defaultValue comes back.
        /// </summary>
        public override byte ReadByte(string strMessage, byte defaultValue)
        {
            byte bValue = defaultValue;

            _comm.Write(strMessage);
            String strResponse = _comm.Read().Trim();
            if (strResponse.Length > 0 && strResponse[0] == 'r')
            {
                bValue = AsciiHex.ToByte(strResponse.Substring(1));
            }

            return bValue;
        }

        /// <summary>
        /// Flushes, sends the message and returns what _comm.Read(numChars, numChars) yields.
        /// Errors are swallowed and give "". The calibration setters call it with 1 and compare the
        /// result with "R".
        /// </summary>
        public String ReadChars(string strMessage, Int32 numChars)
        {
            string response = "";
            if (_comm.BeginTransaction())
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strMessage);
                    response = _comm.Read(numChars,numChars);
                }
                catch (Exception)
                {
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            return response;
        }
        /// <summary>
        /// Flushes before sending so that stale input cannot be taken as the reply. The raw line is
        /// returned untrimmed, and any exception leaves strDefaultValue.
        /// </summary>
        public override String ReadString(string strMessage, String strDefaultValue)
        {
            string value = strDefaultValue;
            if (_comm.BeginTransaction())
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strMessage);
                    value = _comm.Read();
                }
                catch (Exception)
                {
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            return value;
        }
        /// <summary>
        /// Reads with ReadString and then applies VerifyResponse's '+' rules to the raw reply.
        /// </summary>
        public override bool ReadString(string strMessage, string strDefaultValue, out int responseCode, out string responseData)
        {
            return VerifyResponse(ReadString(strMessage, strDefaultValue), out responseCode, out responseData);
        }
        public override bool WriteString(string strWrite)
        {
            return WriteString(strWrite, false);
        }
        /// <summary>
        /// Without waitForResponse, success only means the write did not throw. With it, the reply
        /// must start with "+" or "A,0".
        /// </summary>
        public override bool WriteString(string strWrite, bool waitForResponse)
        {
            bool bSuccess = false;
            if (_comm != null && _comm.BeginTransaction(_comm.WriteTimeout))
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strWrite);
                    if (waitForResponse)
                    {
                        var response = _comm.Read();
                        if (response.StartsWith("+") || response.StartsWith("A,0"))
                            bSuccess = true;
                        else
                            Trace.TraceError("WriteString bad response" + response);
                    }
                    else
                        bSuccess = true;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                }
                finally
                {
                    // The extra flush in finally drops any reply that was not read, including the
                    // one skipped when no response is awaited.
                    _comm.Flush();
                    _comm.EndTransaction();
                }

            }
            return bSuccess;
        }

        /// <summary>
        /// Accepts a reply starting with '+' and decodes the rest as a float with AsciiHex. Any
        /// other reply or an exception leaves fDefault.
        /// </summary>
        public override Single ReadSingle(string strWrite, Single fDefault)
        {
            Single value = fDefault;
            if (_comm.BeginTransaction())
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strWrite);
                    string strResponse = _comm.Read();
                    if (strResponse.StartsWith("+"))
                    {
                        value = AsciiHex.ToFloat(strResponse.Substring(1));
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
            return value;
        }

        /// <summary>
        /// Sets a temporary read timeout for a single Read(1, 3) call and then puts the old timeout
        /// back. ResetBSL calls it with 10000 and expects three characters. Errors are logged and
        /// yield "".
        /// </summary>
        public string ReadBlock(int bytes, int timeout)
        {
            string response = "";
            if (_comm.BeginTransaction())
            {
                try
                {
                    int oldtimeout = _comm.ReadTimeout;
                    _comm.ReadTimeout = timeout;
                    response += _comm.Read(1, 3);
                    _comm.ReadTimeout = oldtimeout;
                }
                catch (Exception ex)
                {
                    sLogger.ErrorException(ex.Message, ex);
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            return response;
        }
        /// <summary>
        /// All commands run under one transaction and each is sent as given. Replies are trimmed at
        /// the end, and an exception stops the loop, leaving the remaining entries null.
        /// </summary>
        public override string[] ReadStrings(string[] aCommands)
        {
            string[] aResponses = new string[aCommands.Length];
            if (_comm.BeginTransaction())
            {
                try
                {
                    for (int i = 0; i < aCommands.Length; i++)
                    {
                        _comm.Flush();
                        _comm.Write(aCommands[i]);
                        // A 10 ms pause between each write and its read.
                        Thread.Sleep(10);
                        aResponses[i] = _comm.Read().TrimEnd(null);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            return aResponses;
        }

        /// <summary>
        /// Accepts only text starting with '+'. responseCode becomes 0 on success and stays -1
        /// otherwise, with empty responseData.
        /// </summary>
        public override bool VerifyResponse(String responseText, out int responseCode, out string responseData)
        {
            bool bSuccess = false;
            responseCode = -1;
            responseData = String.Empty;
            if (responseText.StartsWith("+"))
            {
                int offset = 1;
                try
                {
                    // Only a probe: if characters 1–2 parse as hex, the payload starts at index 1.
                    // "+4142" gives AsciiHex.ToString("4142"), while "+,4142" fails the parse and
                    // skips to index 2, giving "4142".
                    Convert.ToByte(responseText.Substring(1, 2), 16);
                }
                catch (FormatException ex)
                {
                    offset = 2;
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Fewer than three characters, for example "+" alone, makes the payload empty.
                    offset = responseText.Length;
                }

                responseData = AsciiHex.ToString(responseText.Substring(offset));
                responseCode = 0;

                bSuccess = true;
            }
            return bSuccess;

        }
        /// <summary>
        /// Does nothing for this fixture.
        /// </summary>
        public override void SyncTime()
        {
        }

        #endregion
        #region Module

        /// <summary>
        /// Reads receiveBuf.Length bytes of module memory through the module bootloader. It syncs,
        /// sends a checksummed request, checks the reply header and checksum, then copies the
        /// payload. Any failure returns false and leaves receiveBuf unchanged.
        /// </summary>
        internal override bool TxDataBlock(int moduleNumber, int address, ref byte[] receiveBuf)
        {
            bool bSuccess = true;
            try
            {
                // At most 250 bytes per request, because the length travels in a single byte of
                // the frame.
                if (receiveBuf.Length > 250)
                {
                    throw new InvalidOperationException();
                }
                if (!SyncBSL(moduleNumber))
                {
                    throw new InvalidOperationException();
                }

                // Request layout: header 0x80, command 0x14, two length bytes 0x04, then the
                // address low byte first, the byte count and a zero. Address 0x1234 for 16 bytes
                // gives 0x80 0x14 0x04 0x04 0x34 0x12 0x10 0x00.
                byte[] bytesToSend =
                {
                    0x80,
                    0x14,
                    (0x04),
                    (0x04),
                    (byte)(address & 0xff),
                    (byte)((address >> 8) & 0xff),
                    (byte)(receiveBuf.Length),
                    0
                };

                // Appends the two XOR checksum bytes, making a 10-byte frame.
                AddChecksum(ref bytesToSend);
                if (!DirectWriteToModule(moduleNumber, bytesToSend))
                {
                    throw new InvalidOperationException();
                }
                // Reply is 4 header bytes, the data and 2 checksum bytes, so a 16-byte read
                // expects 22 bytes.
                byte[] response = _comm.ReadBytes(receiveBuf.Length + 6);
                if (response[0] != 0x80)
                {
                    throw new InvalidOperationException();
                }
                if (!VerifyChecksum(response))
                {
                    throw new InvalidOperationException();
                }
                // Data starts after the 4 header bytes of the reply.
                Array.Copy(response, 4, receiveBuf, 0, receiveBuf.Length);

            }
            catch (Exception)
            {
                bSuccess = false;
            }
            return bSuccess;
        }

        /// <summary>
        /// Fixed product ID, also matched against the fixture image entry in _firmwareList.
        /// </summary>
        public override ProductIDs ProductID
        {
            get { return ProductIDs.APMFixture; }
        }

        /// <summary>
        /// Neither sensor routing direction is supported here; both calls throw
        /// NotImplementedException.
        /// </summary>
        internal override void SensorToPC(int moduleNumber)
        {
            throw new NotImplementedException();
        }

        internal override void SensorToChassis(int moduleNumber)
        {
            throw new NotImplementedException();
        }
        #endregion
        #region Firmware
        /// <summary>
        /// Returns null and starts nothing when _firmwareList is null or empty. Otherwise it
        /// returns the running update thread, so the caller can Join or watch its progress events.
        /// </summary>
        public override Thread UpdateFirmware()
        {
            Thread t = null;
            if (this._firmwareList != null && this._firmwareList.Count > 0)
            {
                t = new Thread(UpdateFirmwareThread);
                t.Start();
            }

            return t;
        }

        /// <summary>
        /// Always throws NotImplementedException.
        /// </summary>
        public override bool FirmwareUpdateAllowed()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only sets the flag. The update loops and APMSendProgramBlock check it between steps, so
        /// a running transfer stops at its next check.
        /// </summary>
        public void AbortUpdate()
        {
            _abortUpdate = true;
        }

        private void UpdateFirmwareThread()
        {
            // Cleared on entry, so an AbortUpdate call made before the thread starts has no
            // effect.
            _abortUpdate = false;
            bool isSucceeded = false;
            bool modFwSucceed = false;
            try
            {
                // The whole update, fixture and module, runs while holding the lock on
                // _firmwareList.
                lock (this._firmwareList)
                {
                    // The previous state is recorded before switching to UpdatingFirmware, which
                    // makes ReadSummary skip I/O until a reboot is confirmed.
                    this._firmwareUpdateStartState = State;
                    State = ChassisState.UpdatingFirmware;

                    // Module index 0 in these events stands for the fixture; index 1 is used for
                    // the module stage further down.
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0f, 0,
                        FirmwareUpdateEventArgs.FirmwareUpdateState.Starting,
                        FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty,
                        string.Empty));
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0.0f, 0,
                        FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                        FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update,
                        string.Empty, "Starting Update..."));

                    // Key 0 holds the fixture image and key 1 the module image. Without key 0 the
                    // fixture stage is skipped and counted as success.
                    if (this._firmwareList.ContainsKey(0))
                    {
                        var fileInfo = _firmwareList[0];
                        // A key 0 entry for another product skips flashing but still runs the
                        // reset below. isSucceeded stays false, so the thread ends with a Failed
                        // event.
                        if (fileInfo.ProductID == ProductIDs.APMFixture)
                        {
                            FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 1.0f, 0,
                                FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update,
                                string.Empty, "Validating Firmware Files..."));
                            var strTempHexFile = string.Empty;
                            string strHexFile = string.Empty;
                            try
                            {
                                // A plain hex file is used directly. A zip is extracted to a
                                // temporary file, which the finally block deletes.
                                if (HEXFileReader.IsHEXTextFile(fileInfo.FileName))
                                {
                                    strHexFile = fileInfo.FileName;
                                }
                                else if (HEXFileReader.ISHEXZipFile(fileInfo.FileName))
                                {
                                    // The temporary file name is kept in strTempHexFile even if
                                    // extraction fails, so cleanup still removes it.
                                    strTempHexFile = Path.GetTempFileName();
                                    if (HEXFileReader.ExtractHexFile(fileInfo.FileName, strTempHexFile))
                                    {
                                        strHexFile = strTempHexFile;
                                    }
                                }
                                else
                                {
                                    throw new InvalidDataException(string.Format("{0} is not a valid .cef or .hex file!", fileInfo.FileName));
                                }

                                // Catches a failed extraction as well as a missing file, because
                                // strHexFile stays empty in that case.
                                if (!File.Exists(strHexFile))
                                {
                                    throw new InvalidDataException(string.Format("{0} does not exist!", strHexFile));
                                }

                                
                                // One port transaction covers the fixture stage from the
                                // bootloader request to the end command.
                                if (_comm.BeginTransaction())
                                {
                                    try
                                    {
                                        HEXFileReader hexReader = new HEXFileReader();
                                        hexReader.Read(strHexFile);


                                        int maxAddress = hexReader.MaxAddress;
                                        if (maxAddress > 0x10000)
                                            maxAddress = 0x10000;


                                        var scanSize = (maxAddress - hexReader.StartAddress) / kBL_PROGRAM_BLOCK_SIZE;
                                        int programmedSize = 0;
                                        // scanSize becomes the number of 64-byte blocks from
                                        // BaseAddress that hold any byte other than 0xFF. It is
                                        // the denominator of the programming progress.
                                        scanSize = 0;
                                        // Counts with the same stride and bounds as the
                                        // programming loop, so programmedSize can reach scanSize.
                                        for (int address = hexReader.BaseAddress; address < hexReader.MaxAddress; address += kBL_PROGRAM_BLOCK_SIZE)
                                        {
                                            if (hexReader.GetBytes(address, kBL_PROGRAM_BLOCK_SIZE).Any(b => b != 0xff))
                                            {
                                                scanSize++;
                                            }
                                        }

                                        FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 2.0f, 0,
                                            FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update,
                                            string.Empty, "Starting..."));
                                        // Sends a bare terminator, then flushes three times with
                                        // short pauses and waits 3 s, so earlier output is drained
                                        // before ^~L asks for the bootloader.
                                        _comm.Write(kTerminator);
                                        System.Threading.Thread.Sleep(250);
                                        _comm.Flush();
                                        System.Threading.Thread.Sleep(100);
                                        _comm.Flush();
                                        System.Threading.Thread.Sleep(100);
                                        _comm.Flush();
                                        System.Threading.Thread.Sleep(3000);
                                        // ^~L requests bootloader mode; only a reply of exactly
                                        // "$" within 500 ms allows the update to continue.
                                        _comm.Write("^~L" + kTerminator);

                                        var prevTimeout = _comm.ReadTimeout;
                                        // prevTimeout is restored before each throw below and
                                        // after the erase, so the port keeps its caller's timeout.
                                        _comm.ReadTimeout = 500;
                                        if (_comm.Read() != "$")
                                        {
                                            _comm.ReadTimeout = prevTimeout;
                                            throw new Exception("Aborting Upgrade.  Unable to go into bootloader mode.");
                                        }

                                        string strResponse = string.Empty;
                                        // Up to five single-character pings, each after a flush. A
                                        // "$" reply or an abort request ends the loop early.
                                        for (int i = 0; i < 5 && !_abortUpdate; i++)
                                        {
                                            _comm.Flush();
                                            _comm.Write(kBLPing);
                                            strResponse = _comm.Read(1);
                                            if (strResponse == "$") break;
                                        }

                                        if (kBL_PING_ACK != strResponse)
                                        {
                                            _comm.ReadTimeout = prevTimeout;
                                            throw new Exception("APM not ready for bootload");
                                        }

                                        FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 3.0f, 0,
                                            FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update,
                                            string.Empty, "Erasing..."));
                                        // Erase request. The bootloader streams '-' while erasing
                                        // and 'e' when done; a timeout or any other character
                                        // aborts the update.
                                        _comm.Flush();
                                        _comm.Write(kBL_ERASE_BLandAPP);
                                        strResponse = "";
                                        strResponse = _comm.Read(1);
                                        // Any character other than '-', including an empty timeout
                                        // result, throws. An abort request ends the loop, and the
                                        // check below then fails unless 'e' arrived.
                                        while (!_abortUpdate && strResponse != kBL_ERASE_APP_ACK)
                                        {
                                            if (strResponse != kBL_BLOCK_ERASE_RUNNING ||
                                                string.IsNullOrWhiteSpace(strResponse))
                                            {
                                                _comm.ReadTimeout = prevTimeout;
                                                throw new Exception(
                                                    String.Format(
                                                        " Unexpected Message from APM during erase. Response = '{0}'",
                                                        strResponse));
                                            }
                                            strResponse = _comm.Read(1);
                                        }
                                        if (strResponse != kBL_ERASE_APP_ACK)
                                        {
                                            _comm.ReadTimeout = prevTimeout;
                                            throw new Exception(
                                                String.Format(
                                                    "Erase command failed (response missing or invalid from gauge) response = '{0}'", strResponse));
                                        }

                                        // Normal timeout is restored before programming;
                                        // APMSendProgramBlock manages its own timeouts and
                                        // restores this one.
                                        _comm.ReadTimeout = prevTimeout;
                                        FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 5.0f, 0,
                                            FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update,
                                            string.Empty, "Programming..."));

                                        // The address advances only after success. A failed block
                                        // breaks the loop with isSucceeded false, and an abort
                                        // request ends it too.
                                        for (int address = hexReader.BaseAddress; address < hexReader.MaxAddress && !_abortUpdate;)
                                        {
                                            byte[] buf = null;
                                            try
                                            {
                                                buf = hexReader.GetBytes(address, kBL_PROGRAM_BLOCK_SIZE);
                                            }
                                            catch (Exception ex)
                                            {
                                            }

                                            // Blocks that hold only 0xFF are never sent; the loop
                                            // skips them and counts them as successful.
                                            if (!buf.Any(b => b != 0xff))
                                            {
                                                isSucceeded = true;
                                                address += kBL_PROGRAM_BLOCK_SIZE;
                                            }
                                            else
                                            {
                                                // Returns 64 when the block was accepted (or was all
                                                // 0xFF) and 0 on failure, so the result doubles as
                                                // the address step.
                                                var programmedAmount = APMSendProgramBlock(address, buf);

                                                if (programmedAmount > 0)
                                                {
                                                    isSucceeded = true;
                                                    address += programmedAmount;
                                                    programmedSize++;
                                                }
                                                else
                                                {
                                                    sLogger.Error("SendProgramBlock failed at address 0x{0}", address.ToString("x"));
                                                    isSucceeded = false;
                                                    break;
                                                }
                                            }
                                            // Integer progress: with 100 of 400 used blocks done,
                                            // 100 * 98 / 400 = 24%. Math.Max keeps it at 5% or
                                            // more during the early blocks.
                                            FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this,
                                            Math.Max(5, (programmedSize * 98) / scanSize), 0,
                                            FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update,
                                            string.Empty, string.Empty));
                                        }

                                        if (!_abortUpdate && isSucceeded)
                                        {

                                            // Up to three attempts to send the overall CRC block.
                                            for (int attempt = 0; attempt < 3; attempt++)
                                            {
                                                // Fold order: start from 0xFFFFFFFF, add 256 bytes
                                                // of 0xFF for 0x1000–0x10FF, then every image byte
                                                // from BaseAddress to MaxAddress.
                                                uint crc = 0xffffffff;
                                                byte[] data1 = { 0xff };
                                                for (int address = APM_FLASH_START_ADDRESS; address < XPm_FLASH_START_ADDRESS; address++)
                                                {
                                                    crc = CRC32.crc32(crc, data1);
                                                }

                                                // Fetches the whole image range in one call,
                                                // including blocks of 0xFF that were not programmed.
                                                byte[] allData = hexReader.GetBytes(hexReader.BaseAddress, hexReader.MaxAddress-hexReader.BaseAddress);
                                                crc = CRC32.crc32(crc, allData);

                                                // A 64-byte block filled with 0xFF with the four CRC
                                                // bytes at the front, in BitConverter.GetBytes
                                                // order.
                                                byte[] tempBuf = new byte[kBL_PROGRAM_BLOCK_SIZE];
                                                tempBuf = Array.ConvertAll<byte, byte>(tempBuf, b => { return 0xff; });

                                                var b1 = BitConverter.GetBytes(crc);
                                                Array.Copy(b1, tempBuf, b1.Length);
                                                // The CRC block goes to address 0x0000 through the
                                                // same block protocol as the image.
                                                int result = APMSendProgramBlock(0x0000, tempBuf);
                                                if (0 <= result)
                                                {
                                                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 98f, 0,
                                                        FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update,
                                                        string.Empty, string.Empty));
                                                    isSucceeded = true;
                                                    break;
                                                }
                                                else
                                                {
                                                    sLogger.Error("Overal CRC32 failed");
                                                    isSucceeded = false;
                                                }
                                            }
                                        }
                                        // The end command is sent only when programming and the
                                        // CRC block succeeded and no abort was requested.
                                        _comm.Flush();
                                        if (!_abortUpdate && isSucceeded)
                                        {
                                            // 'E' asks the bootloader to finish. It answers 'p' on
                                            // success or 'n' when its overall CRC check fails.
                                            _comm.Write(kBL_PROGRAM_END);
                                            strResponse = "";
                                            int endTimeout = _comm.ReadTimeout;
                                            // A 10 s limit for the end reply; the previous timeout
                                            // comes back right after the read.
                                            _comm.ReadTimeout = 10000;
                                            strResponse = _comm.Read(1, 1);
                                            _comm.ReadTimeout = endTimeout;
                                            // An empty result from Read(1, 1) is treated as a
                                            // timeout.
                                            if (strResponse == "") // timeout
                                            {
                                                sLogger.Error("No response from XPmBL_PROGRAM_END after {0} seconds", 10);
                                                isSucceeded = false;
                                            }
                                            else if (kBL_PROGRAM_ACK == strResponse)
                                            {
                                                // 99% is reported only after the 'p'
                                                // acknowledgement.
                                                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 99f, 0,
                                                                            FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update,
                                                                            string.Empty, string.Empty));
                                                isSucceeded = true;
                                                sLogger.Info("Programming successful for chassis");
                                            }
                                            else if (kBL_PROGRAM_NACK == strResponse)
                                            {
                                                // 'n' means the bootloader rejected the overall CRC,
                                                // so the update fails.
                                                isSucceeded = false;
                                                sLogger.Error("Programming failed overall CRC check");
                                            }
                                            else
                                            {
                                                isSucceeded = false;
                                                sLogger.Error("Unexpected response from XPmBL_PROGRAM_END c ='{0}'", strResponse);
                                            }
                                        }
                                        else
                                        {
                                            sLogger.Info("Aborting");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Logs and rethrows. The transaction is released in
                                        // finally, and the outer catch reports Failed with the
                                        // file name.
                                        sLogger.ErrorException(ex.Message, ex);
                                        throw;
                                    }
                                    finally
                                    {
                                        _comm.EndTransaction();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Every fixture-stage error ends here. It emits a Failed event,
                                // but the reset below still runs.
                                Trace.TraceError(ex.StackTrace);
                                Trace.TraceError(ex.Message);

                                isSucceeded = false;
                                
                                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0f, 0,
                                    FirmwareUpdateEventArgs.FirmwareUpdateState.Failed,
                                    FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, fileInfo.ToString(),
                                    ex.Message));
                            }
                            finally
                            {
                                try
                                {
                                    // Deletion runs on a background task so the update does not
                                    // wait for it.
                                    if (strTempHexFile.Length > 0 && File.Exists(strTempHexFile))
                                    {
                                        // Retries the delete every 750 ms for up to 10 s, so a
                                        // file that is briefly locked is still removed. The
                                        // outcome is only traced.
                                        Task.Factory.StartNew(() =>
                                        {
                                            try
                                            {
                                                var sw = new System.Diagnostics.Stopwatch();
                                                sw.Start();
                                                while (sw.IsRunning && sw.ElapsedMilliseconds < 10000)
                                                {
                                                    try
                                                    {
                                                        File.Delete(strTempHexFile);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Trace.WriteLine(String.Format("Unable to delete file {0}", strTempHexFile));
                                                    }
                                                    finally
                                                    {
                                                        if (!File.Exists(strTempHexFile))
                                                            sw.Stop();
                                                        else
                                                            Thread.Sleep(750);
                                                    }
                                                }
                                                if (File.Exists(strTempHexFile))
                                                    Trace.TraceError(String.Format("File not deleted {0}", strTempHexFile));
                                                else
                                                    Trace.TraceError(String.Format("{0} deleted in {1} ms", strTempHexFile, sw.ElapsedMilliseconds));
                                            }
                                            catch { }
                                        });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogManager.GetCurrentClassLogger().ErrorException(ex.Message, ex);
                                }
                            }
                        }
                        // The fixture is reset after its stage, whether flashing succeeded, failed
                        // or was skipped for a product mismatch.
                        if (_comm.BeginTransaction())
                        {
                            try
                            {
                                // After an abort, waits 6 s before sending the reset.
                                if (_abortUpdate)
                                {
                                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(6));
                                }

                                _comm.Write("*RST\r");
                                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0f, 0,
                                    FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset,
                                    string.Empty, string.Empty));
                                // WaitForReboot allows 20 000 ms and sets State. Only an
                                // Operational result triggers a fresh summary.
                                State = WaitForReboot(_comm);
                                if (State == ChassisState.Operational)
                                {
                                    // MinValue defeats ReadSummary's 5 s skip window, so the
                                    // module list is rebuilt from the rebooted device.
                                    this._dtSummaryRead = DateTime.MinValue;
                                    this.ReadSummary();
                                }
                                // A fixed 10 s pause after the reset before the module stage.
                                System.Threading.Thread.Sleep(10000);
                            }
                            catch (Exception ex)
                            {
                                sLogger.ErrorException(ex.Message, ex);
                                throw;
                            }
                            finally
                            {
                                _comm.EndTransaction();
                            }
                        }
                    }
                    else
                    {
                        // Without a fixture image the fixture stage counts as successful, so a
                        // module-only update can continue.
                        isSucceeded = true;
                    }

                    // The module stage runs only if the fixture stage succeeded and no abort was
                    // requested.
                    if (!_abortUpdate && isSucceeded)
                    {
                        if (this._firmwareList.ContainsKey(1))
                        {
                            FirmwareManager.FirmwareFileInfo fwInfo = this._firmwareList[1];
                            // Requires the key 1 image to be for PMModule and at least one module
                            // to be present. Otherwise modFwSucceed stays false and no second
                            // reset follows.
                            if (fwInfo.ProductID == ProductIDs.PMModule && this.Modules.Count > 0)
                            {
                                ModulenVision module = this.Modules[0] as ModulenVision;
                                sLogger.Info("Starting firmware UPDATE on Module ...........*******************************");

                                try
                                {
                                    // A false result throws a plain Exception that this try does
                                    // not catch. It reaches the outer catch, which skips the reset
                                    // below and ends with a Failed event.
                                    if (!UpdateModuleFirmware(module, fwInfo))
                                    {
                                        modFwSucceed = false;
                                        throw new Exception("Failed to update module");
                                    }
                                    else
                                    {
                                        modFwSucceed = true;
                                    }
                                }
                                catch (ResetBSLException)
                                {
                                    // The two BSL exceptions become specific Failed states for
                                    // module index 1. Execution then continues with modFwSucceed
                                    // false.
                                    modFwSucceed = false;
                                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0f, 1,
                                    FirmwareUpdateEventArgs.FirmwareUpdateState.FailedResetBSL,
                                    FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, string.Empty));
                                }
                                catch (InvokeBSLException)
                                {
                                    modFwSucceed = false;
                                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0f, 1,
                                    FirmwareUpdateEventArgs.FirmwareUpdateState.FailedInvokeBSL,
                                    FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, string.Empty));
                                }


                                // After an abort during the module stage, takes the fixture out of
                                // pass-through mode.
                                if (_abortUpdate)
                                {
                                    _comm.Write("^~X\r");
                                    _comm.Flush();
                                }
                            }
                        }
                        else
                        {
                            // No module image counts as success for the module stage.
                            modFwSucceed = true;
                        }

                        // A second reset and summary, run only after the module stage succeeded or
                        // had no work to do.
                        if (modFwSucceed && _comm.BeginTransaction())
                        {
                            try
                            {
                                _comm.Flush();
                                _comm.Write("*RST\r");
                                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0f, 1,
                                    FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset,
                                    string.Empty, string.Empty));
                                State = WaitForReboot(_comm);
                                if (State == ChassisState.Operational)
                                {
                                    this._dtSummaryRead = DateTime.MinValue;
                                    this.ReadSummary();
                                }
                            }
                            catch (Exception ex)
                            {
                                sLogger.ErrorException(ex.Message, ex);
                                throw;
                            }
                            finally
                            {
                                _comm.EndTransaction();
                            }
                        }

                        // Both stages succeeded: Success for the fixture, Start for index 1, then
                        // the list and the abort flag are cleared and a Firmware property change
                        // is raised.
                        if (isSucceeded & modFwSucceed)
                        {
                            FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0f, 0,
                                FirmwareUpdateEventArgs.FirmwareUpdateState.Success,
                                FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty,
                                string.Empty));

                            FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0f, 1,
                                FirmwareUpdateEventArgs.FirmwareUpdateState.Start,
                                FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty,
                                string.Empty));

                            // Clearing the list means a later UpdateFirmware call starts nothing
                            // until new files are added.
                            _firmwareList.Clear();
                            _abortUpdate = false;
                            OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.Firmware, false));
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                // Any escaping exception marks both stages failed, so the final block below
                // reports Failed.
                isSucceeded = false; modFwSucceed = false;
                Trace.TraceError(ex.StackTrace);
                Trace.TraceError(ex.Message);
                LogManager.GetCurrentClassLogger().ErrorException(ex.Message, ex);
            }
            catch (Exception ex)
            {
                isSucceeded = false; modFwSucceed = false;
                Trace.TraceError(ex.StackTrace);
                Trace.TraceError(ex.Message);
                LogManager.GetCurrentClassLogger().ErrorException(ex.Message, ex);
            }
            // Final outcome. Success requires both stages and no abort, and only then are State
            // set to Operational and the update-available property removed. Otherwise a Failed
            // event follows, which can repeat an earlier one.
            if (isSucceeded && modFwSucceed && !_abortUpdate)
            {
                State = ChassisState.Operational;
                PropBag.RemoveProperty(PROPKEY_HAS_FIRMWARE_UPDATE);
            }
            else
            {
                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0f, 0,
                FirmwareUpdateEventArgs.FirmwareUpdateState.Failed,
                FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty,
                ""));
            }
        }

        /// <summary>
        /// XOR checksum over pairs of bytes starting at startIndex. The first byte of each pair
        /// goes into cSumL and the second into cSumH, and both are complemented at the end.
        /// </summary>
        private void APMCalcMessageCSum(byte[] buffer, int startIndex, int length, out byte cSumL, out byte cSumH)
        {
            cSumL = 0;
            cSumH = 0;

            // APMSendProgramBlock passes startIndex 1 and length 66, covering the two address
            // bytes and the 64 data bytes. For the pair 0x12, 0x34 alone the result would be cSumL
            // = ~0x12 = 0xED and cSumH = ~0x34 = 0xCB.
            for (int offset = startIndex; offset < startIndex + length && offset < buffer.Length; offset += 2)
            {
                //checksum L = xor of all total maessage even digit byte
                cSumL = (byte)(cSumL ^ buffer[offset]);
                //checksum H = xor of all total message odd digit byte
                cSumH = (byte)(cSumH ^ buffer[offset + 1]);
            }

            //take complement for both
            cSumL = (byte)~cSumL;
            cSumH = (byte)~cSumH;
        }

        private short APMSendProgramBlock(int address, byte[] buffer)
        {
            // Returns 64 when the block was accepted, or when it held only 0xFF and was skipped,
            // and 0 otherwise. Exceptions are logged and rethrown, and finally always restores the
            // caller's read timeout.
            short retVal = 0;
            bool sendProcessSuccess = false;
            // Saved so the finally block can undo the 500 ms, 50 ms and 2000 ms timeouts set
            // during the exchange.
            var prevTimeout = _comm.ReadTimeout;
            try
            {
                _comm.Flush();

                const int buflen = kBL_PROGRAM_BLOCK_SIZE + 5;
                // Frame layout: [0] 'P', [1..2] address, [3..66] data, [67..68] checksum.
                var buf = new byte[kBL_PROGRAM_BLOCK_SIZE + 5];

                // Up to three attempts. Each stops early on success or when _abortUpdate is set.
                for (int i = 0; i < 3 && !sendProcessSuccess && !_abortUpdate; i++)
                {
                    bool isZeroArrey = true;
                    // Copies the 64 data bytes into the frame, so buffer must hold at least 64
                    // bytes.
                    for (int offset = 0; offset < kBL_PROGRAM_BLOCK_SIZE; offset++)
                    {
                        buf[offset + 3] = buffer[offset];
                        isZeroArrey &= (buffer[offset] == 0xff);
                    }

                    // Nothing is sent for a block of only 0xFF; it is reported as 64 bytes done.
                    if (isZeroArrey)
                    {
                        retVal = kBL_PROGRAM_BLOCK_SIZE;
                        sendProcessSuccess = true;
                        break;
                    }

                    // The 'P' command byte, as ASCII.
                    var tempBlPrgBlk = new ASCIIEncoding().GetBytes(kBL_PROGRAM_BLOCK);
                    if (tempBlPrgBlk.Length > 0)
                    {
                        buf[0] = tempBlPrgBlk[0];
                    }
                    // Low two address bytes in BitConverter order; on a little-endian host 0x1140
                    // gives 0x40, 0x11.
                    var addressBytes = BitConverter.GetBytes(address);
                    buf[1] = addressBytes[0];
                    buf[2] = addressBytes[1];

                    byte csl, csh;
                    // Checksum covers the address and data; the 'P' byte is outside the range.
                    APMCalcMessageCSum(buf, 1, kBL_PROGRAM_BLOCK_SIZE + 2, out csl, out csh);
                    buf[buf.Length - 2] = csl;
                    buf[buf.Length - 1] = csh;


                    // 500 ms for the 'r' acknowledgement of the command byte.
                    _comm.ReadTimeout = 500;
                    _comm.Flush();
                    // The 'P' byte is sent alone, and the 68 remaining bytes follow only after the
                    // bootloader answers 'r'.
                    _comm.WriteBytes(new byte[] { buf[0] });
                    string response = _comm.Read(1, 1);
                    // No 'r' means the bootloader is out of step. The code pings up to 100 times
                    // with 50 ms reads until it sees 'n' or '$', then the next attempt starts from
                    // 'P'.
                    if (kBL_PROGRAM_BLOCK_COMMAND_ACK != response)
                    {
                        _comm.ReadTimeout = 50;
                        for (int j = 0; j < 100; j++)
                        {
                            _comm.Write(kBLPing);
                            response = _comm.Read(1);
                            if (response == kBL_PROGRAM_NACK || response == kBL_PING_ACK) break;
                        }
                        sLogger.Error("Timeout waiting for XPmBL_PROGRAM_BLOCK_COMMAND_ACK at address {0}.", address);
                    }
                    else if (kBL_PROGRAM_BLOCK_COMMAND_ACK != response)
                    {
                        sLogger.Error("Unexpected response to XPmBL_PROGRAM_BLOCK at address {0} received {1}.", address, response);
                    }
                    else
                    {
                        // With the command acknowledged, the address, data and checksum are sent
                        // together and one reply character is read with a 2 s limit.
                        if (!_abortUpdate)
                        {
                            _comm.ReadTimeout = 2000;
                            // The remaining 68 bytes: everything after the 'P' at index 0.
                            byte[] bytes = new byte[buf.Length - 1];
                            Buffer.BlockCopy(buf, 1, bytes, 0, bytes.Length);
                            _comm.WriteBytes(bytes);
                            response = "";
                            response = _comm.Read(1, 1);
                            _comm.ReadTimeout = 50;
                            // 'p' accepts the block. 'n' rejects it, and the outer loop tries
                            // again while attempts remain.
                            if (kBL_PROGRAM_ACK == response)
                            {
                                retVal = kBL_PROGRAM_BLOCK_SIZE;
                                sendProcessSuccess = true;
                            }
                            else if (kBL_PROGRAM_NACK == response)
                            {
                                sLogger.Error("kBL_PROGRAM_NACK at address {0}", address);
                                retVal = 0;
                                sendProcessSuccess = false;
                            }
                            else
                            {
                                // An unexpected reply starts a resync. The bootloader is pinged
                                // until it answers 'n', '$' or 'p'.
                                sLogger.Error("Unknown response from APM '{0}' at address {1}", response, address);
                                if (!_abortUpdate)
                                {
                                    int counter = 100;
                                    sLogger.Info("Pinging gauge to resync data stream");
                                    // counter-- >= 0 starting from 100 allows at most 101 pings.
                                    while (counter-- >= 0)
                                    {
                                        _comm.Write(kBLPing);
                                        response = _comm.Read(1);
                                        if (response == kBL_PROGRAM_NACK || response == kBL_PING_ACK || response == kBL_PROGRAM_ACK) break;
                                    }
                                    _comm.ReadTimeout = prevTimeout;
                                    // A resync ending in 'n' or '$' counts as a failed attempt,
                                    // and the loop may resend. A 'p' counts as the block being
                                    // accepted.
                                    if (response == kBL_PROGRAM_NACK || response == kBL_PING_ACK)
                                    {
                                        retVal = 0;
                                        sLogger.Error("Received '{0}' from APM after {1} ping(s) (address={2}).", response, 100 - counter, address);
                                        sendProcessSuccess = false;
                                    }
                                    else if (kBL_PROGRAM_ACK == response)
                                    {
                                        retVal = kBL_PROGRAM_BLOCK_SIZE;
                                        sendProcessSuccess = true;
                                    }
                                    else
                                    {
                                        // No recognised reply even after pinging: the whole update
                                        // is aborted by setting _abortUpdate.
                                        sLogger.Error("Aborting firmware update process due to unknown response from APM '{0}', Program failed at address {1}.", response, address);
                                        sendProcessSuccess = false;
                                        retVal = 0;
                                        _abortUpdate = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Abort seen after the command was acknowledged: the loop stops and 0
                            // is returned.
                            sLogger.Error("Download aborted");
                            retVal = 0;
                            sendProcessSuccess = false;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sLogger.ErrorException(ex.Message, ex);
                sendProcessSuccess = false;
                throw;
            }
            finally
            {
                // Restores the read timeout that was active when this method was called, on
                // success, failure and exception alike.
                _comm.ReadTimeout = prevTimeout;
            }

            return retVal;
        }

        /// <summary>
        /// Waits for the fixture to answer after a reboot and stores the resulting state in State.
        /// </summary>
        public void WaitForReboot(int maxTimeoutMS)
        {
            State = WaitForReboot(_comm, maxTimeoutMS);
        }

        /// <summary>
        /// Default limit of 20 000 ms.
        /// </summary>
        static ChassisState WaitForReboot(CommBase _comm)
        {
            return WaitForReboot(_comm, 20000);
        }
        /// <summary>
        /// Returns Operational once the fixture answers the exit command with a reply containing
        /// &lt;EXIT&gt; within maxTimeoutMS. Otherwise it returns Unknown. It never throws.
        /// </summary>
        static ChassisState WaitForReboot(CommBase _comm, int maxTimeoutMS)
        {
            
            var result = ChassisState.Unknown;
            bool closeComm = false;
            try
            {
                // Records whether the port was closed on entry, so it can be closed again in
                // finally.
                closeComm = !_comm.IsOpen;
                _comm.Open();
                Stopwatch sw = new Stopwatch();
                sw.Start();
                // 500 ms reads make each poll short. This timeout is left in place when the method
                // returns.
                _comm.ReadTimeout = 500;
                
                // Stopping the stopwatch on the first good reply is what ends the loop. Otherwise
                // it runs until the elapsed time exceeds maxTimeoutMS.
                while (sw.IsRunning && sw.ElapsedMilliseconds <= maxTimeoutMS)
                {
                    try
                    {
                        // Flushes before each exit command so an old reply cannot be taken for the
                        // new one.
                        _comm.Flush(true, true);
                        _comm.Write(kExitPassThruMode + kTerminator);
                        var rec = _comm.Read();
                        // Contains rather than StartsWith, so an <EXIT> reply with leading noise
                        // still counts.
                        if (rec.Length > 0 && rec.Contains(kstrAPMExitResponse))
                        {
                            sw.Stop();
                            Trace.TraceError(string.Format("WaitForReboot - received exit pass thru mode {0} ms", sw.ElapsedMilliseconds));
                            result = ChassisState.Operational;
                        }
                    }
                    catch (TimeoutException toe) { }
                    catch (Exception ex)
                    {
                        Trace.TraceError(ex.StackTrace);
                        Trace.TraceError(ex.Message);
                    }
                }
                
            }
            catch(Exception ex)
            {
                Trace.TraceError(ex.StackTrace);
                Trace.TraceError(ex.Message);
            }
            finally
            {
                // Traces the final state on every exit path, including success.
                Trace.TraceError(string.Format("WaitForReboot - state = {0}", Enum.GetName(typeof(ChassisState), result)));
                try
                {
                    if (closeComm)
                        _comm.Close();
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.StackTrace);
                    Trace.TraceError(ex.Message);
                }
            }
            return result;
        }


        /// <summary>
        /// Sequence: get the module into bootloader mode, read its password, invoke the bootloader,
        /// check its version, unlock, erase, program, then reset. Every failing step throws, and
        /// the catches below turn the exception into the result.
        /// </summary>
        bool UpdateModuleFirmware(ModuleBase module, FirmwareManager.FirmwareFileInfo fwInfo)
        {
            Trace.TraceInformation("UpdateModuleFirmware({0})", fwInfo.ModuleNumber);

            // InvalidOperationException and other errors give false. ResetBSLException and
            // InvokeBSLException are rethrown so UpdateFirmwareThread can report their specific
            // states.
            var result = false;
            var reader = new HEXFileReader();
            Trace.TraceInformation("hexReader.Read({0})", fwInfo.FileName);
            // If the hex file cannot be read, a Failed event is raised for the module and the
            // result is false.
            if (reader.Read(fwInfo.FileName))
            {
                try
                {
                    var initStart = DateTime.Now;
                    // Reset before the erase phase, which uses it to compute progress.
                    _fwProgressCounter = 0;
                    // A running module is reached by leaving pass-through on the fixture, enabling
                    // bypass and then polling ?VEX directly. A Corrupt module only needs bypass
                    // enabled; any other state skips both.
                    if (module.FirmwareState == ModuleBase.ModuleFirmwareState.Operational)
                    {
                        FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 1.0f, 1,
                                            FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty,
                                            "Programming..."));
                        var text = "";
                        var swEnforceExitPassThru = LANMEREXStopwatch.StartNew();
                        // Same 6 s exit loop as in Identify; without <EXIT> the update stops with
                        // an exception.
                        while (!text.StartsWith(ChassisAPMFixture.kstrAPMExitResponse) && swEnforceExitPassThru.Elapsed < TimeSpan.FromSeconds(6))
                        {
                            _comm.Flush();
                            _comm.Write(kExitPassThruMode + kTerminator);
                            text = _comm.Read().Trim();
                        }

                        if (!text.StartsWith(ChassisAPMFixture.kstrAPMExitResponse))
                        {
                            result = false;
                            throw new Exception("No response from APM query");
                        }
                        
                        // The result is not checked here; the ?VEX polling below shows whether the
                        // module can be reached.
                        EnableByPassMode();

                        result = false;
                        var sw = new System.Diagnostics.Stopwatch();
                        sw.Start();
                        // Polls for up to 10 s. If the module never answers,
                        // InvalidOperationException stops the update with a false result.
                        while (sw.IsRunning && sw.ElapsedMilliseconds < 10000 && !result)
                        {
                            
                            var strRead = String.Empty;
                            if (DirectWriteToModule(fwInfo.ModuleNumber, "?VEX" + kTerminator, out strRead) && System.Text.RegularExpressions.Regex.Match(strRead, @"R(\d{2})(\d{4})\.(\d{2})").Groups.Count == 4)
                            {
                                result = true;
                                sw.Stop();
                            }
                        }
                        if (!result)
                        {
                            throw new InvalidOperationException("Cannot establish direct module communications");
                        }

                    }
                    else if (module.FirmwareState == ModuleBase.ModuleFirmwareState.Corrupt)
                    {
                        FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 1.0f, 1,
                                            FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty,
                                            "Programming..."));
                        //we are in bootloader mode.
                        EnableByPassMode();
                    }

                    // The bootloader password is 32 bytes.
                    byte[] pwd = new byte[32];

                    // A running module of known type is asked for its password. In every other
                    // case the password is 32 bytes of 0xFF.
                    if (module.Type != ModuleBase.ModuleTypes.Unknown && module.FirmwareState == ModuleBase.ModuleFirmwareState.Operational)
                    {
                        result = false;
                        // Up to 10 tries. A short or non-hex reply uses up a try; a
                        // FormatException also waits 50 ms before the next one.
                        for (int i = 0; !result && i < 10; i++)
                        {
                            string pwdResponse;
                            if (DirectWriteToModule(fwInfo.ModuleNumber, "?PWD" + kTerminator, out pwdResponse))
                            {
                                try
                                {
                                    string hexCharset = "abcdefABCDEF0123456789";
                                    bool isHex = true;
                                    // At least 64 characters are required, which is 32 bytes
                                    // written as two hex digits each.
                                    if (pwdResponse.Length < kBL_PROGRAM_BLOCK_SIZE)
                                    {
                                        throw new InvalidOperationException("PWD was too short");
                                    }

                                    // Every character must be a hex digit before the text is
                                    // decoded.
                                    for (int j = 0; isHex && j < pwdResponse.Length; j++)
                                    {
                                        if (hexCharset.IndexOf(pwdResponse[j]) < 0)
                                        {
                                            isHex = false;
                                        }
                                    }
                                    if (isHex)
                                    {
                                        // AsciiHex.ToBytesLittleEndian turns the hex text into the
                                        // password bytes passed to SetPassword.
                                        pwd = AsciiHex.ToBytesLittleEndian(pwdResponse);
                                        result = true;
                                    }
                                }
                                catch (FormatException)
                                {
                                    Thread.Sleep(50);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        if (!result)
                        {
                            throw new InvalidOperationException("?PWD Failed");
                        }

                    }
                    else
                    {
                        pwd = new byte[32];
                        for (int i = 0; i < pwd.Length; i++) pwd[i] = 0xff;
                    }

                    // A false result becomes InvokeBSLException, which is rethrown to
                    // UpdateFirmwareThread as FailedInvokeBSL.
                    if (!InvokeBSL(fwInfo.ModuleNumber))
                    {
                        throw new InvokeBSLException("InvokeBSL failed");
                    }


                    ushort deviceFamily;
                    ushort bslVersion;
                    // Reads the version again after InvokeBSL's own check, before unlocking.
                    if (!GetBSLVersion(fwInfo.ModuleNumber, out deviceFamily, out bslVersion))
                    {
                        throw new InvalidOperationException("GetBSLVersion failed");
                    }
                    // SetPassword must receive 0x90 from the bootloader before erasing can start.
                    if (!SetPassword(fwInfo.ModuleNumber, pwd))
                    {
                        throw new InvalidOperationException();
                    }
                    var passwordComplete = DateTime.Now;
                    Trace.TraceInformation(string.Format(
                        "First phase took {0}ms",
                        (passwordComplete - initStart).TotalMilliseconds));


                    // Erase progress runs from 0 to about 18.6%, before programming progress
                    // starts at 20%.
                    if (!EraseAppCode(fwInfo.ModuleNumber))
                    {
                        throw new InvalidOperationException("EraseAppCode failed");
                    }
                    var eraseComplete = DateTime.Now;
                    Trace.TraceInformation(string.Format(
                        "Erase took {0}ms {1}",
                        (eraseComplete - passwordComplete).TotalMilliseconds,
                        _fwProgressCounter));

                    // Reset so the programming phase logs its own block count.
                    _fwProgressCounter = 0;
                    if (!ProgramAppCode(fwInfo.ModuleNumber, reader, fwInfo.ToString()))
                    {
                        throw new InvalidOperationException("ProgramAppCode failed");
                    }

                    var programComplete = DateTime.Now;
                    Trace.TraceInformation(string.Format(
                        "Programming took {0}ms {1} {2}bytes",
                        (programComplete-eraseComplete).TotalMilliseconds,
                        _fwProgressCounter,
                        reader.LoadedBytes));

                    // A Reset event is raised before the bootloader is told to restart the module.
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0f,
                        fwInfo.ModuleNumber,
                        FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset,
                        fwInfo.ToString(),
                        string.Empty));
                    if (!ResetBSL(fwInfo.ModuleNumber))
                    {
                        throw new InvalidOperationException("ResetBSL failed");
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // Expected step failures are traced and give false; the finally block still
                    // runs.
                    result = false;
                    System.Diagnostics.Trace.TraceError(ex.Message);
                }
                catch (ResetBSLException ex)
                {
                    // Logged and rethrown; the finally block still disables bypass first.
                    sLogger.ErrorException(ex.Message, ex);
                    throw;
                }
                catch (InvokeBSLException ex)
                {
                    sLogger.ErrorException(ex.Message, ex);
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception also gives false, with only the stack trace traced.
                    result = false;
                    System.Diagnostics.Trace.TraceError(ex.StackTrace);
                }
                finally
                {
                    reader = null;
                    // Bypass mode is always left, so the fixture returns to normal command
                    // handling even after an error.
                    DisableByPassMode();
                }
            }
            else
            {
                // Raised only when the hex file could not be read; no device I/O has happened at
                // that point.
                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0f,
                        fwInfo.ModuleNumber,
                        FirmwareUpdateEventArgs.FirmwareUpdateState.Failed,
                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update,
                        fwInfo.ToString(),
                        "HexRead Error"));
            }
            return result;
        }
        /// <summary>
        /// Sends ^~M repeatedly for up to 10 s until a reply contains "APM". Returns whether that
        /// happened, and logs errors while returning false.
        /// </summary>
        private bool EnableByPassMode()
        {
            var result = false;
            try
            {
                if (_comm.BeginTransaction())
                {
                    try
                    {
                        var text = "";
                        var swEnforcePassThru = LANMEREXStopwatch.StartNew();
                        // No flush between attempts, so a late reply to an earlier attempt can
                        // also satisfy the check.
                        while (!text.Trim().Contains(kstrAPMPassTruMode) && swEnforcePassThru.Elapsed < TimeSpan.FromSeconds(10))
                        {
                            _comm.Write(kPassThruMode + kTerminator);
                            text = _comm.Read();
                        }

                        if (text.Trim().Contains(kstrAPMPassTruMode))
                        {
                            result = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                    finally
                    {
                        _comm.EndTransaction();
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
                LogManager.GetCurrentClassLogger().ErrorException(ex.Message, ex);
            }
            return result;
        }

        /// <summary>
        /// Mirror of EnableByPassMode: sends ^~X for up to 10 s until a reply contains
        /// &lt;EXIT&gt;.
        /// </summary>
        private bool DisableByPassMode()
        {
            var result = false;
            try
            {
                if (_comm.BeginTransaction())
                {
                    try
                    {
                        var text = "";
                        var swEnforceExitPassThru = LANMEREXStopwatch.StartNew();
                        while (!text.Trim().Contains(kstrAPMExitResponse) && swEnforceExitPassThru.Elapsed < TimeSpan.FromSeconds(10))
                        {
                            _comm.Write(kExitPassThruMode + kTerminator);
                            text = _comm.Read();
                        }

                        if (text.Trim().Contains(kstrAPMExitResponse))
                        {
                            result = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                    finally
                    {
                        _comm.EndTransaction();
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
                LogManager.GetCurrentClassLogger().ErrorException(ex.Message, ex);
            }
            return result;
        }
        /// <summary>
        /// Flushes, then writes the raw bytes. The result only says whether the write threw. Framed
        /// bootloader commands are sent through here, and their replies are read by the caller.
        /// </summary>
        bool DirectWriteToModule(int moduleNumber, byte[] bytesToSend)
        {
            var success = false;
            var strResponse = String.Empty;
            if (_comm.BeginTransaction())
            {
                try
                {
                    _comm.Flush();
                    _comm.WriteBytes(bytesToSend);
                    success = true;
                }
                catch (InvalidOperationException ex)
                {
                    System.Diagnostics.Trace.TraceError(String.Format("DirectWriteToModule Failed - {0}", ex.Message));
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            return success;
        }

        /// <summary>
        /// Sends a text command and collects the reply over up to five reads, 100 ms apart,
        /// stopping once the text ends in a line break. Any received text counts as success.
        /// </summary>
        bool DirectWriteToModule(int moduleNumber, string command, out string response)
        {
            response = String.Empty;
            if (_comm.BeginTransaction())
            {
                try
                {
                    _comm.Write(command);
                    for (int j = 0; j < 5; j++)
                    {
                        response += _comm.Read();
                        if (response.EndsWith("\r") || response.EndsWith("\n") || response.EndsWith("\r\n") || response.EndsWith("\n\r"))
                        {
                            response = response.Trim();
                            break;
                        }
                        Thread.Sleep(100);
                    }
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            // True for any non-empty reply, so the caller must check the content itself.
            return response.Length > 0;
        }

        /// <summary>
        /// Two exchanges, each needing a first reply character of "R". The &amp;&amp; means the
        /// userspan is never sent when the unlock is refused.
        /// </summary>
        public bool SetUserspan(Single userspan)
        {
            bool success = false;
            try
            {
                // Invariant culture with five decimals, so 1.5 is always sent as "#*SC 1.50000\r"
                // whatever the regional settings.
                if ((ReadChars(kstrDisablePassword + kTerminator, 1).Trim() == "R") && 
                    (ReadChars(kSetUserspan + userspan.ToString("f5", CultureInfo.InvariantCulture) + kTerminator, 1).Trim() == "R"))
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                success = false;
            }

            return success;

        }
        /// <summary>
        /// Sends ZERO_MEAS without waiting for a reply; exceptions give false.
        /// </summary>
        public bool ZeroGauge()
        {
            bool success = false;
            try
            {
                success = WriteString(kstrZeroGauge + kTerminator);
            }
            catch (Exception ex)
            {
                success = false;
            }

            return success;
        }
        /// <summary>
        /// Same unlock-then-set pattern as SetUserspan; -0.25 is sent as "#*ZC -0.25000\r".
        /// </summary>
        public bool SetOffset(Single offset)
        {
            bool success = false;
            try
            {
                if (ReadChars(kstrDisablePassword + kTerminator, 1).Trim() == "R" && ReadChars(kstrSetZeroOffset + offset.ToString("f5", CultureInfo.InvariantCulture) + kTerminator, 1).Trim() == "R")
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                success = false;
            }

            return success;
        }
        /// <summary>
        /// Date is sent as six digits, two each for month, day and year, with no separators, after
        /// the same unlock step.
        /// </summary>
        public bool SetCalDate(DateTime calDate)
        {
            bool success = false;
            try
            {
                if (ReadChars(kstrDisablePassword + kTerminator, 1).Trim() == "R" && ReadChars(kSetCalDate + calDate.ToString("MMddyy") + kTerminator, 1).Trim() == "R")
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Pauses 500 ms before CAL_STORE and 1000 ms (kdefaultWriteTimeout) after it. The result
        /// only reflects whether the write succeeded.
        /// </summary>
        public bool Save()
        {
            bool success = false;
            try
            {
                Thread.Sleep(500);
                success = WriteString(kstrSave + kTerminator);
                Thread.Sleep(kdefaultWriteTimeout);
            }
            catch (Exception ex)
            {
                success = false;
            }

            return success;
        }

        #endregion

        /// <summary>
        /// Drives the module into its bootloader with a fixed series of pass-through commands. It
        /// succeeds only if the version read afterwards matches exactly; IOException is rethrown
        /// and other failures give false.
        /// </summary>
        internal override bool InvokeBSL(int moduleNumber)
        {
            bool success = true;
            // Each step pairs a command with a delay in milliseconds that is slept before that
            // command is sent.
            COMMANDSTEP[] commands = new COMMANDSTEP[]
                                         {
                                             new COMMANDSTEP("^~P" + kTerminator, 0), 
                                             new COMMANDSTEP("^~R" + kTerminator, 0), 
                                             new COMMANDSTEP("^~T" + kTerminator, 0),
                                             new COMMANDSTEP("^~r" + kTerminator, 250), 
                                             new COMMANDSTEP("^~t" + kTerminator, 10), 
                                             new COMMANDSTEP("^~T" + kTerminator, 10),
                                             new COMMANDSTEP("^~t" + kTerminator, 10), 
                                             new COMMANDSTEP("^~R" + kTerminator, 10), 
                                             new COMMANDSTEP("^~T" + kTerminator, 10)  
                                         };

            try
            {
                _comm.Flush();
                foreach (COMMANDSTEP cmd in commands)
                {
                    // The delay comes before the write, so it is the gap after the previous
                    // command.
                    Thread.Sleep(cmd.SleepTime);
                    if (!WriteString(cmd.Command))
                    {
                        throw new InvalidOperationException();
                    }
                }
                // Waits 250 ms and drops any output from the command series before reading the
                // version.
                Thread.Sleep(250);
                _comm.Flush();
                ushort devFamily, bslvers;
                // Requires device family 0xF169 and bootloader version 0x0161 exactly. Any other
                // pair, or a failed read, is a failure.
                if (!GetBSLVersion(moduleNumber, out devFamily, out bslvers) || devFamily != 0xF169 || bslvers != 0x0161)
                {
                    throw new InvalidOperationException();
                }

            }
            catch (IOException ex)
            {
                // IOException goes back to the caller; the other exceptions are turned into false
                // below.
                throw ex;
            }
            catch (InvalidOperationException ex)
            {
                success = false;
            }
            catch (Exception ex)
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Returns false, with both values 0, if sync, sending or the reply checksum fails.
        /// IOException is rethrown.
        /// </summary>
        bool GetBSLVersion(int moduleNumber, out UInt16 deviceFamily, out UInt16 bslVersion)
        {
            bool success = true;
            deviceFamily = 0;
            bslVersion = 0;
            try
            {
                if (!SyncBSL(moduleNumber))
                {
                    throw new InvalidOperationException();
                }
                //0x80                Header Byte
                //0x1E                Command Byte
                //0x04 0x04           Length bytes
                //0x78x4              4 Dummy Bytes
                byte[] bytesToSend = { 0x80, 0x1E, 0x04, 0x04, 0x78, 0x78, 0x78, 0x78 };
                // Checksum makes the frame 10 bytes, and the appended carriage return makes 11.
                AddChecksum(ref bytesToSend);
                // The carriage return follows the checksum and is excluded from the length byte
                // sent in the prefix.
                Array.Resize<byte>(ref bytesToSend, bytesToSend.Length + 1);
                bytesToSend[bytesToSend.Length - 1] = Convert.ToByte('\r');
                // Prefix "^~>" plus a byte count of frame bytes without the carriage return, here
                // 10. The other framed commands use the same pattern.
                DirectWriteToModule(moduleNumber, 
                    new byte[] {Convert.ToByte('^'),Convert.ToByte('~'),Convert.ToByte('>'),Convert.ToByte(bytesToSend.Length-1)});
                if (!DirectWriteToModule(moduleNumber, bytesToSend))
                {
                    throw new InvalidOperationException();
                }

                // A fixed 22-byte reply; its checksum covers all 22 bytes.
                byte[] response = _comm.ReadBytes(22);
                if (!VerifyChecksum(response))
                {
                    throw new InvalidOperationException();
                }

                // Both fields are big-endian in the reply, so bytes 0x12, 0x34 at [4] and [5] give
                // 0x1234.
                deviceFamily = (UInt16)((response[4] << 8) | response[5]);
                bslVersion = (UInt16)((response[14] << 8) | response[15]);
            }
            catch (IOException ex)
            {
                throw ex;
            }
            catch (InvalidOperationException ex)
            {
                success = false;
            }
            catch (Exception ex)
            {
                success = false;
            }
            return success;

        }


        /// <summary>
        /// Appends two check bytes: the complement of the XOR of bytes at even positions, then the
        /// complement of the XOR of bytes at odd positions. The frame must have even length;
        /// otherwise the index error is swallowed and nothing is appended.
        /// </summary>
        void AddChecksum(ref byte[] aBSLCommand)
        {
            try
            {

                byte sumL = 0, sumM = 0;
                // For 0x80 0x1E 0x04 0x04 0x78 0x78 0x78 0x78, even positions XOR to 0x84 and odd
                // ones to 0x1A.
                for (int i = 0; i < aBSLCommand.Length; i += 2)
                {
                    sumL ^= aBSLCommand[i];
                    sumM ^= aBSLCommand[i + 1];
                }
                // The frame grows by 2 bytes, ending with ~0x84 = 0x7B and ~0x1A = 0xE5 for the
                // example above.
                Array.Resize<byte>(ref aBSLCommand, aBSLCommand.Length + 2);
                aBSLCommand[aBSLCommand.Length - 2] = (byte)~sumL;
                aBSLCommand[aBSLCommand.Length - 1] = (byte)~sumM;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// XOR over a whole frame, check bytes included, gives 0xFF in both lanes when the frame is
        /// intact, because each value XORed with its complement is 0xFF. An odd length gives false.
        /// </summary>
        bool VerifyChecksum(byte[] aBSLCommand)
        {
            bool bSuccess = false;
            try
            {
                byte sumL = 0, sumM = 0;
                for (int i = 0; i < aBSLCommand.Length; i += 2)
                {
                    sumL ^= aBSLCommand[i];
                    sumM ^= aBSLCommand[i + 1];
                }

                bSuccess = (sumL == 0xff && sumM == 0xff);
            }
            catch (Exception ex)
            {
            }
            return bSuccess;
        }

        /// <summary>
        /// Sends a sync frame and waits for the bootloader's 0x90. It tries up to 10 times, tracing
        /// NAKs, unknown bytes and timeouts along the way.
        /// </summary>
        bool SyncBSL(int moduleNumber)
        {
            bool bSuccess = false;
            try
            {
                // "^~>" with count 0x01 followed by the single byte 0x80 and a carriage return,
                // the same prefix pattern as the larger frames.
                byte[] sync = { Convert.ToByte('^'), Convert.ToByte('~'), Convert.ToByte('>'), 0x01, 0x80, Convert.ToByte('\r') };

                for (int i = 0; i < 10 && !bSuccess; i++)
                {
                    try
                    {
                        if (!DirectWriteToModule(moduleNumber, sync))
                        {
                            throw new InvalidOperationException();
                        }
                        byte b = _comm.ReadByte();
                        // A leading 0x0A is skipped and the next byte is taken as the answer.
                        if (b == 0x0a)
                        {
                            b = _comm.ReadByte();
                        }

                        // 0x90 ends the retries with success; 0xA0 and any other byte use up one
                        // try.
                        if (b == 0x90)
                        {
                            bSuccess = true;
                        }
                        else if (b == 0xA0)
                        {
                            Trace.TraceError("SyncBSL NAK");
                        }
                        else
                        {
                            Trace.TraceError("SyncBSL Unknown Response " + b.ToString("X2"));
                        }
                    }
                    catch (TimeoutException toe)
                    {
                        Trace.TraceError("SyncBSL Timeout");
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                Trace.TraceError("SyncBSL - InvalidOperationException)");
            }
            catch (Exception ex)
            {
                Trace.TraceError("SyncBSL - Exception)");
            }
            return bSuccess;
        }

        /// <summary>
        /// Restarts the module out of its bootloader and puts the fixture back into pass-through.
        /// It succeeds only if the module then sends three characters starting with '$' and ending
        /// with '@', and the fixture answers ^~M with "APM".
        /// </summary>
        internal override bool ResetBSL(int moduleNumber)
        {
            bool bSuccess = false;
            if (_comm.BeginTransaction())
            {
                try
                {
                    // Control sequence, each entry slept for its delay in milliseconds before it
                    // is sent.
                    COMMANDSTEP[] commands = new COMMANDSTEP[]
                                         {
                                             new COMMANDSTEP("^~p\r", 0), 
                                             new COMMANDSTEP("^~R\r", 0), 
                                             new COMMANDSTEP("^~T\r", 0),
                                             new COMMANDSTEP("^~r\r", 100), 
                                             new COMMANDSTEP("^~R\r", 100), 
                                         };

                    _comm.Flush();
                    foreach (COMMANDSTEP cmd in commands)
                    {
                        Thread.Sleep(cmd.SleepTime);
                        if (!WriteString(cmd.Command))
                        {
                            throw new InvalidOperationException();
                        }
                    }
                    // 250 ms after the last command before the module's reply is awaited.
                    Thread.Sleep(250);
                    
                    // Allows up to 10 s for the module's reply after the restart.
                    string strResponse = ReadBlock(3,10000);
                    if (strResponse.Length != 3)
                    {
                        throw new Exception(String.Format("RebootGauge - module not responding reply={0}",strResponse));
                    }
                    else if (strResponse.StartsWith(kBL_PING_ACK) && strResponse.EndsWith(kBLPing))
                    {
                        // A 1000 ms read timeout for the pass-through check; it stays set after
                        // the method returns.
                        _comm.ReadTimeout = kdefaultWriteTimeout;
                        _comm.Write(kPassThruMode + kTerminator);
                        if (_comm.Read().Trim().Contains(kstrAPMPassTruMode))
                        {
                            bSuccess = true;
                            NLog.LogManager.GetCurrentClassLogger().Info("RebootGauge successful");
                        }
                    }
                    else
                    {
                        // A three-character reply in any other pattern is logged as an exception
                        // and gives false.
                        throw new Exception(String.Format("RebootGauge successful but module returned unexpected data reply={0}", strResponse));
                    }

                }
                catch (IOException ex)
                {
                    bSuccess = false;
                    throw ex;
                }
                catch (InvalidOperationException ex)
                {
                    bSuccess = false;
                }
                catch (Exception ex)
                {
                    sLogger.ErrorException(ex.Message, ex);
                    bSuccess = false;
                }
                finally
                {
                    _comm.EndTransaction();
                }

            }
            return bSuccess;
        }

        /// <summary>
        /// Unlocks the bootloader with the 32-byte password. It succeeds only when the module
        /// answers 0x90; IOException is rethrown and other failures give false.
        /// </summary>
        internal override bool SetPassword(int moduleNumber, byte[] aPassword)
        {
            bool success = true;
            try
            {
                if (!SyncBSL(moduleNumber))
                {
                    throw new InvalidOperationException();
                }

                byte[] bytesToSend;
                // The 0x24 length bytes are 36 = 4 + 32 password bytes, the same data-plus-4 rule
                // RxDataBlock computes.
                byte[] header = { 0x80, 0x10, 0x24, 0x24, 0x78, 0x78, 0x78, 0x78 };
                bytesToSend = new byte[header.Length + aPassword.Length];
                Array.Copy(header, 0, bytesToSend, 0, header.Length);
                Array.Copy(aPassword, 0, bytesToSend, header.Length, aPassword.Length);
                // 8 header bytes plus 32 password bytes make 40; the checksum brings the frame to
                // 42, and the carriage return makes 43.
                AddChecksum(ref bytesToSend);
                Array.Resize<byte>(ref bytesToSend, bytesToSend.Length + 1);
                bytesToSend[bytesToSend.Length - 1] = Convert.ToByte('\r');
                // The count byte in the prefix is 42, the frame without its carriage return.
                DirectWriteToModule(moduleNumber, new byte[] {Convert.ToByte('^'),Convert.ToByte('~'),Convert.ToByte('>'),Convert.ToByte(bytesToSend.Length-1)});
                if (!DirectWriteToModule(moduleNumber, bytesToSend))
                {
                    throw new InvalidOperationException();
                }
                // The ACK is read straight after the frame; the flush then discards anything that
                // follows it.
                if (_comm.ReadByte() != (byte)0x90 /*ACK*/)
                {
                    throw new InvalidOperationException();
                }
                _comm.Flush();
            }
            catch (IOException ex)
            {
                throw ex;
            }
            catch (InvalidOperationException ex)
            {
                success = false;
            }
            catch (Exception ex)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Writes aBytes to module flash at address through the bootloader, retrying as the comment
        /// below describes. Returns true only after the module answers 0x90.
        /// </summary>
        internal override bool RxDataBlock(int moduleNumber, int address, byte[] aBytes)
        {
            bool retVal = false;
            // Two tries in total. NAK, a timeout and any other exception each use up a try.
            int retries = 2;
            // Each pass resyncs before resending the whole frame, so a NAK or timeout starts over
            // cleanly.
            while (!retVal && retries > 0)
            {
            
            try
            {
                if (!SyncBSL(moduleNumber))
                {
                    throw new InvalidOperationException("SyncBSL failed");
                }
                // Header for 64 bytes at 0x1100: 0x80 0x12 0x00 0x44 0x00 0x11 0x40 0x00. The
                // length is 64 + 4 = 0x44 high byte first, and the address is low byte first.
                byte[] bytesToSend = { 0x80, 0x12,
                                         (byte)(((aBytes.Length + 4) >> 8) & 0xff),
                                         (byte)((aBytes.Length + 4) & 0xff),
                                         (byte)(address & 0xff),
                                         (byte)((address >> 8) & 0xff),
                                         (byte)(aBytes.Length),
                                         0 };
                int iBufferOffset = bytesToSend.Length;


                // The data follows the 8-byte header, making 72 bytes for a 64-byte block before
                // the checksum.
                Array.Resize<byte>(ref bytesToSend, bytesToSend.Length + aBytes.Length);
                Array.Copy(aBytes, 0, bytesToSend, iBufferOffset, aBytes.Length);
                // Checksum makes 74 bytes and the carriage return 75. The prefix count is 74.
                AddChecksum(ref bytesToSend);
                Array.Resize<byte>(ref bytesToSend, bytesToSend.Length + 1);
                bytesToSend[bytesToSend.Length - 1] = Convert.ToByte('\r');
                DirectWriteToModule(moduleNumber, new byte[] { Convert.ToByte('^'), Convert.ToByte('~'), Convert.ToByte('>'), Convert.ToByte(bytesToSend.Length - 1) });
                if (!DirectWriteToModule(moduleNumber, bytesToSend))
                {
                    throw new InvalidOperationException("DirectWriteToModule failed");
                }
                try
                {
                    // One reply byte decides the try.
                    byte res = _comm.ReadByte();
                    if (res == 0x90 /*ACK*/)
                    {
                        retVal = true;
                    }
                    else if (res == 0xA0 /*NAK*/)
                    {
                        throw new NAKException("RxDataBlock - NAK");
                    }
                    else
                    {
                        throw new InvalidOperationException(String.Format("RxDataBlock - {0}", res.ToString("X2")));
                    }
                }
                catch (NAKException ex)
                {
                    retries--;
                    System.Diagnostics.Trace.TraceError("NAK");
                }
                catch (TimeoutException ex)
                {
                    retries--;
                }
            }
            catch (InvalidOperationException ex)
            {
                System.Diagnostics.Trace.TraceError(String.Format("{0} - address = {1}", ex.Message, address.ToString("X4")));
                retries--;
            }
            catch (Exception ex)
            {
                retries--;
            }
            }
            return retVal;

        }

        /// <summary>
        /// Erases, in order, 0xFE00, 0xF800, 0xFA00 and 0xFC00, then every 512-byte segment from
        /// 0x1200 below 0xF400. The segments at 0xF400 and 0xF600, the calibration range, are never
        /// erased. IOException is rethrown, and any other failure gives false.
        /// </summary>
        bool EraseAppCode(int moduleNumber)
        {
            bool success = true;
            try
            {
                // The first failing segment stops the erase and makes the result false.
                if(!EraseSegment(moduleNumber, 0xFE00))
                {
                    throw new InvalidOperationException();
                }
                _fwProgressCounter++;
                // Each finished segment adds about 0.159%; after the 4 fixed segments and the 113
                // looped ones, 117 in all, progress is about 18.6%.
                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0.15873016f * _fwProgressCounter, moduleNumber,
                        FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                        FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase, String.Empty,
                        String.Empty));
                if (!EraseSegment(moduleNumber, XPm_BL_START))
                {
                    throw new InvalidOperationException();
                }
                _fwProgressCounter++;
                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0.15873016f * _fwProgressCounter, moduleNumber,
                        FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                        FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase, String.Empty,
                        String.Empty));
                if (!EraseSegment(moduleNumber, 0xFA00))
                    {
                    throw new InvalidOperationException();
                }
                _fwProgressCounter++;
                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0.15873016f * _fwProgressCounter, moduleNumber,
                        FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                        FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase, String.Empty,
                        String.Empty));
                if (!EraseSegment(moduleNumber, 0xFC00))
                {
                    throw new InvalidOperationException();
                }
                _fwProgressCounter++;
                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0.15873016f * _fwProgressCounter, moduleNumber,
                        FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                        FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase, String.Empty,
                        String.Empty));
                
                // (0xF400 - 0x1200) / 512 = 113 segments, the last at 0xF200.
                for (ushort i = 0x1200; i < XPm_CAL_DATA_START; i += 512)
                {
                    if (!EraseSegment(moduleNumber, i))
                    {
                        throw new InvalidOperationException();
                    }
                    _fwProgressCounter++;
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0.15873016f * _fwProgressCounter, moduleNumber,
                            FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase, String.Empty,
                            String.Empty));
                }

                if (!EraseSegment(moduleNumber, XPm_FLASH_START_ADDRESS))
                {
                    _fwProgressCounter++;
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0.15873016f * _fwProgressCounter, moduleNumber,
                            FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase, String.Empty,
                            String.Empty));
                    if(!EraseCheck(moduleNumber, XPm_FLASH_START_ADDRESS, 0xff) )
                    {
                        throw new InvalidOperationException();
                    }
                    _fwProgressCounter++;
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0.15873016f * _fwProgressCounter, moduleNumber,
                            FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase, String.Empty,
                            String.Empty));

                }

            }
            catch (IOException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Erases the segment holding address, after a sync. Only a 0x90 reply counts as success,
        /// and every failure gives false.
        /// </summary>
        bool EraseSegment(int moduleNumber, UInt16 address)
        {
            bool success = true;
            try
            {
                if (!SyncBSL(moduleNumber))
                {
                    throw new InvalidOperationException();
                }

                // Frame: header 0x80, command 0x16, two length bytes 0x04, the address low byte
                // first, then 0x02 and 0xA5.
                byte[] bytesToSend =
                    {
                        0x80,
                        0x16,
                        0x04,
                        0x04,
                        (byte) (address & 0xff),
                        (byte) ((address >> 8) & 0xff),
                        0x02,
                        0xA5
                    };

                // Checksum makes 10 bytes and the carriage return 11; the prefix count is 10.
                AddChecksum(ref bytesToSend);
                Array.Resize<byte>(ref bytesToSend, bytesToSend.Length + 1);
                bytesToSend[bytesToSend.Length - 1] = Convert.ToByte('\r');
                // The prefix's own write result is not checked; only the frame write below
                // decides.
                DirectWriteToModule(moduleNumber, new byte[] { Convert.ToByte('^'), Convert.ToByte('~'), Convert.ToByte('>'), Convert.ToByte(bytesToSend.Length - 1) });
                if (!DirectWriteToModule(moduleNumber, bytesToSend))
                {
                    throw new InvalidOperationException();
                }
                bool acked = false;
                // Up to 10 reads, because erasing can outlast a read timeout. Only timeouts lead
                // to another read; a byte other than ACK ends the wait at once.
                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        byte res = _comm.ReadByte();
                        if (res == 0x0a)
                        {
                            res = _comm.ReadByte();
                        }
                        // Only ACK ends the wait with success. NAK or any other byte fails the
                        // erase.
                        if (res == 0x90 /*ACK*/)
                        {
                            acked = true;
                            break;
                        }
                        throw new InvalidOperationException();
                        
                    }
                    catch (TimeoutException ex)
                    {
                        Trace.TraceError(String.Format("EraseSegment timeout {0}", i));
                    }
                }
                if (!acked)
                {
                    throw new InvalidOperationException();
                }
                
               
            }
            catch (Exception ex)
            {
                success = false;
            }
            
            return success;
        }

        /// <summary>
        /// Asks the bootloader to check a range starting at address. Success requires a 0x90 reply.
        /// </summary>
        bool EraseCheck(int moduleNumber, UInt16 address, UInt16 numBytes)
        {
            bool success = true;

            try
            {
                if (!SyncBSL(moduleNumber))
                {
                    throw new InvalidOperationException();
                }
                // The last two bytes carry numBytes + 4, high byte first; EraseAppCode's 0xFF
                // gives 0x01, 0x03.
                byte[] bytesToSend =
                    {
                        0x80,
                        0x1C,
                        0x04,
                        0x04,
                        (byte) (address & 0xff),
                        (byte) ((address >> 8) & 0xff),
                        (byte)(((numBytes+4) >> 8) &0xff),
                        (byte)((numBytes + 4) &0xff)
                    
                    };

                AddChecksum(ref bytesToSend);
                if (!DirectWriteToModule(moduleNumber, bytesToSend))
                {
                    throw new InvalidOperationException();
                }
                // Only an exact 0x90 reply counts as success.
                if (_comm.ReadByte() != 0x90 /*ACK*/)
                {
                    throw new InvalidOperationException();
                }
            }
            catch (Exception ex)
            {
                success = false;
            }

            return success;

        }

        /// <summary>
        /// Programs the module image in 64-byte blocks from 0x1100 up to MaxAddress, skipping the
        /// calibration range and blocks of only 0xFF. IOException is rethrown; any other failure
        /// gives false.
        /// </summary>
        bool ProgramAppCode(int moduleNumber, HEXFileReader hexReader, string firmwareVersion)
        {
            bool success = true;
            int size = 0;
            try
            {
                // i is changed inside the body when the calibration range is reached, and the
                // loop's own += 64 still applies after that.
                for (int i = XPm_FLASH_START_ADDRESS; i < hexReader.MaxAddress; i += kBL_PROGRAM_BLOCK_SIZE)
                    {
                    _fwProgressCounter++;
                    // Progress runs from 20% to 100% in proportion to bytes actually sent against
                    // LoadedBytes. It is raised before the skip checks, so skipped blocks also
                    // report.
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 20.0f+(size * 80.0f / hexReader.LoadedBytes), moduleNumber,
                        FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                        FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, firmwareVersion,
                        String.Empty));

                    // Addresses inside the calibration range are never programmed.
                    if (i >= XPm_CAL_DATA_START && i < XPm_BL_START)
                    {
                        i = XPm_BL_START;
                        continue;
                    }
                    // A block of only 0xFF is not sent and does not count toward size.
                    byte[] bytes = hexReader.GetBytes(i, kBL_PROGRAM_BLOCK_SIZE);
                    bool allFF = true;
                    foreach (byte b in bytes)
                    {
                        if (b != 0xff)
                        {
                            allFF = false;
                            break;
                        }
                    }
                    // Such blocks are left as they are in flash.
                    if (allFF)
                        continue;
                    // A block that fails RxDataBlock's two tries gets one more call after 300 ms,
                    // so up to four sends in total before the update fails.
                    if (!RxDataBlock(moduleNumber, i, bytes))
                        {
                        System.Threading.Thread.Sleep(300);
                        if (!RxDataBlock(moduleNumber, i, bytes))
                            {
                            throw new InvalidOperationException();
                            }
                        }
                    // Counts only bytes actually written, for the progress formula above.
                    size += bytes.Length;
                    }

            }
            catch (IOException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                success = false;
            }


            return success;
        }
        #endregion

        #region Sub Class
        /// <summary>
        /// UpdateModuleFirmware rethrows this exception unchanged, and UpdateFirmwareThread reports
        /// it as FailedResetBSL for module index 1.
        /// </summary>
        public class ResetBSLException : Exception
        {
            public ResetBSLException() : base()
        {
            }
            public ResetBSLException(string msg) : base(msg)
            {

            }
        }
        /// <summary>
        /// Thrown by UpdateModuleFirmware when InvokeBSL returns false; UpdateFirmwareThread
        /// reports it as FailedInvokeBSL for module index 1.
        /// </summary>
        public class InvokeBSLException : Exception
        {
            public InvokeBSLException()
                : base()
            {
            }
            public InvokeBSLException(string msg)
                : base(msg)
            {

            }
        }
        /// <summary>
        /// One entry of a timed command series: the text to send and the milliseconds slept before
        /// sending it.
        /// </summary>
        struct COMMANDSTEP
        {
            public string Command;
            public int SleepTime;
            /// <summary>
            /// InvokeBSL and ResetBSL build their command lists from these pairs.
            /// </summary>
            public COMMANDSTEP(string command, int sleepTime)
            {
                this.Command = command;
                this.SleepTime = sleepTime;
            }

        }

        /// <summary>
        /// Thrown and caught inside RxDataBlock, so a 0xA0 reply uses up one retry instead of
        /// ending the write.
        /// </summary>
        class NAKException : Exception
        {
            public NAKException(string message)
                : base(message)
            {

            }
        }
        #endregion
    }
}
