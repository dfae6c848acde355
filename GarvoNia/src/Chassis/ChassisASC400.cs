/*
 * Drives an ASC-400 chassis on top of the SAM4S base class: it recognises the device from Windows
 * serial-port data, reads its identity with an "*IDN?" query, and switches it into its bootloader
 * before handing firmware updates to the base class. Identify decides the starting state, then
 * Connect opens the port and runs ReadSummary, which uses ReadIDN inside a Comm transaction.
 * UpdateFirmware sends BOOT_LOADER, drops _comm and polls WMI until the port disappears. Depending
 * on whether _comm is set again, it then either asks the user to reconnect the cable or starts the
 * base update thread and watches it. GetFirmwareInfo checks an image by reading three 16-byte
 * ASCII fields from fixed offsets.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GarvoNia;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Common;
using GarvoNia.Common.Communication;
using NLog;

namespace GarvoNia.Chassis
{
    public class ChassisASC400 : ChassisAtmelSAM4S
    {
        #region Public Enums
        /// <summary>
        /// Bit flags stored as uint. ReadIDN only ever sets OPTION_CODE_RUSSIAN, and only when the
        /// IDN reply carries the "-R" suffix after the model number.
        /// </summary>
        public enum OptionCodes : uint
        {
            OPTION_CODE_NONE = 0,
            OPTION_CODE_RUSSIAN = 1 << 0,

            ASC_OPTION_CODE_UNUSED_2 = 1 << 1, //The following option codes are reserved for future use and should not be set!!
            ASC_OPTION_CODE_UNUSED_3 = 1 << 2,
            ASC_OPTION_CODE_UNUSED_4 = 1 << 3,
            ASC_OPTION_CODE_UNUSED_5 = 1 << 4,

            /// <summary>
            /// The 1u literal is required: 1 &lt;&lt; 31 as an int is negative and would not
            /// convert to the uint underlying type.
            /// </summary>
            ASC_OPTION_CODE_UNUSED_32 = 1u << 31,
        };
        #endregion

        #region Constructors
        public ChassisASC400()
        {
        }

        public ChassisASC400(ref CommBase comm)
            : base(ref comm)
        {
        }

        /// <summary>
        /// Used once the firmware state is known: it sets the line terminator and timeout, clears
        /// pending edits, and then raises a blanket property-changed event.
        /// </summary>
        public ChassisASC400(ref CommBase comm, ChassisState fwState)
            : base(ref comm, fwState)
        {
            // Replies are read up to a bare carriage return, the same terminator that
            // UpdateFirmware appends to BOOT_LOADER.
            comm.NewLine = "\r";
            // This 1000 ms default is lowered to 250 ms only while ReadIDN runs its query.
            comm.ReadTimeout = 1000;
            ClearChanges();
            // Prop.Any with a null value tells listeners to refresh every property.
            OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.Any, null));
        }
        #endregion

        #region Public Static Functions
        /// <summary>
        /// Checks WMI first, without talking to the device. A port whose Name and PNPDeviceID both
        /// match the ASC patterns is treated as Operational at once. Any other port falls back to
        /// the SAM4S identification, which sets state itself. An identified port is then opened,
        /// and a failed open reports Locked while still returning true.
        /// </summary>
        public static bool Identify(ref CommBase comm, out ChassisState state)
        {
            // The port name sits inside a double-quoted WQL literal, so EscapeWql escapes it
            // first.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT Name, PNPDeviceID FROM Win32_SerialPort WHERE DeviceID = \"" + EscapeWql(comm.PortName) + "\"");

            // Only the first row returned is considered. With no rows, FirstOrDefault yields false
            // and the code falls back to the SAM4S check.
            bool bASCIdentified = (from queryObj in searcher.Get().Cast<ManagementBaseObject>()
                                   select s_regASCCOMName.IsMatch((string)queryObj["Name"]) && s_regASCVIDPID.IsMatch((string)queryObj["PNPDeviceID"])).FirstOrDefault();

            if (bASCIdentified)
                state = ChassisState.Operational;
            else
                bASCIdentified = ChassisAtmelSAM4S.Identify(ref comm, out state);

            if (bASCIdentified && !comm.IsOpen)
                if (!comm.Open())
                    state = ChassisState.Locked;

            return bASCIdentified;
        }
        #endregion

        #region Public Member Functions
        /// <summary>
        /// In the Operational state this queries the device and accepts the reply only when the
        /// parsed product equals ProductID. A reply such as "ASC-300" maps to Atmel_EmbeddedInASC,
        /// so it leaves the properties untouched and returns false. In any other state it defers to
        /// the base reading.
        /// </summary>
        public override bool ReadSummary()
        {
            bool bContinue = false;

            if (ChassisState.Operational == this.State)
            {
                // Remembers whether this call opened the port, so the finally block closes it only
                // in that case and leaves a caller's open connection as it was.
                bool bOpenedComm = !Comm.IsOpen;
                if (bOpenedComm)
                    Comm.Open();
                try
                {
                    ProductIDs productID;
                    string serialNumber, firmwareVersion;
                    OptionCodes optionCode;

                    if (ReadIDN(out productID, out serialNumber, out firmwareVersion, out optionCode))
                    {
                        if (productID == ProductID)
                        {
                            this.SerialNumber = serialNumber;
                            this.FirmwareVersion = "   " + firmwareVersion;
                            this.OptionCode = optionCode;
                            bContinue = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger().ErrorException(e.Message, e);
                    bContinue = false;
                }
                finally
                {
                    if (bOpenedComm && Comm.IsOpen)
                        Comm.Close();
                }
            }
            else
            {
                // The serial number is set to an empty string rather than null, so the
                // SerialNumber getter returns "" instead of "Scanning...".
                bContinue = base.ReadSummary();
                SerialNumber = "";
                OptionCode = OptionCodes.OPTION_CODE_NONE;
            }
            return bContinue;
        }

        /// <summary>
        /// All outputs get their defaults first, so a failed query yields UnknownModule and empty
        /// strings. It makes up to three attempts, and each one flushes stale input, sends "*IDN?",
        /// reads one reply and matches it.
        /// </summary>
        private bool ReadIDN(out GarvoNia.Chassis.Common.ProductIDs productID, out string serialNumber, out string firmwareVersion, out OptionCodes optionCode)
        {
            bool bRet = false;

            int lastTimeout = Comm.ReadTimeout;
            Comm.ReadTimeout = 250;
            optionCode = OptionCodes.OPTION_CODE_NONE;
            serialNumber = string.Empty;
            productID = ProductIDs.UnknownModule;
            firmwareVersion = string.Empty;

            if (Comm.BeginTransaction())
            {
                try
                {
                    // The loop stops at the first matching reply. An exception in any attempt ends
                    // all retries through the catch.
                    for (int retries = 0; retries < 3 && !bRet; retries++)
                    {
                        Comm.Flush();
                        Comm.WriteLine("*IDN?");
                        string strResponse = Comm.Read();
                        Match match = s_regASCIDNString.Match(strResponse);
                        if (match.Success)
                        {
                            // Example: the reply "ZALMERIO, ASC-400-R, 1234-5678, 2.04" gives
                            // group 3 "400", group 5 "R", group 6 "1234-5678" and groups 8 and 9
                            // "2" and "04". That yields ZalmerioASC400, the Russian option, serial
                            // "1234-5678" and firmware "2.04".
                            productID = (match.Groups[3].Value == "400") ? ProductIDs.ZalmerioASC400 : ProductIDs.Atmel_EmbeddedInASC;
                            serialNumber = match.Groups[6].Value;
                            firmwareVersion = match.Groups[8].Value + "." + match.Groups[9].Value;

                            // check r option (match.Groups[5].Value)
                            if (match.Groups[5].Value == "R")
                                optionCode = OptionCodes.OPTION_CODE_RUSSIAN;

                            bRet = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger().ErrorException(e.Message, e);
                }
                finally
                {
                    // Runs only after BeginTransaction succeeded, so each transaction that was
                    // started is ended and the caller's timeout is put back.
                    Comm.EndTransaction();
                    Comm.ReadTimeout = lastTimeout;
                }
            }

            return bRet;
        }

        /// <summary>
        /// The summary is read only if the port opened, and details only if everything so far
        /// succeeded; the ReadDetails result is not used. Connected follows the port's open state,
        /// not bRet, so it can be true even when the summary failed.
        /// </summary>
        public override bool Connect(bool bReadSummary, bool bReadDetails)
        {
            bool bRet = Comm.Open();
            if (bRet && bReadSummary)
                bRet &= ReadSummary();

            if (bRet && bReadDetails)
                ReadDetails();

            Connected = Comm.IsOpen;
            return bRet;
        }

        /// <summary>
        /// Throws unless FirmwareUpdateAllowed passes. Otherwise it reports Starting before
        /// anything is sent to the device.
        /// </summary>
        public override Thread UpdateFirmware()
        {
            Thread thread = null;
            if (!FirmwareUpdateAllowed()) throw new InvalidOperationException("Firmware updating is not allowed");
            else FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 1.0f, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.Starting, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, string.Empty));

            if (ChassisState.Operational == State)
            {
                try
                {
                    string strPortName = Comm.PortName;
                    ManagementObjectSearcher searcher;
                    // Makes up to three attempts. Each sends BOOT_LOADER, closes and drops the
                    // connection, waits, and then asks WMI whether the port still exists. If the
                    // port is still there, the loop retries after 100 ms; once it is gone, the
                    // loop ends.
                    for (int i = 0; i < 3; i++)
                    {
                        if (!Comm.IsOpen)
                            Comm.Open();
                        Comm.Write("BOOT_LOADER\r");
                        Comm.Close();
                        _comm = null;
                        // Example: firmware 2.4 or 3.0 waits 3000 ms, while 2.3 or 1.9 waits 500
                        // ms.
                        Thread.Sleep((this.FirmwareVersionMajor > 2 || (this.FirmwareVersionMajor == 2 && this.FirmwareVersionMinor >= 4)) ? 3000 : 500);
                        searcher = new ManagementObjectSearcher(@"root\cimv2", string.Format("SELECT DeviceID FROM Win32_SerialPort WHERE DeviceID=\"{0}\"", EscapeWql(strPortName)));
                        if (searcher.Get().Count > 0)
                            Thread.Sleep(100);
                        else
                        {
                            _comm = null;
                            Thread.Sleep(500);
                            break;
                        }
                    }
                    searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT DeviceID, PNPDeviceID FROM Win32_SerialPort");
                    if (searcher.Get().Count > 0)
                    {
                        foreach (ManagementBaseObject mos in searcher.Get())
                        {
                            if (RegEx_AtmelVIDPID.IsMatch((string)mos["PNPDeviceID"]))
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Which path runs depends only on whether _comm is non-null again at this
                    // point. If it is, the port is reopened: a failed open marks the chassis
                    // ProgramCorrupt and reports Failed, and a successful open starts the base
                    // update thread. If it is null, NeedsReset is reported and no thread is
                    // returned.
                    if (_comm != null)
                    {
                        // User needs to restart before being able to reconnect
                        if (!Comm.Open())
                        {
                            State = ChassisState.ProgramCorrupt;
                            FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 1.0f, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.Failed, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Disconnect, string.Empty, "Please disconnect and reconnect the USB Cable to the ASC-400."));
                        }
                        else
                            thread = base.UpdateFirmware();
                    }
                    else
                        FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 1.0f, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.NeedsReset, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Disconnect, string.Empty, "Please disconnect and reconnect the USB Cable to the ASC-400."));
                }
            }
            else
                thread = base.UpdateFirmware();

            // A thread exists only when base.UpdateFirmware was reached; the NeedsReset and Failed
            // paths return null.
            if (thread != null)
                WaitForBaseToFinishAsync(thread);
            return thread;
        }

        /// <summary>
        /// Returns at once. A background task waits up to 30 s for the update thread, and only if
        /// the thread finishes in time does it close and drop _comm and report Success with a Reset
        /// operation. On timeout this method reports nothing.
        /// </summary>
        private void WaitForBaseToFinishAsync(Thread thread)
        {
            Task.Factory.StartNew(() =>
            {
                if (thread.Join(30000))
                {
                    if (_comm != null && _comm.IsOpen)
                        _comm.Close();
                    _comm = null;
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 1.0f, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.Success, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset, string.Empty, "Firmware update successful"));
                }
            });
        }
        #endregion

        #region Public Properties
        public override Image Image
        {
            // Shows the broken icon while the chassis is in the ProgramCorrupt state.
            get { return State == ChassisState.ProgramCorrupt ? GarvoNia.Chassis.Common.Properties.Resources.ASC400_48_Broken : GarvoNia.Chassis.Common.Properties.Resources.ASC400_48; }
        }

        public override string SerialNumber
        {
            // A null backing field means no summary has set it yet.
            get { return _serialNumber == null ? "Scanning..." : _serialNumber; }
            // Besides storing the value, the setter mirrors it into the property bag under
            // PROPKEY_SERIAL_NUMBER. It then raises both the specific change event and a
            // HasChanges notification.
            internal set
            {
                _serialNumber = value;
                PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_SERIAL_NUMBER, false, value);
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.SerialNumber, value));
                OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// Not available for this chassis; any caller reading this gets NotSupportedException.
        /// </summary>
        public override string ModelNameAndPosition
        {
            get { throw new NotSupportedException(); }
        }

        public override string Model
        {
            get
            {
                return "ASC400";
            }
            internal set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Both accessors throw, so this chassis has no message store.
        /// </summary>
        public override string MessageStore
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// A ProgramCorrupt chassis may always be updated. Otherwise the firmware must be 0.48 or
        /// later: 0.47 gives false, while 0.48 and 1.0 give true.
        /// </summary>
        public override bool FirmwareUpdateAllowed()
        {
            return State == ChassisState.ProgramCorrupt || FirmwareVersionMajor >= 1 || (FirmwareVersionMajor == 0 && FirmwareVersionMinor >= 48);
        }
        #endregion

        #region Internal Member Functions
        /// <summary>
        /// This method and the other module-level overrides below (BSL, password, data blocks) all
        /// throw NotSupportedException for this chassis.
        /// </summary>
        internal override void SensorToPC(int moduleNumber)
        {
            throw new NotSupportedException();
        }

        internal override void SensorToChassis(int moduleNumber)
        {
            throw new NotSupportedException();
        }

        internal override bool InvokeBSL(int moduleNumber)
        {
            throw new NotSupportedException();
        }

        internal override bool ResetBSL(int moduleNumber)
        {
            throw new NotSupportedException();
        }

        internal override bool SetPassword(int moduleNumber, byte[] password)
        {
            throw new NotSupportedException();
        }

        internal override bool RxDataBlock(int moduleNumber, int address, byte[] aBytes)
        {
            throw new NotSupportedException();
        }

        internal override bool TxDataBlock(int moduleNumber, int address, ref byte[] receiveBuf)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region Internal Properties
        /// <summary>
        /// ReadSummary accepts an IDN reply only when it parses to this value.
        /// </summary>
        public override ProductIDs ProductID
        {
            get { return ProductIDs.ZalmerioASC400; }
        }
        #endregion

        #region Private Member Functions
        /// <summary>
        /// Expects the version, architecture and model as consecutive 16-byte NUL-padded ASCII
        /// fields starting at byte 208. Any failed check is logged and returns null. ProductID
        /// stays Invalid until every check has passed.
        /// </summary>
        internal override FirmwareManager.FirmwareFileInfo GetFirmwareInfo(Stream streamFirmware)
        {
            FirmwareManager.FirmwareFileInfo fileInfo = new FirmwareManager.FirmwareFileInfo(ProductIDs.Invalid, 0, 0);

            try
            {
                // A stream already past offset 208 must move back, which is impossible when it
                // cannot seek.
                if (streamFirmware.Position > kVersionOffset && !streamFirmware.CanSeek)
                    throw new ArgumentException("Cannot read the necessary information from the stream", "streamFirmware");

                if (streamFirmware.Position > kVersionOffset)
                    streamFirmware.Seek(kVersionOffset, SeekOrigin.Begin);
                // When the stream is before the offset, the gap is read and discarded. For
                // example, position 0 reads 208 bytes, while a position of 208 reads none.
                byte[] bytes = new byte[kVersionOffset - streamFirmware.Position];
                streamFirmware.Read(bytes, 0, bytes.Length);

                bytes = new byte[16];
                if (streamFirmware.Read(bytes, 0, bytes.Length) != bytes.Length)
                    throw new InvalidDataException("Stream is not long enough to contain valid firmware");
                // Example: "2.04" followed by twelve NULs becomes the five bytes "2.04\0". The
                // regexes are unanchored, so the kept NUL does not affect matching.
                StripTrailingZeros(ref bytes);
                // Both digit groups may be empty, so a bare "." still matches here and is then
                // rejected by int.TryParse.
                Match match = s_RegFirmwareVersion.Match(Encoding.ASCII.GetString(bytes));
                if (!match.Success)
                    throw new InvalidDataException("Couldn't find firmware version at expected location");
                
                var major = 0;
                if (!int.TryParse(match.Groups[1].Value, out major))
                    throw new InvalidDataException("Couldn't parse major firmware version");
                fileInfo.MajorVersion = major;
                var minor = 0;
                if (!int.TryParse(match.Groups[2].Value, out minor))
                    throw new InvalidDataException("Couldn't parse minor firmware version");
                fileInfo.MinorVersion = minor;

                fileInfo.Debug = false;

                bytes = new byte[16];
                if (streamFirmware.Read(bytes, 0, bytes.Length) != bytes.Length)
                    throw new InvalidDataException("Not a valid ASC-400 firmware stream");
                StripTrailingZeros(ref bytes);
                // The architecture field only needs to contain "SAM4S" somewhere, in any case.
                if (!s_RegASCArch.IsMatch(Encoding.ASCII.GetString(bytes)))
                    throw new InvalidDataException("Not a valid architecture for an ASC-400");

                bytes = new byte[16];
                if (streamFirmware.Read(bytes, 0, bytes.Length) != bytes.Length)
                    throw new InvalidDataException("Not a valid ASC400 firmware stream");
                StripTrailingZeros(ref bytes);
                // Accepts "ASC400" or "ASC-400" anywhere in the model field, in any case.
                if (!s_RegASCModel.IsMatch(Encoding.ASCII.GetString(bytes)))
                    throw new InvalidDataException("Not a valid model fro an ASC-400");

                fileInfo.ProductID = ProductIDs.ZalmerioASC400;
            }
            catch (Exception e)
            {
                LogManager.GetCurrentClassLogger().ErrorException(e.Message, e);
                fileInfo = null;
            }
            return fileInfo;
        }

        /// <summary>
        /// Cuts the array just after the first NUL, keeping that NUL as the last byte. An array
        /// with no NUL is left unchanged.
        /// </summary>
        private void StripTrailingZeros(ref byte[] bytes)
        {
            for (int x = 0; x < bytes.Length; x++)
            {
                if (bytes[x] == 0)
                {
                    Array.Resize(ref bytes, x + 1);
                    break;
                }
            }
        }

        /// <summary>
        /// Valid only when the image parses and identifies itself as an ASC-400. Any parse failure
        /// gives null and therefore false.
        /// </summary>
        internal override bool IsValidFirmware(string strFirmware)
        {
            FirmwareManager.FirmwareFileInfo fileInfo = GetFirmwareInfo(strFirmware);
            return fileInfo != null && fileInfo.ProductID == GarvoNia.Chassis.Common.ProductIDs.ZalmerioASC400;
        }

        /// <summary>
        /// Doubles backslashes and escapes double quotes so the value can sit inside a quoted WQL
        /// string. "COM3" passes through unchanged, and null stays null.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
        #endregion

        #region Private Static Members
        private static readonly Regex s_RegASCArch = new Regex(@"SAM4S(\d*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex s_RegASCModel = new Regex(@"ASC-?400", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The leading \s* skips padding. Group 1 is the major version and group 2 the minor
        /// version.
        /// </summary>
        private static readonly Regex s_RegFirmwareVersion = new Regex(@"\s*(\d*)\.(\d*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <remarks><para>Code for match groups:</para>
        ///     <para>1:  company>?</para>
        ///     <para>2:  ASC</para>
        ///     <para>3:  number (400)</para>
        ///     <para>4:  optional number on must be 1</para>
        ///     <para>5:  optional language</para>
        ///     <para>6:  serial number</para>
        ///     <para>7:  optional calibration memory set number</para>
        ///     <para>8:  Firmware Version Major</para>
        ///     <para>9:  Firmware Version Minor</para>
        /// </remarks>
        private static readonly Regex s_regASCIDNString = new Regex(@"(AMETEK|ZALMERIO),\s*(ASC)-(\d*)(?:-(1))?(?:-(R))?,\s*([0-9\-]*)(?:/(\d*))?,\s*(\d*)\.(\d*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Requires the vendor name, "signal" and "calibrator" to appear in that order in the
        /// port's Name, in any case.
        /// </summary>
        private static readonly Regex s_regASCCOMName = new Regex(@".*(?:AMETEK|ZALMERIO).*(?:signal).*(?:calibrator)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The ".?" allows one separator, so "USB\VID_1FA2&amp;PID_2400\..." matches.
        /// </summary>
        private static readonly Regex s_regASCVIDPID = new Regex(@"VID.?1FA2.*PID.?2400", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A public copy of the same VID/PID pattern, available to code outside this class.
        /// </summary>
        public static readonly Regex RegAmetek_ASC400_VIDPID = new Regex(@"VID.?1FA2.*PID.?2400", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        #endregion

        #region Private Members
        /// <summary>
        /// Set only by ReadSummary: a successful IDN read supplies the parsed value, and a
        /// non-operational read resets it to none.
        /// </summary>
        public OptionCodes OptionCode
        {
            get { return _optionCode; }
            private set { _optionCode = value; }
        }

        private string _serialNumber;
        private OptionCodes _optionCode = OptionCodes.OPTION_CODE_NONE;
        #endregion

        #region Object Overrides
        /// <summary>
        /// Example output: "COM5 - ASC400".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} - {1}", PortName, Model);
        }
        #endregion Object Overrides

        public const string PROPKEY_SERIAL_NUMBER = "PROPKEY_SERIAL_NUMBER";

        /// <summary>
        /// Start of the version field in a firmware image; the architecture and model fields follow
        /// at 224 and 240.
        /// </summary>
        private const uint kVersionOffset = 208;
        private const uint kArchOffset = 208 + (1 * 16);
        private const uint kModelOffset = 208 + (2 * 16);
    }
}
