using System;
using System.Globalization;
using System.Threading;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Common;
using GarvoNia.Common.Communication;
using GarvoNia.Modules;
using GarvoNia.Modules.nVisionModules;

namespace GarvoNia.Chassis
{
    /// <summary>
    /// The nVision command set, reply layout, settings fields and identity members.
    ///
    /// Wire protocol (serial 8N1 at 115200, or the same bytes over CommTCP):
    /// * A command is ASCII text ended by kTerminator ("\r\n"). Several commands may share one line,
    ///   separated by ';'; the device answers each of them, in order, with one reply line.
    /// * Subsystems: a command whose first word holds a ':' (e.g. "MOD:SN? 1", "REC:RUNH? 0 BIN")
    ///   sets the subsystem; the commands after it on the same line without one stay in that
    ///   subsystem ("MOD:SN? 1;MODEL? 1;VER? 1" reads three module values). A leading ':' returns to
    ///   the root; the empty command ":" is answered with an empty ACK.
    /// * Arguments follow the command word after spaces. Numbers written to the device are decimal;
    ///   the "HEX" keyword marks hex data (upper-case, most significant digit first, floats as their
    ///   IEEE-754 bits in 8 digits, text as two digits per character).
    /// * Reply line: "&lt;data&gt;|&lt;code&gt;\r\n", where code is 8 hex digits. Bit 31 clear is an ACK (code &gt;= 0 as
    ///   an int) and data holds the value; bit 31 set is a NAK and the low 20 bits name the error:
    ///   0x10C unknown command, 0x10D missing or bad argument, 0x10E value or index out of range.
    ///   Example: "VER?" gives "R080014.02.00.00|00000000", an unknown "FOO?" gives "|8000010C".
    ///   Old firmware answers without the "|code" part; such a reply does not verify, reads as code
    ///   0 with the whole text as data.
    /// * Recording commands (kStartRecording, kStopRecording, kGetRecordingStatus) carry their state
    ///   in the code: REC_REPLY_HEADER, plus REC_REPLY_RECORDING or REC_REPLY_NOT_RECORDING, plus a
    ///   status: 0 ok, 0x112 erasing, 0x113 operation complete, 0x114 please wait, 0x115 memory full,
    ///   0x116 replace batteries (e.g. "|80401000" recording, "|80402115" refused: memory full).
    /// * Binary replies (commands ending in "BIN"): "BIN|", the payload, 0x10 0x03, then "|&lt;code&gt;\r\n".
    ///   In the payload 0x10 is an escape: 0x10 0x10 is a literal 0x10, 0x10 0x01 n v is n copies of
    ///   v (run-length, protocol 4 and later). A refused binary request gets a plain reply line.
    ///   REC:RUNH? r BIN returns the run header (SRunHeaderV2 from firmware 8, SRunHeaderV1 before),
    ///   then one SRunHeaderModuleV2 (SRunHeaderModule before firmware 4) per recorded module.
    ///   kReadRunDataFormatBIN returns one count byte n, then n little-endian floats.
    /// * Identity: VER? gives "R08MMMM.mm.bb.bb" (product 08, major, minor, two build parts; the
    ///   version getters each drop one last part, so ChassisBase.FirmwareVersion reads "R08MMMM.mm"),
    ///   SN? the 6-character serial number, MOD? the model ("NV..." or "NL..."), PING? gives "P".
    /// * "PROTOCOL! n" selects the reply protocol the host speaks; from 4 on binary replies may use
    ///   the run-length escape. "BAUD! n" / "BAUD?" set and read the serial rate.
    /// * Module commands ("MOD:" subsystem, slot n = 1 lower, 2 upper, 3 BARO) are listed in
    ///   ModulenVision and its subclasses ("MOD:SN? 1", "MOD:UserS! 2 HEX 3F800000", ...).
    /// * Module pass-through: "XSCD:SNSTOPC n" / "XSCD:SNSTOChassis n" switch module n's serial line
    ///   to the host and back; "XSCD:PASSX n len" (answered with an ACK line) is followed by len raw
    ///   bytes for the module, whose own answer comes back raw: a text line for its commands
    ///   ("?VEX\r", "?PWD\r", "md..."), or, once "XSCD:PAREVEN/RSTLOW/TCK.../RSTHIGH n" has started its
    ///   MSP430 bootstrap loader, 0x90 (ACK), 0xA0 (NAK) or a checksummed 0x80 data frame.
    /// </summary>
    public partial class ChassisnVision : ChassisBase
    {
        #region Protocol
        public const string kTerminator = "\r\n";
        public const string NewLine = kTerminator;

