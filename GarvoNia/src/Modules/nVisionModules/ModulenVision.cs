/*
 * Drives one module slot on a chassis that speaks one of three text protocols, chosen by the exact
 * runtime type of the chassis object: nVision (commands prefixed with MOD:, answered with the
 * echoed command, a hex status code and data), the calibration fixture (asterisk-prefixed codes
 * ending in a carriage return) and the APM fixture (reached through a pass-through mode). Identify
 * probes a slot before any module object exists. ReadSummary and ReadDetails send batches of
 * queries through the chassis and decode the replies into fields and PropBag properties.
 * WriteChanges sends back only properties whose current value differs from the last written one. A
 * successful write marks a property as written, while a failed or unsupported one stays pending
 * and makes WriteChanges return false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Common;
using GarvoNia.Common.Util;

namespace GarvoNia.Modules.nVisionModules
{
    /// <summary>
    /// Keeps the chassis in be and branches on its exact type for every operation, so a chassis
    /// class derived from one of the three known types matches none of the branches.
    /// </summary>
    public abstract class ModulenVision : ModuleBase
    {
        /// <summary>
        /// Prepended to nVision module commands; WriteString adds it, and each batched read adds it
        /// to the first command of the batch only.
        /// </summary>
        protected const string kstrModuleCommand = "MOD:";

        /// <summary>
        /// In these formats {0} is the slot number and {1} the value to write; the HEX forms carry
        /// their value as ASCII hex digits.
        /// </summary>
        protected const string kstrReadAvailableUnitsFormatHEX = "AVAILIBLEUNITS? {0} HEX";
        protected const string kstrWriteAvailableUnitsFormatHEX = "AVAILIBLEUNITS! {0} HEX {1}";

        protected const string kstrReadDefaultUnitFormatHEX = "DEFAULTUNIT? {0} HEX";
        protected const string kstrWriteDefaultUnitFormatHEX = "DEFAULTUNIT! {0} HEX {1}";

        protected const string kstrReadCalDateFormat = "CALDATE? {0}";
        protected const string kstrWriteCalDateFormat = "CALDATE! {0} {1}";

        protected const string kstrReadCalDueFormat = "CALDUE? {0}";
        protected const string kstrWriteCalDueFormat = "CALDUE! {0} {1}";

        protected const string kstrReadCertNumber = "CALCERTNUMBER? {0}";
        protected const string kstrWriteCertNumber = "CALCERTNUMBER! {0} {1}";

        protected const string kstrReadUserOffsetFormatHEX = "UserO? {0} HEX";
        protected const string kstrWriteUserOffsetFormatHEX = "UserO! {0} HEX {1}";

        protected const string kstrReadUserSpanFormatHEX = "UserS? {0} HEX";
        protected const string kstrWriteUserSpanFormatHEX = "UserS! {0} HEX {1}";

        protected const string kstrReadModuleFirmwareVersionFormat = "VER? {0}";

        protected const string kstrReadModuleModelFormat = "MODEL? {0}";

        protected const string kstrReadModuleTypeFormat = "TYPE? {0}";

        protected const string kstrReadMessageStoreFormatHEX = "MESG? {0} HEX";
        protected const string kstrWriteMessageStoreFormatHEX = "MESG! {0} HEX {1}";

        protected const string kstrReadModuleSerialNumberFormat = "SN? {0}";
        protected const string kstrWriteModuleSerialNumberFormat = "SN! {0} {1}";

        // Reading of the module in its current reading unit (see UNIT!): "<float as 8 hex digits>,<unit code as 2 hex digits>".
        protected const string kstrReadReadingFormatHEX = "READING? {0} HEX";

        protected const string kstrReadEnabledFormat = "E? {0}";
        protected const string kstrWriteEnabledFormat = "E! {0} {1}";


        #region Cal Fixture Commands and Reponses

        /// <summary>
        /// Cal fixture commands begin with an asterisk and end with a carriage return; module type
        /// replies are matched against short tokens in Identify and ReadSummary.
        /// </summary>
        protected const string kstrCalFixtureCMDStart = "*";
        protected const string kstrCalFixtureCMDEnd   = "\r";
        protected const string kstrCalFixtureRETStart = "+";
        protected const string kstrCalFixtureUnknownCommand = "!";
        protected const string kstrCalFixtureReadModuleType = "*D\r";
        protected const string kstrCalFixtureReadModel = "*E\r";
        /// <summary>
        /// {0:X4} writes the first argument as four uppercase hex digits, zero-padded on the left.
        /// </summary>
        protected const string kstrCalFixtureWriteModelFormat = "MW000A{0:X4}{1}\r";
        protected const string kstrCalFixtureReadFirmwareVersion = "*L\r";
        protected const string kstrCalFixtureReadSerialNumber = "*G\r";
        protected const string kstrCalFixtureWriteSerialNumberFormat = "*F{0}\r";

        protected const string kstrCalFixtureReadUserSpan = "*C\r";
        protected const string kstrCalFixtureWriteUserSpanFormat = "*B{0}\r";

        protected const string kstrCalFixtureReadUserOffset = "\r";
        protected const string kstrCalFixtureWriteUserOffsetFormat = "\r";

        #endregion

        #region APM Fixture Commands

        /// <summary>
        /// APM queries are sent with this terminator appended; the fixture is entered with
        /// kPassThruMode and left with kExitPassThruMode, whose reply must start with
        /// kstrAPMExitResponse.
        /// </summary>
        protected const string kTerminator = "\r";
        protected const string kVEXQuery = "VEX?";
        protected const string kPassThruMode = "^~M";
        protected const string kExitPassThruMode = "^~X";
        protected const string kstrAPMID = "*IDN?";
        protected const string kstrAPMTakeReading = "#*?";
        protected const string kstrAPMGetCalDate = "RCAL?";
        protected const string kstrAPMGetMinimum = "#*R-?";
        protected const string kstrAPMMax = "#*R+?";
        protected const string kstrAPMGetUserspan = "#*SC?";
        protected const string kstrAPMGetModuleType = "#*T?";
        protected const string kstrAPMGetCurrentUnitsCode = "#*U?";
        protected const string kstrAPMGetZeroOffset = "#*ZC?";
        protected const string kstrAPMSetZeroOffset = "#*ZC";
        protected const string kstrAPMSave = "CAL_STORE";
        protected const string kstrAPMExitResponse = "<EXIT>";

        protected String _APMPresUnit = "";
        protected String _APMDampState = "";

        #endregion

        /// <summary>
        /// Floor for decoded nVision calibration and due dates: an earlier value read from the
        /// module is raised to it.
        /// </summary>
        protected static DateTime _minCalDate = new DateTime(2009, 1, 1);
        protected GarvoNia.Chassis.ChassisBase be;

        /// <summary>
        /// Starts the module in the Operational firmware state and keeps the chassis in be, which
        /// every read and write below dispatches on.
        /// </summary>
        public ModulenVision( byte slotNumber, ModuleBase.ModuleTypes type, GarvoNia.Chassis.ChassisBase chassis)
            : base(type)
        {
            _propBag = new PropBag( GetPropBagKey );
            this.SlotNumber = slotNumber;
            be = chassis;
            FirmwareState =  ModuleBase.ModuleFirmwareState.Operational ;
        }

        /// <summary>
        /// Static probe of a slot that returns whether moduleType ended up other than Empty. An APM
        /// fixture that enters pass-through but gives no pressure token therefore still returns
        /// true, with Unknown. Any chassis type other than the three listed returns false.
        /// </summary>
        public static bool Identify( byte slotNumber, IChassisModular chassis, out ModuleBase.ModuleTypes moduleType)
        {
            moduleType = ModuleBase.ModuleTypes.Empty;
            Type chassisType = chassis.GetType() ;
            if (chassisType == typeof(ChassisnVision) ) {
                // ModuleTypeCommand "TYPE? 0" 
                // returns an int representing the ModuleType;
               moduleType = (ModuleBase.ModuleTypes) chassis.ReadByte(kstrModuleCommand + string.Format( kstrReadModuleTypeFormat, slotNumber),0x00);
            } else if (chassisType == typeof(ChassisCalFixture)) {
               // An unrecognised reply falls to default and leaves the type Empty, so Identify
               // returns false.
               switch( chassis.ReadString(  kstrCalFixtureReadModuleType, "").Trim()) {
                    case "$a@":
                        moduleType = ModuleTypes.Pressure;
                        break;
                    case "$b@":
                        moduleType = ModuleTypes.RTD100;
                        break;
                    case "$c@":
                        moduleType = ModuleTypes.MA20;
                        break;
                    case "$d@":
                        moduleType = ModuleTypes.BARO;
                        break;
                    default:
                        break;
                }
            } else if( chassisType == typeof( ChassisAPMFixture )) {
                String response = ""; ;
                GarvoNia.Common.Util.LANMEREXStopwatch csw = Common.Util.LANMEREXStopwatch.StartNew();
                // Repeats the pass-through request until the fixture answers APM or ten seconds
                // pass; if it never answers, moduleType stays Empty.
                while( ( response.Trim() != "APM") && ( csw.Elapsed < TimeSpan.FromSeconds(10))) {
                    response = chassis.ReadString(ModulenVision.kPassThruMode + kTerminator,  "").Trim();   
                }
                if (response.Trim() == "APM")
                {
                    String data = "";
                    // Some of the earlier APM FW respond Buffer Overflow so we want to try 3 times to ask module type.
                    for (int i = 3; (moduleType != ModuleTypes.Pressure) && (i > 0); i--)
                    {
                        // Up to three attempts are made. The loop stops as soon as a reply is the
                        // pressure token; any other reply sets Unknown and the loop tries again.
                        data = chassis.ReadString(ModulenVision.kstrCalFixtureReadModuleType, "").Trim();
                        if (data == "$a@")
                        {
                            moduleType = ModuleTypes.Pressure;
                        }
                        else
                        {
                            moduleType = ModuleTypes.Unknown;
                        }
                    }
                    // Pass-through is left whatever the type query gave; an exit reply not
                    // starting with the expected marker downgrades the result to Unknown.
                    response = ((ChassisAPMFixture)chassis).ReadString(kExitPassThruMode + kTerminator, ""); 
                    if (!response.Trim().StartsWith(kstrAPMExitResponse)) {
                       moduleType = ModuleTypes.Unknown;
                    }
                }
            }
            // Empty means nothing was identified; every other value counts as found.
            return ( moduleType != ModuleTypes.Empty);
            }

        /// <summary>
        /// Accepts a reply only when three checks hold: its first character equals the lowercased
        /// first character of the command, it starts with the trimmed command ignoring case, and
        /// the pattern matches. responseCode and responseData are left untouched when the pattern
        /// fails. For command E! 1 and reply e! 1 00 1 followed by CR LF, the code is 0 and the
        /// data is 1.
        /// </summary>
        protected static bool VerifyResponse(string commandText, string responseText, ref sbyte responseCode, ref string responseData)
        {
            bool responseValid = false;

            if (responseText.Length > 0) {
                responseValid = (Char.ToLower(commandText[0]) == responseText[0]);
                // the command sent to the nVision module is echoed back to us
                if (responseValid && responseText.StartsWith(commandText.Trim(), StringComparison.InvariantCultureIgnoreCase)) {
                    // The regex expects the echoed command, optional spaces, a two-hex-digit
                    // response code, then the data, and the text must end in two whitespace
                    // characters; a response without that trailing pair is not valid.
                    string strRegex = commandText.Trim() + "\\s*([0-9a-fA-F]{2})\\s*(.*)\\s\\s$";
                    Match matched = Regex.Match(responseText, strRegex, RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    responseValid = matched.Success;
                    if (matched.Success && (matched.Groups.Count > 1)) {
                        // Base-16 conversion to sbyte wraps codes 80 to FF to negative values, so
                        // FF becomes -1.
                        responseCode = Convert.ToSByte(matched.Groups[1].Value, 16);
                        if (matched.Groups.Count > 2) {
                            responseData = matched.Groups[2].Value;
                        }
                    }
                }
            }
            return responseValid;
        }

        #region Read and Write
        /// <summary>
        /// Sends all queries in one batch and decodes each reply in turn through index, so the
        /// command array and the decoding steps below must stay in the same order. Any exception
        /// aborts the remaining decoding and returns false, for example an unparsable number or an
        /// impossible date; fields already decoded keep their new values.
        /// </summary>
        public override bool ReadDetails() {
            bool decodeSucceeded = false;
            
            try {
                if (be.GetType() == typeof(ChassisnVision)) {
                    // Only the first command of the batch carries the MOD: prefix.
                    string[] responses = be.ReadStrings( new string[] {
                            kstrModuleCommand + String.Format( kstrReadAvailableUnitsFormatHEX, SlotNumber ),
                            String.Format( kstrReadDefaultUnitFormatHEX, SlotNumber ),
                            String.Format( kstrReadCalDateFormat, SlotNumber ),
                            String.Format( kstrReadCalDueFormat, SlotNumber ),
                            String.Format( kstrReadCertNumber, SlotNumber ),
                            String.Format( kstrReadUserSpanFormatHEX, SlotNumber ),
                            String.Format( kstrReadUserOffsetFormatHEX, SlotNumber ),
                            String.Format( kstrReadMessageStoreFormatHEX, SlotNumber )} ) ;
                    int icode;
                    string data;
                    int index = 0;
                    // The reply is a hex bitmask; each entry of AvailableUnits whose bit is set is
                    // copied, so 0005 keeps units with bit 0 or bit 2. A reply that fails
                    // verification leaves the previous enabled list in place.
                    if ( be.VerifyResponse(responses[index++], out icode, out data) && (icode >= 0))
                    {
                        int bitmask = Convert.ToInt32(data, 16);
                        List<Unit> newUnits = new List<Unit>();
                        foreach (Unit unit in AvailableUnits)
                        {
                            if ((unit.BitmaskValue & bitmask) != 0)
                            {
                                // Create a Unit or UserUnit
                                if (unit.Value != Unit.Units.PSI_USER)
                                {
                                    newUnits.Add(new Unit(unit));
                                }
                                else
                                {
                                    // The user pressure unit is rebuilt as a UserUnit from its
                                    // bitmask, name and value, plus the fixed arguments 1, 0 and
                                    // 1.
                                    newUnits.Add(new UserUnit(unit.BitmaskValue, unit.ShortName, unit.Value, 1, 0, 1));
                                }
                            }
                        }
                        _enabledUnits = newUnits;
                    }

                    //Default Unit
                    if (be.VerifyResponse(responses[index++], out icode, out data) && (icode >= 0))
                    {
                        // The first unit in AvailableUnits order that shares any bit with the
                        // reply becomes the default; with no overlap the previous default stays.
                        int bitmask = Convert.ToInt32(data, 16);
                        foreach (Unit unit in AvailableUnits)
                        {
                            if ((unit.BitmaskValue & bitmask) != 0)
                            {
                                _defaultUnit = unit;       
                                break;
                            }
                        }
                    }
                    // Guarantees at least one enabled unit by falling back to a copy of the
                    // default unit.
                    if( _enabledUnits.Count == 0 )
                    {
                        _enabledUnits.Add(new Unit(DefaultUnit));
                    }

                    // The calibration date must be exactly ten characters in three slash-separated
                    // fields. They go to DateTime as year, then the second field as month, then
                    // day, and a result before _minCalDate is raised to it.
                    if (be.VerifyResponse(responses[index++], out icode, out data) && (icode >= 0) && (data.Length == 10))
                    {
                        string[] parts = data.Split(new[] { '/' });
                        if (parts.Length == 3)
                        {
                            int year = Convert.ToInt32(parts[0]);
                            int week = Convert.ToInt32(parts[1]);
                            int day = Convert.ToInt32(parts[2]);
                            _calDate = new DateTime(year, week, day);
                            if (_calDate < _minCalDate) {
                                _calDate = _minCalDate;
                            }
                        }
                    }

                    // The due date accepts any length up to ten, so fields with a one-digit month
                    // or day also pass; it is clamped the same way.
                    if (be.VerifyResponse(responses[index++], out icode, out data) && (icode >= 0) && (data.Length <= 10))
                    {
                        string[] parts = data.Split(new[] { '/' });
                        if (parts.Length == 3)
                        {
                            int year = Convert.ToInt32(parts[0]);
                            int week = Convert.ToInt32(parts[1]);
                            int day = Convert.ToInt32(parts[2]);
                            _calDueDate = new DateTime(year, week, day);
                            if (_calDueDate < _minCalDate) {
                                _calDueDate = _minCalDate;
                            }
                        }
                    }
        
                    // The certificate number is stored exactly as received, without trimming.
                    if (be.VerifyResponse(responses[index++], out icode, out data) && (icode >= 0))
                    {
                        _certificateNumber = data;
                    }

                    // User span and then user offset arrive as ASCII hex and are decoded to floats
                    // by AsciiHex.ToFloat.
                    if (be.VerifyResponse(responses[index++],  out icode, out data) && (icode >= 0))
                    {
                        _userSpan = Common.Util.AsciiHex.ToFloat( data, true);
                    }

                    if (be.VerifyResponse(responses[index++], out icode, out data) && (icode >= 0))
                    {
                        _userOffset = Common.Util.AsciiHex.ToFloat(data, true);
                    }

                    if (be.VerifyResponse(responses[index++],  out icode, out data) && (icode >= 0))
                    {
                        string msg = string.Empty;
                        // Each two-character group is converted to a byte and then to a character.
                        // An odd digit count makes the last Substring throw, which the outer catch
                        // turns into a false result.
                        for (int i = 0; i < data.Length; i += 2)
                        {
                            msg +=Convert.ToChar(AsciiHex.ToByte( data.Substring(i, 2))).ToString();
                        }
                        _messageStore = msg;
                    }
                    // Set even when individual replies failed verification; only an exception
                    // makes the nVision branch report false.
                    decodeSucceeded = true;
                    
                } else if (be.GetType() == typeof(ChassisAPMFixture)) {
                    string[] responses = be.ReadStrings( new string[] {kstrAPMMax + kTerminator,  
                                                                       kstrAPMGetMinimum + kTerminator,
                                                                       kstrAPMGetCalDate + kTerminator,
                                                                       kstrAPMGetUserspan + kTerminator,
                                                                       kstrAPMGetZeroOffset + kTerminator}) ;
                    // Decoding runs only when all five replies came back. They are handled in the
                    // order sent: maximum, minimum, calibration date, user span, zero offset.
                    if (responses.Length == 5) {
                        // The same match variable is reused for each reply in turn, starting with
                        // the maximum pressure.
                        Match matchMax = sRegexMaxPressure.Match( responses[0]);
                        // A reply such as 1 R+ 100.0 yields 100.0. It is parsed with the invariant
                        // culture, so the decimal point does not depend on local settings.
                        if (matchMax.Success && (matchMax.Groups.Count == 2)) {
                            MaxPressure =  Double.Parse(matchMax.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        matchMax = sRegexMinPressure.Match(responses[1]);
                        if (matchMax.Success && (matchMax.Groups.Count == 2)) {
                            MinPressure =  Double.Parse(matchMax.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        matchMax = sRegexCalDueDate.Match( responses[2]);
                        // The date pattern is month/day/four-digit year, so group 3 is the year,
                        // group 1 the month and group 2 the day.
                        if (matchMax.Success && (matchMax.Groups.Count == 4)) {
                            int year = Int32.Parse(matchMax.Groups[3].Value);
                            int week = Int32.Parse(matchMax.Groups[1].Value);
                            int day = Int32.Parse(matchMax.Groups[2].Value);
                            CalibrationDate =  new DateTime( year, week, day);
                        }
                        matchMax = sRegexUserSpan.Match( responses[3]);
                        if (matchMax.Success && (matchMax.Groups.Count == 2)) {
                            // Span and zero offset are parsed as double, then narrowed to float
                            // for the UserSpan and UserOffset properties.
                            UserSpan = Convert.ToSingle( Double.Parse(matchMax.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
                        }
                        matchMax = sRegexZeroOffset.Match( responses[4]);
                        if (matchMax.Success && (matchMax.Groups.Count == 2)) {
                            UserOffset = Convert.ToSingle( Double.Parse(matchMax.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
                        }
                        decodeSucceeded = true;
                    }
                }
            } catch (Exception e) {
                Trace.TraceError( e.Message);
                decodeSucceeded = false;
            }
            return decodeSucceeded;
        }

        /// <summary>
        /// Within 30 seconds of the last successful read, returns true without touching the
        /// chassis. A failed attempt leaves the timestamp unchanged, so the next call tries again
        /// at once.
        /// </summary>
        public override bool ReadSummary() {
            TimeSpan timeSinceLastRead = DateTime.Now - _dtSummaryRead;
            bool requestSucceeded = true;

            if (timeSinceLastRead.TotalSeconds > 30)
            {
                requestSucceeded = false;
                try {
                    Type chassisType = be.GetType() ;
                    if (chassisType == typeof(ChassisnVision)) {
                        // The nVision and APM branches replace the property bag with a new one
                        // under the slot's key before reading; the cal fixture branch keeps the
                        // existing bag.
                        _propBag = new PropBag(GetPropBagKey);

                        string[] responses = be.ReadStrings( new string [] { kstrModuleCommand + String.Format( kstrReadModuleSerialNumberFormat, SlotNumber),
                                                                             String.Format( kstrReadModuleModelFormat, SlotNumber),
                                                                             String.Format( kstrReadModuleFirmwareVersionFormat, SlotNumber),
                                                                             String.Format( kstrReadModuleTypeFormat, SlotNumber),
                                                                             String.Format( kstrReadEnabledFormat, SlotNumber)});
                        int icode;
                        string data;
                        int index = 0;
                        // Serial number, model and firmware replies are trimmed before being
                        // stored.
                        if (be.VerifyResponse(responses[index++], out icode, out data) && (icode >= 0))
                        {
                            _serialNumber = data.Trim();
                        }
                        if (be.VerifyResponse(responses[index++], out icode, out data) && (icode >= 0))
                        {
                            _Model = data.Trim();
                        }
                        if (be.VerifyResponse(responses[index++], out icode, out data) && (icode >= 0))
                        {
                            FirmwareVersion = data.Trim() ;
                        }
                        if (be.VerifyResponse(responses[index++], out icode, out data) && (icode >= 0))
                        {
                            // The module type comes back as a hex byte, so 0A gives type value 10.
                            Type =(ModuleBase.ModuleTypes) Convert.ToByte(data,16);
                        }
                        // The module counts as enabled unless its reply verifies and parses to
                        // zero; any nonzero integer is true.
                        bool enabled = true;
                        if (be.VerifyResponse(responses[index++], out icode, out data) && (icode >= 0)) {
                            enabled = Convert.ToBoolean(Convert.ToInt32(data));
                        }
                        _enabled = enabled;
                        requestSucceeded = true;
                    } else if (chassisType == typeof(ChassisCalFixture)) {
                        // Replies are read by fixed position: serial number, model, firmware
                        // version, module type.
                        string[] responses = be.ReadStrings( new string[] {kstrCalFixtureReadSerialNumber,
                                                                           kstrCalFixtureReadModel,
                                                                           kstrCalFixtureReadFirmwareVersion,
                                                                           kstrCalFixtureReadModuleType}) ;
                        // The type reply is compared raw, without trimming; any other reply leaves
                        // Type as it was.
                        if (responses[3] == "$a@") {
                            Type = ModuleTypes.Pressure;
                        } else if (responses[3] == "$b@") {
                            Type = ModuleTypes.RTD100;
                        } else if (responses[3] == "$c@") {
                            Type = ModuleTypes.MA20;
                        }
                        int icode;
                        string data;
                        if (be.VerifyResponse(responses[0], out icode, out data) && (icode >= 0))
                        {
                            _serialNumber = data.Trim();
                        }
                        if (be.VerifyResponse(responses[1], out icode, out data) && (icode >= 0))
                        {
                            _Model = data.Trim();
                        }
                        if (be.VerifyResponse(responses[2], out icode, out data) && (icode >= 0))
                        {
                            FirmwareVersion = data.Trim() ;
                        }
                        requestSucceeded = true;
                    } else if (chassisType == typeof(ChassisAPMFixture)) {
                        _propBag = new PropBag(GetPropBagKey);
                        // The identity reply must split into exactly four comma-separated fields:
                        // field 1 is the model, field 2 the serial number, and field 3 a
                        // slash-separated firmware string whose second part is the version.
                        string[] responses = be.ReadStrings( new string[] {kstrAPMID + kTerminator}) ;
                        if (responses.Length == 1 ) {
                            string[] words = responses[0].Split( new char[] {','});
                            if (words.Length == 4) {
                                // For a field such as SN 12345, the captured digits 12345 become
                                // the serial number.
                                Match matchSN = sRegexIDNSerialNumber.Match( words[2].Trim());
                                if (matchSN.Success && (matchSN.Groups.Count == 2)) {
                                    SerialNumber = matchSN.Groups[1].Value;                                
                                }
                                string[] firmVer = words[3].Split( new char[] {'/'});
                                if (firmVer.Length == 2) {
                                    FirmwareVersion = firmVer[1];
                                }
                                // strip off leading and trailing whitespace
                                Model = words[1].Trim();
                            }
                            // Any single reply marks the module enabled and the read successful,
                            // even when it does not split into four fields.
                            _enabled = true;
                            requestSucceeded = true;
                        }
                    }
                } catch (Exception e) {
                    Trace.TraceError( e.Message);
                }

                if (requestSucceeded)  {
                    _dtSummaryRead = DateTime.Now;
                }
            }
            return requestSucceeded;
        }

        /// <summary>
        /// Returns true only when no property change remains pending after the write; a chassis of
        /// any other type writes nothing and returns false.
        /// </summary>
        public override bool WriteChanges()
        {
            bool noneLeft = false;
            if (be.GetType() == typeof(ChassisnVision)) {
                noneLeft = WriteChangesnVision();
            } else if (be.GetType() == typeof(ChassisCalFixture)) {
                noneLeft = WriteChangesCalFixture();
            } else if (be.GetType() == typeof(ChassisAPMFixture)) {
                noneLeft = WriteChangesAPMFixture();
            } 

            return noneLeft;
        }

        /// <summary>
        /// Writes calibration date, user offset and user span through the APM chassis helpers, and
        /// each success marks that property written. The other listed properties throw
        /// NotSupportedException, which the per-property catch logs, so they stay pending and the
        /// method returns false. Save is sent after the loop in every case.
        /// </summary>
        bool WriteChangesAPMFixture() {
            foreach (PropObject propObj in PropBag.ChangedPropObjFromLastWritten) {
                try {
                    switch (propObj.Name) {

                        case PROPKEY_CALDATE:
                            if (((ChassisAPMFixture)be).SetCalDate(this.CalibrationDate)) {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_CALDATE);
                            }
                            break;

                        case PROPKEY_CALDUEDATE:
                        case PROPKEY_CERT_NUM:
                        case PROPKEY_DEFAULTUNIT:
                        case PROPKEY_ENABLEDUNITS:
                        case PROPKEY_MESSAGESTORE:
                            throw new NotSupportedException();

                        case PROPKEY_USEROFFSET:
                            if (((ChassisAPMFixture)be).SetOffset(this.UserOffset)) {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_USEROFFSET);
                            }
                            break;

                        case PROPKEY_USERSPAN:
                            if (((ChassisAPMFixture)be).SetUserspan(this.UserSpan)) {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_USERSPAN);
                            }
                            break;
                    }
                } catch (Exception e) {
                    Trace.TraceError( MethodBase.GetCurrentMethod().Name + "-" + e.Message);
                }
            }

            // return false if there were queued changes that were not written
            bool noneLeft = !(this.HasChanges);
            if (this.HasChanges) {
                NLog.LogManager.GetCurrentClassLogger().Error( "we shouldn't be here...");
            }
            ((ChassisAPMFixture)be).Save();
            return noneLeft;
        }

        /// <summary>
        /// Serial number and model are read only here, so their edits are reverted to the last
        /// written value instead of being sent. Only user span is written, as *B followed by the
        /// float in ASCII hex; the unsupported properties throw, are logged and remain pending.
        /// </summary>
        bool WriteChangesCalFixture() {
            foreach (PropObject propObj in PropBag.ChangedPropObjFromLastWritten) {
                try {
                    switch (propObj.Name) {

                        case PROPKEY_SERIAL_NUMBER:
                            // Read only
                            propObj.CurrentValue = propObj.LastWrittenValue;
                            break;

                        case PROPKEY_MODEL:
                            // Read only
                            propObj.CurrentValue = propObj.LastWrittenValue;
                            break;

                        case PROPKEY_CALDATE:
                        case PROPKEY_CALDUEDATE:
                        case PROPKEY_CERT_NUM:
                        case PROPKEY_DEFAULTUNIT:
                        case PROPKEY_ENABLEDUNITS:
                        case PROPKEY_MESSAGESTORE:
                        case PROPKEY_USEROFFSET:
                            throw new NotSupportedException();

                        case PROPKEY_USERSPAN:
                            if (WriteString(string.Format(kstrCalFixtureWriteUserSpanFormat, Common.Util.AsciiHex.AsASCIIHex(this.UserSpan, true)))) {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_USERSPAN);
                            }
                            break;
                    }
                } catch (Exception e) {
                    Trace.TraceError( MethodBase.GetCurrentMethod().Name + "-" + e.Message);
                }
            }
            return !(this.HasChanges);
        }

        /// <summary>
        /// Sends one write per changed property and marks it written only when WriteString
        /// succeeds. Each property has its own try block, so one failure does not stop the rest.
        /// </summary>
        bool WriteChangesnVision()
        {
            foreach (PropObject propObj in PropBag.ChangedPropObjFromLastWritten)
            {
                try
                {
                    string key = propObj.Name;
                    switch ( key)
                    {
                        case PROPKEY_SERIAL_NUMBER: // Read only
                            propObj.CurrentValue = propObj.LastWrittenValue;
                            break;

                        case PROPKEY_MODEL:
                            // Read only
                            propObj.CurrentValue = propObj.LastWrittenValue;
                            break;
                        
                        case PROPKEY_CALDATE:
                            // Dates are formatted yyyy/MM/dd with the en-US culture, so the
                            // separator is a slash and the calendar Gregorian. This gives the
                            // ten-character form that ReadDetails decodes.
                            string strCalDate = CalibrationDate.ToString("yyyy/MM/dd", new System.Globalization.CultureInfo("en-US"));
                            if (WriteString(string.Format( kstrWriteCalDateFormat, SlotNumber,strCalDate))) {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_CALDATE );
                            }
                            break;

                        case PROPKEY_CALDUEDATE:
                            {
                                string strDueDate = CalibrationDueDate.ToString("yyyy/MM/dd", new System.Globalization.CultureInfo("en-US"));
                                if (WriteString(string.Format(kstrWriteCalDueFormat, SlotNumber, strDueDate))) {
                                    PropBag.SetLastWrittenToCurrent(PROPKEY_CALDUEDATE);
                                }
                                break;
                            }

                        case PROPKEY_CERT_NUM:
                            if (WriteString(string.Format(kstrWriteCertNumber, SlotNumber, CertificateNumber))) {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_CALCERTNUMBER);
                            }
                            break;

                        case PROPKEY_DEFAULTUNIT:
                            {
                                // The default unit is written as the ASCII hex of its bitmask
                                // value.
                                string defaultUnitData = Common.Util.AsciiHex.AsASCIIHex(DefaultUnit.BitmaskValue, true);
                                if (WriteString(string.Format(kstrWriteDefaultUnitFormatHEX, SlotNumber, defaultUnitData))) {
                                    PropBag.SetLastWrittenToCurrent(PROPKEY_DEFAULTUNIT);
                                }
                            }
                            break;

                        case PROPKEY_ENABLEDUNITS:
                            {
                                // Enabled units are ORed into one bitmask, so units with bits 0x1
                                // and 0x4 give 0x5.
                                UInt32 bitmaskValue = 0;
                                foreach (var unit in EnabledUnits)
                                {
                                    bitmaskValue = bitmaskValue | unit.BitmaskValue;
                                }
                                string enabledUnitsData = Common.Util.AsciiHex.AsASCIIHex(bitmaskValue,true);
                                if (WriteString(String.Format( kstrWriteAvailableUnitsFormatHEX, SlotNumber, enabledUnitsData))) 
                                {
                                    PropBag.SetLastWrittenToCurrent(PROPKEY_ENABLEDUNITS);
                                }
                            }
                            break;

                        case PROPKEY_MESSAGESTORE:
                            if (WriteString(String.Format( kstrWriteMessageStoreFormatHEX, SlotNumber, Common.Util.AsciiHex.AsASCIIHex(MessageStore, 32)))) {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_MESSAGESTORE);
                            }
                            break;

                        case PROPKEY_USERSPAN:
                            if (WriteString(string.Format(kstrWriteUserSpanFormatHEX, SlotNumber,Common.Util.AsciiHex.AsASCIIHex(UserSpan, true)))) {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_USERSPAN);
                            }
                            break;
                        
                        case PROPKEY_USEROFFSET:
                            if (WriteString(String.Format(kstrWriteUserOffsetFormatHEX , SlotNumber, Common.Util.AsciiHex.AsASCIIHex(UserOffset, true)))) {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_USEROFFSET);
                            }
                            break;

                        case PROPKEY_MODULE_ENABLED:
                            // The enabled flag is sent as 1 or 0.
                            if (WriteString(string.Format(kstrWriteEnabledFormat, SlotNumber, Enabled ? 1 : 0))) {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_MODULE_ENABLED);
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(MethodBase.GetCurrentMethod().Name + "-" + ex.Message);
                }
            }
            return !(this.HasChanges);
        }

        /// <summary>
        /// Adds the MOD: prefix only for the nVision chassis; cal and APM fixture commands go out
        /// unchanged. With no chassis, or one of another type, nothing is sent and the result is
        /// false.
        /// </summary>
        protected bool WriteString(string strCommand)
        {
            bool bRet = false;
            if (be != null) {
                if (be.GetType() == typeof(ChassisnVision)) {
                    bRet = be.WriteString(ModulenVision.kstrModuleCommand + strCommand);
                } else if ((be.GetType() == typeof(ChassisCalFixture)) || (be.GetType() == typeof(ChassisAPMFixture))) {
                    bRet = be.WriteString(strCommand);
                }
            }

            return bRet;
        }
        #endregion

        public override bool HasChanges {
            get { return base.HasChanges; }
        }
        protected override byte MaxModel {
            get { return 20; }
        }
        protected override byte MaxSerialNumber {
            get { return 7; }
        }

        #region ENGINEERING Mode Methods and Properties
        public ChassisBase Chassis {
            get { return be; }
        }
        /// <summary>
        /// Write-only. Sends UNIT! with the slot number and the unit's numeric enum value, so value
        /// 10 on slot 2 gives UNIT! 2 10 (WriteString adds MOD:). It throws when the chassis is not
        /// nVision or is not connected, while an exception from the send itself is caught and
        /// dropped.
        /// </summary>
        public Unit.Units ReadingUnit {
            set {
                if (be.GetType() != typeof(ChassisnVision)) {
                    throw new InvalidOperationException( "ReadingUnit set only supported on nVision Chassis");
                }

                if (!be.Connected) {
                    throw new InvalidOperationException( "not Connected to chassis COM port");
                }

                try {
                    string strCommand = string.Format( "UNIT! {0} {1}", this.SlotNumber, (byte)value);
                    this.WriteString( strCommand);
                } catch ( Exception) {
                }
            }
        }

        /// <summary>
        /// Reads the module's present value and the unit it is in. False, with NaN, when the module
        /// does not answer.
        /// </summary>
        public bool GetReading(out double reading, out Unit.Units unit) {
            bool success = false;
            reading = double.NaN;
            unit = Unit.Units.UNKNOWN;
            int icode;
            string data;
            if (be.ReadString(kstrModuleCommand + string.Format(kstrReadReadingFormatHEX, SlotNumber), string.Empty, out icode, out data) && (icode >= 0)) {
                // The data must split on the comma into exactly two parts. The first is decoded as
                // a hex float and the second as a hex unit code, so a code of 0A gives unit value
                // 10.
                string[] parts = data.Split(',');
                if (parts.Length == 2) {
                    reading = AsciiHex.ToFloat(parts[0], true);
                    unit = (Unit.Units)Convert.ToByte(parts[1], 16);
                    success = true;
                }
            }
            return success;
        }

        /// <summary>
        /// Converts the present reading to requestedUnit through Unit.Convert. The success flag of
        /// the read is not checked, so a failed read passes NaN and UNKNOWN into the conversion.
        /// </summary>
        public double GetReading(Unit.Units requestedUnit) {
            double open = 0;
            Unit.Units retUnit = 0;
            GetReading(out open, out retUnit);
            open = Unit.Convert(open, retUnit, requestedUnit);
            return open;
        }

        #endregion

        #region Property Implementation
        /// <summary>
        /// True when the property has never been created or its current value is true, so a module
        /// with no stored state counts as enabled.
        /// </summary>
        protected bool  _enabled
        {
            get { return (!PropBag.Contains(PROPKEY_MODULE_ENABLED ) || ((bool)PropBag.GetCurrentValue(PROPKEY_MODULE_ENABLED) == true)); }
            set { PropBag.CreatePropertyOrSetValue( typeof(PropBool), PROPKEY_MODULE_ENABLED, false, value);} 
        }

        public const string PROPKEY_MODULE_ENABLED  = "PROPKEY_MODULE_ENABLED";
        /// <summary>
        /// Setting stores the value in the bag and raises a property-changed event for
        /// ModuleEnabled.
        /// </summary>
        public virtual bool Enabled {
            get { return _enabled;}
            set { _enabled = value;
                 OnPropertyChanged( new LANMEREX_PropChangedEventArgs( this, Prop.ModuleEnabled, value));
              }
        }

        public enum ModulePosition {
            Unknown = -1,
            Upper = 0,
            Lower = 1,
            BARO =2
        }

        /// <summary>
        /// Maps slot numbers to positions: slot 1 is Lower and slot 2 is Upper, the reverse of the
        /// enum's numeric order; slot 3 is BARO and any other slot is Unknown.
        /// </summary>
        public ModulenVision.ModulePosition Position {
            get {
                ModulenVision.ModulePosition ret;
                switch (SlotNumber) {
                    case 1:
                        ret = ModulePosition.Lower;
                        break;
                    case 2:
                        ret = ModulePosition.Upper;
                        break;
                    case 3:
                        ret = ModulePosition.BARO;
                        break;
                    default:
                        ret = ModulePosition.Unknown;
                        break;
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns NaN until a value has been stored in the bag; the same holds for the minimum
        /// below.
        /// </summary>
        protected double _maxPressure {
            get {
                if (PropBag.Contains(PROPKEY_MAXPRESSURE)){
                    return (double)PropBag.GetCurrentValue(PROPKEY_MAXPRESSURE);
                }
                return Double.NaN;
            }
            set{
                 PropBag.CreatePropertyOrSetValue( typeof(PropDouble), PROPKEY_MAXPRESSURE, false, value);
            }
        }
        public const string PROPKEY_MAXPRESSURE = "PROPKEY_MAXPRESSURE";
        public virtual double MaxPressure {
            get { return _maxPressure;}
            set { _maxPressure = value;
                 OnPropertyChanged( new LANMEREX_PropChangedEventArgs( this, Prop.MaxPressure, value));
                }
        }
        protected double _minPressure {
            get { if (PropBag.Contains(PROPKEY_MINPRESSURE)) {
                        return (double)PropBag.GetCurrentValue(PROPKEY_MINPRESSURE);
                    } 
                    return Double.NaN;
                 }
            set { PropBag.CreatePropertyOrSetValue( typeof(PropDouble), PROPKEY_MINPRESSURE, false, value);}
        }
        public const string PROPKEY_MINPRESSURE = "PROPKEY_MINPRESSURE";
        public virtual double MinPressure {
            get { return _minPressure;}
            set { _minPressure = value;
                OnPropertyChanged( new LANMEREX_PropChangedEventArgs( this, Prop.MinPressure, value));
            }
        }

        /// <summary>
        /// Each slot gets its own bag key, so slot 2 gives module-2.
        /// </summary>
        public override string GetPropBagKey {
            get { return string.Format( String.Format( "module-{0}", SlotNumber )); }
        }

        #endregion
        /// <summary>
        /// Subclasses supply the zero-offset tolerance and the display precision for a given unit.
        /// </summary>
        public abstract double GetZeroOffsetTolerance();
        public abstract int GetPrecision( GarvoNia.Common.Unit.Units  unit);

         /// <summary>
         /// Every part of this pattern is optional, so it matches any text. When the field does not
         /// start with an optional S, N and space followed by digits, the captured serial number is
         /// empty.
         /// </summary>
         protected static Regex sRegexIDNSerialNumber = new Regex("S?N?\\s?(\\d*)");
         /// <summary>
         /// APM replies start with 1, a space, the query tag and another space; everything after
         /// that is captured and parsed as a number by ReadDetails.
         /// </summary>
         protected static Regex sRegexMinPressure = new Regex("1\\sR\\-\\s(.*)", RegexOptions.Compiled);
         protected static Regex sRegexMaxPressure = new Regex("1\\sR\\+\\s(.*)", RegexOptions.Compiled);
         /// <summary>
         /// Matches a one- or two-digit month and day and a four-digit year, separated by slashes.
         /// </summary>
         protected static Regex sRegexCalDueDate = new Regex("(\\d?\\d)/(\\d?\\d)/(\\d\\d\\d\\d)", RegexOptions.Compiled);
         protected static Regex sRegexUserSpan = new Regex("1\\sSC\\s(.*)", RegexOptions.Compiled);
         protected static Regex sRegexZeroOffset= new Regex("1\\sZC\\s(.*)");
    }

}