        // Identity and link
        private const string kReadSerialNumber = "SN?";
        private const string kReadVersion = "VER?";
        private const string kReadModel = "MOD?";
        private const string kReadModulesAvailable = "MODULES? HEX";     // hex slot mask, bit 0 = slot 1
        private const string kReadCPLDVersionHEX = "CPLD? HEX";          // 2 hex digits
        private const string kReadPing = "PING?";                        // "P"
        private const string kSetProtocolVersion2 = "PROTOCOL! 2";
        private const string kSetProtocolVersion3 = "PROTOCOL! 3";
        private const string kSetProtocolVersion4 = "PROTOCOL! 4";
        private const string kSetProtocolVersion5 = "PROTOCOL! 5";
        private const string kSetProtocolVersion6 = "PROTOCOL! 6";

        // Settings: reads answer in hex where the name says HEX, writes take " value" in decimal
        private const string kReadAdminPassword = "ADMINPWD? HEX";      // 8 hex digits
        private const string kWriteAdminPassword = "ADMINPWD!";
        private const string kReadScreenLockPassword = "LOCKPWD? HEX";  // 8 hex digits
        private const string kWriteScreenLockPassword = "LOCKPWD!";
        private const string kReadMessageStoreHEX = "MESG? HEX";        // text as hex pairs
        private const string kWriteMessageStoreHEX = "MESG! HEX";
        private const string kReadAutoshutoffTimeoutHEX = "AUTOOFF? HEX";   // seconds, 4 hex digits
        private const string kWriteAutoshutoffTimeout = "AUTOOFF!";
        private const string kReadBacklightTimeoutHEX = "BACKLIGHT? HEX";   // seconds, 4 hex digits
        private const string kWriteBacklightTimeout = "BACKLIGHT!";
        private const string kReadLoggingIntervalHEX = "LOGINTERVAL? HEX";  // milliseconds, 8 hex digits
        private const string kWriteLoggingInterval = "LOGINTERVAL!";
        private const string kReadRunTags = "RUNTAGS?";                 // tags separated by ',', '\' escapes
        private const string kWriteRunTagsFormat = "RUNTAGS! {0}";
        private const string kReadRunTagsEnabled = "RUNTAGSEN?";        // 0 or 1
        private const string kWriteRunTagsEnabledFormat = "RUNTAGSEN! {0}";
        private const string kReadRunTagListEnabled = "RUNTAGLISTEN?";  // 0 or 1
        private const string kWriteRunTagListEnabledFormat = "RUNTAGLISTEN! {0}";
        private const string kReadScreenListOrder = "SCREENORDER?";     // screen IDs as "01,0A,..."
        private const string kWriteScreenListOrder = "SCREENORDER!";
        private const string kReadScreenListEnabled = "SCREENS?";       // screen IDs as "01,0A,..."
        private const string kWriteScreenListEnabled = "SCREENS!";
        private const string kReadShowCustomStartup = "CUSTOMSTARTUP?"; // 0 or 1
        private const string kWriteShowCustomStartupScreen = "CUSTOMSTARTUP! {0}";
        private const string kReadShowScreenNumber = "SCREENNUM?";      // 0 or 1 (firmware 12.11 on)
        private const string kWriteShowScreenNumber = "SCREENNUM! {0}";
        private const string kReadCfgBitsHEX = "CFGBITS? HEX";          // 4 hex digits, bit 3 = show screen number
        private const string kWriteCfgBits = "CFGBITS!";
        private const string kReadIsScreenLockedHEX = "LOCKED? HEX";    // 2 hex digits
        private const string kWriteTimeFormatHEX = "TIME! HEX {0}";     // local seconds since 1970, 8 hex digits
        private const string kWriteTimezoneOffsetHEX = "TZ! HEX {0}";   // minutes west of UTC, 4 hex digits

        // Recording and runs
        private const string kReadIsRecordingHEX = "REC:RECORDING? HEX";    // 2 hex digits
        private const string kReadIsMemoryFullHEX = "REC:MEMFULL? HEX";     // 2 hex digits
        private const string kReadNumRunsHEX = "REC:RUNS? HEX";             // hex count
        private const string kReadRunDataFormatBIN = "REC:RUNDATA? {0} {1} {2} {3} BIN";   // run, module, first point, count
        private const string kStartRecording = "REC:START!";                // optional " HEX <tag as hex pairs>"
        private const string kStopRecording = "REC:STOP!";
        private const string kGetRecordingStatus = "REC:STATUS?";

        // At most this many points are asked for in one binary request; the count byte limits it to 255.
        private const int kMaxBINPoints = 128;
        private const int kMaxBINPointsV7_11 = 254;

        private const uint REC_REPLY_HEADER = 0x80400000;
        private const uint REC_REPLY_RECORDING = 0x1000;
        private const uint REC_REPLY_NOT_RECORDING = 0x2000;
        #endregion

        #region Property keys
        // Each key's value is its own name: the host reads them back by name from the PropBag.
        public const string PROPKEY_ADMIN_PASSWORD = "PROPKEY_ADMIN_PASSWORD";
        public const string PROPKEY_SCREENLOCK_PASSWORD = "PROPKEY_SCREENLOCK_PASSWORD";
        public const string PROPKEY_AUTOSHUTOFF_TIMEOUT = "PROPKEY_AUTOSHUTOFF_TIMEOUT";
        public const string PROPKEY_BACKLIGHT = "PROPKEY_BACKLIGHT";
        public const string PROPKEY_LOGGINGINTERVAL = "PROPKEY_LOGGINGINTERVAL";
        public const string PROPKEY_SERIAL_NUMBER = "PROPKEY_SERIAL_NUMBER";
        public const string PROPKEY_MODEL = "PROPKEY_MODEL";
        public const string PROPKEY_SCREENORDER = "PROPKEY_SCREENORDER";
        public const string PROPKEY_SCREENS_ENABLED = "PROPKEY_SCREENS_ENABLED";
        public const string PROPKEY_RUNTAGS = "PROPKEY_RUNTAGS";
        public const string PROPKEY_RUNTAGS_ENABLED = "PROPKEY_RUNTAGS_ENABLED";
        public const string PROPKEY_RUNTAGSLIST_ENABLED = "PROPKEY_RUNTAGSLIST_ENABLED";
        public const string PROPKEY_SHOWCUSTOM_STARTUPSCREEN = "PROPKEY_SHOWCUSTOM_STARTUPSCREEN";
        public const string PROPKEY_SHOWSCREEN_NUMBER = "PROPKEY_SHOWSCREEN_NUMBER";
        #endregion

        #region Fields
        private byte _CPLDVersion;
        private int _MemorySize;
        private int _MemoryUsed;
        private ChassisState _firmwareUpdateStartState = ChassisState.Unknown;
        private int _fwProgressCounter;
        private bool _isRecording;
        private bool _isScreenLocked;
        private bool _isMemoryFull;
        private Thread _monitorChassisThread;
        private bool _diagMode;

        private string _serialNumber
        {
            get { return PropBag.Contains(PROPKEY_SERIAL_NUMBER) ? (string)PropBag.GetCurrentValue(PROPKEY_SERIAL_NUMBER) : string.Empty; }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_SERIAL_NUMBER, false, value); }
        }

        private uint _adminPassword
        {
            get { return PropBag.Contains(PROPKEY_ADMIN_PASSWORD) ? (uint)PropBag.GetCurrentValue(PROPKEY_ADMIN_PASSWORD) : 0; }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropUInt32), PROPKEY_ADMIN_PASSWORD, false, value);
                this.OnPropertyChanged("HasChanges");
            }
        }

        private uint _screenLockPassword
        {
            get { return PropBag.Contains(PROPKEY_SCREENLOCK_PASSWORD) ? (uint)PropBag.GetCurrentValue(PROPKEY_SCREENLOCK_PASSWORD) : 0; }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropUInt32), PROPKEY_SCREENLOCK_PASSWORD, false, value);
                this.OnPropertyChanged("HasChanges");
            }
        }

        private TimeSpan _autoshutoffTimeout
        {
            get { return PropBag.Contains(PROPKEY_AUTOSHUTOFF_TIMEOUT) ? (TimeSpan)PropBag.GetCurrentValue(PROPKEY_AUTOSHUTOFF_TIMEOUT) : TimeSpan.Zero; }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropTimespan), PROPKEY_AUTOSHUTOFF_TIMEOUT, false, value);
                this.OnPropertyChanged("HasChanges");
            }
        }

        private TimeSpan _backlightTimeout
        {
            get { return PropBag.Contains(PROPKEY_BACKLIGHT) ? (TimeSpan)PropBag.GetCurrentValue(PROPKEY_BACKLIGHT) : TimeSpan.Zero; }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropTimespan), PROPKEY_BACKLIGHT, false, value);
                this.OnPropertyChanged("HasChanges");
            }
        }

        private TimeSpan _loggingInterval
        {
            get { return PropBag.Contains(PROPKEY_LOGGINGINTERVAL) ? (TimeSpan)PropBag.GetCurrentValue(PROPKEY_LOGGINGINTERVAL) : TimeSpan.Zero; }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropTimespan), PROPKEY_LOGGINGINTERVAL, false, value);
                this.OnPropertyChanged("HasChanges");
            }
        }
        #endregion

        #region Identity
        public override string SerialNumber
        {
            get { return _serialNumber; }
            internal set
            {
                _serialNumber = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.SerialNumber, value));
            }
        }

        public override string Model
        {
            get { return PropBag.Contains(PROPKEY_MODEL) ? (string)PropBag.GetCurrentValue(PROPKEY_MODEL) : string.Empty; }
            internal set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_MODEL, false, value);
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.Model, value));
            }
        }

        public override string ModelNameAndPosition
        {
            get { return Model; }
        }

        public override string MessageStore
        {
            get { return _messageStore; }
            set
            {
                _messageStore = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.MessageStore, value));
            }
        }

        /// <summary>
        /// Probes the link for an nVision (see GetStateWithVER). True when the device answered; state
        /// then tells whether it is an operational nVision or an unknown device.
        /// </summary>
        public static bool Identify(ref CommBase comm, out ChassisState state)
        {
            bool success = false;
            state = ChassisState.Unknown;
            GetStateWithVER(comm, ref state, ref success);
            return success;
        }

        public bool Equals(ChassisnVision chassis)
        {
            return base.Equals((object)chassis);
        }
        #endregion

        #region Reply verification
        public override bool VerifyResponse(string responseText, out int responseCode, out string responseData)
        {
            return s_VerifyResponse(responseText, out responseCode, out responseData);
        }

        /// <summary>
        /// Splits a reply line "data|XXXXXXXX" at its last '|'. True when the code is 8 hex digits;
        /// the code is then that value as an int (negative for a NAK). An empty reply gives false with
        /// int.MinValue; a reply without a code gives false, code 0 and the whole text as data.
        /// </summary>
        private static bool s_VerifyResponse(string responseText, out int responseCode, out string responseData)
        {
            responseCode = int.MinValue;
            responseData = string.Empty;
            string text = (responseText ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return false;
            }

            int separator = text.LastIndexOf('|');
            uint code;
            if (separator >= 0 && (text.Length - separator - 1) == 8 &&
                uint.TryParse(text.Substring(separator + 1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
            {
                responseCode = unchecked((int)code);
                responseData = text.Substring(0, separator);
                return true;
            }

            responseCode = 0;
            responseData = text;
            return false;
        }
        #endregion

        #region Settings
        public uint AdminPassword
        {
            get { return _adminPassword; }
            set
            {
                _adminPassword = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.AdminPassword, value));
            }
        }

        /// <summary>
        /// Set when the admin password was changed through the forgotten-password path; the host
        /// then writes without asking for the old one. Cleared once the device acknowledges it.
        /// </summary>
        public bool IsAdminPasswordReset { get; set; }

        public uint ScreenLockPassword
        {
            get { return _screenLockPassword; }
            set
            {
                _screenLockPassword = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.ScreenLockPassword, value));
            }
        }

        public TimeSpan AutoshutoffTimeout
        {
            get { return _autoshutoffTimeout; }
            set
            {
                _autoshutoffTimeout = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.AutoshutoffTimeout, value));
            }
        }

        public TimeSpan BacklightTimeout
        {
            get { return _backlightTimeout; }
            set
            {
                _backlightTimeout = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.BacklightTimeout, value));
            }
        }

        public TimeSpan LoggingInterval
        {
            get { return _loggingInterval; }
            set
            {
                _loggingInterval = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.LoggingInterval, value));
            }
        }

        /// <summary>
        /// Short text of a logging interval: seconds below a minute ("0.5 s", "10 s"), else mm:ss.
        /// </summary>
        public static string GetLoggingIntervalShortString(TimeSpan interval)
        {
            if (interval.TotalSeconds < 60)
            {
                return string.Format("{0:0.###} s", interval.TotalSeconds);
            }
            return string.Format("{0:D2}:{1:D2}", (int)interval.TotalMinutes, interval.Seconds);
        }
        #endregion

        #region Modules and runs
        /// <summary>
        /// The module in the given position (slot 1 lower, 2 upper, 3 BARO), or null.
        /// </summary>
        public ModulenVision GetModule(ModulenVision.ModulePosition position)
        {
            foreach (ModuleBase module in Modules)
            {
                ModulenVision nVisionModule = module as ModulenVision;
                if (nVisionModule != null && nVisionModule.Position == position)
                {
                    return nVisionModule;
                }
            }
            return null;
        }

        public event UploadRunsEventHandler UploadEvent;

        private void FireUploadEvent(UploadRunsEvent.UploadStatus status, int value)
        {
            try
            {
                UploadEvent?.Invoke(this, new UploadRunsEvent(status, value));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.Message);
            }
        }
        #endregion
    }
}
