/*
 * Represents an MA20 module that gives current, voltage and switch readings and keeps a slope and
 * an offset for each of the three. The six calibration values live in the inherited PropBag under
 * the PROPKEY_ names. Each is wrapped by a protected property that supplies a default when the key
 * is absent, and by a public property that also raises a change notification. ReadDetails loads
 * the values from a ChassisnVision chassis in one batch of queries, and WriteChanges sends each
 * changed value back, marking it written only when the command succeeds. Live readings are polled
 * only on ChassisCalFixture, where each reply is parsed as an ASCII-hex float and kept as the last
 * reading.
 */
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using GarvoNia.Modules.nVisionModules.Settings;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace GarvoNia.Modules.nVisionModules
{
    public class ModuleMA20 : ModulenVision
    {

        /// <summary>
        /// Delegates detection to the base overload and accepts the slot only if that call succeeds
        /// and reports MA20.
        /// </summary>
        public static bool Identify(byte slotNumber, IChassisModular chassis)
        {
            bool bIdentify = false;
            ModuleTypes moduleTypeActual;
            if (Identify(slotNumber, chassis, out moduleTypeActual))
            {
                bIdentify = ModuleTypes.MA20 == moduleTypeActual;
            }
            return bIdentify;
        }
        /// <summary>
        /// Last value returned by each reader, float.MinValue until a read succeeds. A failed read
        /// keeps the previous value, because that value is passed back in as the default.
        /// </summary>
        public float LastmAReading = float.MinValue;
        public float LastVoltReading = float.MinValue;
        public float LastSwitchReading = float.MinValue;


        /// <summary>
        /// Lets a derived type pass its own module type while still getting the same four units.
        /// The bitmask given to each unit matches a bit that GetUnitList tests.
        /// </summary>
        protected ModuleMA20(byte slotNumber, ModuleBase.ModuleTypes moduleType, ChassisBase chassis)
            : base(slotNumber, moduleType, chassis)
        {
            _availableUnits.Add(new Unit(Unit.Units.mA, 0x00001));
            _availableUnits.Add(new Unit(Unit.Units.Volts, 0x00002));
            _availableUnits.Add(new Unit(Unit.Units.Switch, 0x00004));
            _availableUnits.Add(new Unit(Unit.Units.csDigital, 0x00008));
            _defaultUnit = new Unit(Unit.Units.mA, 0x00001);
        }
        public ModuleMA20(byte slotNumber, ChassisBase chassis)
            : base(slotNumber, ModuleTypes.MA20, chassis)
        {
            _availableUnits.Add(new Unit(Unit.Units.mA, 0x00001));
            _availableUnits.Add(new Unit(Unit.Units.Volts, 0x00002));
            _availableUnits.Add(new Unit(Unit.Units.Switch, 0x00004));
            _availableUnits.Add(new Unit(Unit.Units.csDigital, 0x00008));
            _defaultUnit = new Unit(Unit.Units.mA, 0x00001);

        }
        #region CCommandSupport

        /// <summary>
        /// Builds the list in a fixed order (mA, Volts, Switch, csDigital) with one unit per set
        /// bit among the low four; higher bits are ignored. For example 0x6 gives Volts, then
        /// Switch.
        /// </summary>
        internal new static List<Unit> GetUnitList(uint dwUnitBitmask)
        {
            List<Unit> unitList = new List<Unit>();
            if ((dwUnitBitmask & 0x00001) != 0x00000)
            {
                unitList.Add(new Unit(Unit.Units.mA, 0x00001));
            }
            if ((dwUnitBitmask & 0x00002) != 0x00000)
            {
                unitList.Add(new Unit(Unit.Units.Volts, 0x00002));
            }
            if ((dwUnitBitmask & 0x00004) != 0x00000)
            {
                unitList.Add(new Unit(Unit.Units.Switch, 0x00004));
            }
            if ((dwUnitBitmask & 0x00008) != 0x00000)
            {
                unitList.Add(new Unit(Unit.Units.csDigital, 0x00008));
            }

            return unitList;
        }
        /// <summary>
        /// Returns the first unit in that order, so 0x6 gives Volts. A mask with none of the low
        /// four bits set gives an empty list, and the indexer then throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static Unit GetUnit(uint dwUnitBitmask)
        {
            return GetUnitList(dwUnitBitmask)[0];
        }
        #endregion

        public new static string AsString()
        {
            return "MA20 Module";
        }

        /// <summary>
        /// Read and write command formats for the six calibration values. {0} is the slot number,
        /// and {1} is the value encoded by AsciiHex.AsASCIIHex with the same true flag used when
        /// decoding.
        /// </summary>
        const string kReadmASlopeFormatHEX = "MA20ASlope? {0} HEX";
        const string kWritemASlopeFormatHEX = "MA20ASlope! {0} HEX {1}";

        const string kReadmAOffsetFormatHEX = "MA20AOffset? {0} HEX";
        const string kWritemAOffsetFormatHEX = "MA20AOffset! {0} HEX {1}";

        const string kReadVDCSlopeFormatHEX = "MA20VSlope? {0} HEX";
        const string kWriteVDCSlopeFormatHEX = "MA20VSlope! {0} HEX {1}";

        const string kReadVDCOffsetFormatHEX = "MA20VOffset? {0} HEX";
        const string kWriteVDCOffsetFormatHEX = "MA20VOffset! {0} HEX {1}";

        const string kReadSwitchSlopeFormatHEX = "MA20SSlope? {0} HEX";
        const string kWriteSwitchSlopeFormatHEX = "MA20SSlope! {0} HEX {1}";

        const string kReadSwitchOffsetFormatHEX = "MA20SOffset? {0} HEX";
        const string kWriteSwitchOffsetFormatHEX = "MA20SOffset! {0} HEX {1}";

        /// <summary>
        /// Sent unchanged through ReadReading on a ChassisCalFixture. The reply is expected to
        /// start with '+' followed by an ASCII-hex float.
        /// </summary>
        const string kReadmAASCIIHexFloat = "*A\r";
        const string kReadVoltASCIIHexFloat = "*_\r";
        const string kReadSwitchASCIIHexFloat = "*b\r";


        /// <summary>
        /// On ChassisnVision the base result is kept even when some queries fail, because each
        /// failed value is simply left unchanged. A ChassisCalFixture forces true without reading
        /// anything, and an exception forces false.
        /// </summary>
        public override bool ReadDetails()
        {
            bool bRC = base.ReadDetails();
            try
            {
                if (be.GetType() == typeof(ChassisnVision))
                {
                    int status;
                    string sRespData;
                    // All six queries go out in one call and the replies are consumed by position,
                    // so this array must stay in the same order as the assignments below. Only the
                    // first command carries the MOD: prefix.
                    string[] responses = be.ReadStrings(
                                                    new string[]{
                                                    string.Format("MOD:" + kReadmASlopeFormatHEX, SlotNumber),
                                                    string.Format(kReadmAOffsetFormatHEX, SlotNumber),
                                                    string.Format(kReadVDCSlopeFormatHEX, SlotNumber),
                                                    string.Format(kReadVDCOffsetFormatHEX, SlotNumber),
                                                    string.Format(kReadSwitchSlopeFormatHEX, SlotNumber),
                                                    string.Format(kReadSwitchOffsetFormatHEX, SlotNumber),
                                                    }
                                                    );

                    int index = 0;
                    // A value is stored only when the reply verifies and its status is not
                    // negative; otherwise the earlier or default value remains. The protected
                    // setters are used, so loading raises no change notification.
                    if ((be.VerifyResponse(responses[index++], out status, out sRespData)) && (status >= 0)) { _mAUserspan = AsciiHex.ToFloat(sRespData, true); }
                    if ((be.VerifyResponse(responses[index++], out status, out sRespData)) && (status >= 0)) { _mAOffset = AsciiHex.ToFloat(sRespData, true); }

                    if ((be.VerifyResponse(responses[index++], out status, out sRespData)) && (status >= 0)) { _VDCUserspan = AsciiHex.ToFloat(sRespData, true); }
                    if ((be.VerifyResponse(responses[index++], out status, out sRespData)) && (status >= 0)) { _VDCOffset = AsciiHex.ToFloat(sRespData, true); }

                    if ((be.VerifyResponse(responses[index++], out status, out sRespData)) && (status >= 0)) { _SwitchUserspan = AsciiHex.ToFloat(sRespData, true); }
                    if ((be.VerifyResponse(responses[index++], out status, out sRespData)) && (status >= 0)) { _SwitchOffset = AsciiHex.ToFloat(sRespData, true); }
                }
                else if (be.GetType() == typeof(ChassisCalFixture))
                {
                    bRC = true;
                }

            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
                bRC = false;
            }

            return bRC;
        }


        public override bool WriteChanges()
        {
            // The chassis-specific write results are OR-ed into bSuccess, but the returned value
            // is replaced below by whether any change is still pending after all writes.
            bool bSuccess = base.WriteChanges();
            if (HasChanges)
            {
                // The chassis type is compared exactly, so a subclass of either chassis falls into
                // the else branch.
                if (be.GetType() == typeof(ChassisnVision))
                {
                    bSuccess |= WriteChangesnVision();
                }
                else if (be.GetType() == typeof(ChassisCalFixture))
                {
                    bSuccess |= WriteChangesCalFixture();
                }
                else
                {
                    bSuccess = false;
                }
            }
            bSuccess = !HasChanges;
            return (bSuccess
                );
        }

        /// <summary>
        /// Sends one write command per changed calibration property. Exceptions are logged per
        /// property, so one failure does not stop the remaining writes.
        /// </summary>
        private bool WriteChangesnVision()
        {
            foreach (PropObject propObj in PropBag.ChangedPropObjFromLastWritten)
            {
                try
                {
                    switch (propObj.Name)
                    {
                        case PROPKEY_MA_USERSPAN:
                            if (WriteString(string.Format(kWritemASlopeFormatHEX, SlotNumber, AsciiHex.AsASCIIHex(mAUserspan, true))))
                            {
                                // SetLastWrittenToCurrent is called only after a successful
                                // WriteString. A failed write therefore stays in the changed set
                                // and keeps HasChanges true for the next WriteChanges call.
                                PropBag.SetLastWrittenToCurrent(PROPKEY_MA_USERSPAN);
                            }
                            break;
                        case PROPKEY_MA_OFFSET:
                            if (WriteString(string.Format(kWritemAOffsetFormatHEX, SlotNumber, AsciiHex.AsASCIIHex(mAOffset, true))))
                            {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_MA_OFFSET);
                            }
                            break;
                        case PROPKEY_VDCU_USERSPAN:
                            if (WriteString(string.Format(kWriteVDCSlopeFormatHEX, SlotNumber, AsciiHex.AsASCIIHex(VDCUserspan, true))))
                            {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_VDCU_USERSPAN);
                            }
                            break;
                        case PROPKEY_VDC_OFFSET:
                            if (WriteString(string.Format(kWriteVDCOffsetFormatHEX, SlotNumber, AsciiHex.AsASCIIHex(VDCOffset, true))))
                            {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_VDC_OFFSET);
                            }
                            break;
                        case PROPKEY_SWITCH_USERSPAN:
                            if (WriteString(string.Format(kWriteSwitchSlopeFormatHEX, SlotNumber, AsciiHex.AsASCIIHex(SwitchUserspan, true))))
                            {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_SWITCH_USERSPAN);
                            }
                            break;
                        case PROPKEY_SWITCH_OFFSET:
                            if (WriteString(string.Format(kWriteSwitchOffsetFormatHEX, SlotNumber, AsciiHex.AsASCIIHex(SwitchOffset, true))))
                            {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_SWITCH_OFFSET);
                            }
                            break;
                        // Changed properties that are not among the six calibration keys are only
                        // logged.
                        default:
                            Trace.TraceWarning(MethodInfo.GetCurrentMethod().Name + "- Unknown property type");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(MethodInfo.GetCurrentMethod().Name + "-" + ex.Message);
                }
            }

            return !HasChanges;
        }
        /// <summary>
        /// Sends nothing: each changed property is only logged, so pending changes remain and the
        /// result is false whenever changes exist.
        /// </summary>
        private bool WriteChangesCalFixture()
        {
            foreach (PropObject propObj in PropBag.ChangedPropObjFromLastWritten)
            {
                try
                {
                    var sss = propObj.Name;

                    Trace.TraceWarning(MethodInfo.GetCurrentMethod().Name + "- Unknown property type");
                }
                catch (Exception ex)
                {
                    Trace.TraceError(MethodInfo.GetCurrentMethod().Name + "-" + ex.Message);
                }
            }

            return !HasChanges;
        }

        /// <summary>
        /// Returns defaultValue unless a ChassisCalFixture gives a usable reply. An empty reply is
        /// treated as no answer and retried exactly once. Other chassis types skip both branches
        /// and return the default untouched.
        /// </summary>
        private float ReadReading(string strCommand, float defaultValue)
        {
            float value = defaultValue;
            if (be.GetType() == typeof(ChassisnVision))
            {
                throw new NotImplementedException();
            }
            if (be.GetType() == typeof(ChassisCalFixture))
            {
                string sResponse = be.ReadString(strCommand, string.Empty);
                if (sResponse.Length == 0)
                {
                    Trace.TraceError("ReadReading retry " + strCommand);
                    sResponse = be.ReadString(strCommand, string.Empty);
                }
                if (sResponse.Length == 0)
                {
                    Trace.TraceError("ReadReading no response " + strCommand);
                }
                else if (sResponse[0] == '+')
                {
                    // Skips the '+' and, when the next character is not a hex digit, one separator
                    // character as well. For example "+1A2B" and "+ 1A2B" both parse "1A2B".
                    int sign = AsciiHex.IsHexChar((sResponse[1])) ? 1 : 2;

                    value = (float)AsciiHex.ToFloat(sResponse.Substring(sign).Trim(), true);
                }
                else
                {
                    // Any other first character is logged and the previous value is returned.
                    Trace.TraceError("ReadReading bad response " + strCommand + "\n" + sResponse[0].ToString());
                }
            }

            return value;
        }

        public float ReadmA()
        {
            if (be.GetType() == typeof(ChassisnVision))
            {
                throw new NotImplementedException();
            }
            if (be.GetType() == typeof(ChassisCalFixture))
            {
                // A result of exactly -1 triggers one more read. Since -1 is then passed as the
                // default, a failed retry leaves -1 in place.
                LastmAReading = ReadReading(kReadmAASCIIHexFloat, LastmAReading);
                if (-1 == LastmAReading)
                {
                    LastmAReading = ReadReading(kReadmAASCIIHexFloat, LastmAReading);
                }
            }

            return LastmAReading;
        }

        /// <summary>
        /// Same retry pattern as ReadmA, using the voltage command. Chassis types other than the
        /// two checked return the last value with no I/O.
        /// </summary>
        public float ReadVolts()
        {
            if (be.GetType() == typeof(ChassisnVision))
            {
                throw new NotImplementedException();
            }
            if (be.GetType() == typeof(ChassisCalFixture))
            {
                LastVoltReading = ReadReading(kReadVoltASCIIHexFloat, LastVoltReading);
                if (-1 == LastVoltReading)
                {
                    LastVoltReading = ReadReading(kReadVoltASCIIHexFloat, LastVoltReading);
                }
            }

            return LastVoltReading;
        }


        /// <summary>
        /// Same retry pattern as ReadmA, using the switch command and its own last-reading field.
        /// </summary>
        public float ReadSwitch()
        {
            if (be.GetType() == typeof(ChassisnVision))
            {
                throw new NotImplementedException();
            }
            if (be.GetType() == typeof(ChassisCalFixture))
            {
                LastSwitchReading = ReadReading(kReadSwitchASCIIHexFloat, LastSwitchReading);
                if (-1 == LastSwitchReading)
                {
                    LastSwitchReading = ReadReading(kReadSwitchASCIIHexFloat, LastSwitchReading);
                }
            }

            return LastSwitchReading;
        }

        public override ProductIDs ProductID
        {
            get { return ProductIDs.MA20Module; }
        }


        public override System.Drawing.Image Image
        {
            get
            {
                return GarvoNia.Chassis.Common.Properties.Resources.MA20_48;
            }
        }
      
        public const string PROPKEY_MA_USERSPAN = "PROPKEY_MA_USERSPAN";
        /// <summary>
        /// Stored in the PropBag as a PropSingle under its key. Returns 1 until a value has been
        /// set or loaded.
        /// </summary>
        protected float _mAUserspan
        {
            get
            {
                if (PropBag.Contains(PROPKEY_MA_USERSPAN))
                {
                    return (float)PropBag.GetCurrentValue(PROPKEY_MA_USERSPAN);
                }
                else
                {
                    return 1f;
                }
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropSingle), PROPKEY_MA_USERSPAN, false, value); }
        }
        /// <summary>
        /// Writes the same PropBag entry as the protected setter and then raises the mAUserspan
        /// notification, which the protected setter does not raise.
        /// </summary>
        public float mAUserspan
        {
            get
            {
                return _mAUserspan;
            }
            set
            {
                _mAUserspan = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.mAUserspan, value));
            }
        }

        public const string PROPKEY_MA_OFFSET = "PROPKEY_MA_OFFSET";
        /// <summary>
        /// Returns 0 when the key is absent.
        /// </summary>
        protected float _mAOffset
        {
            get
            {
                if (PropBag.Contains(PROPKEY_MA_OFFSET))
                {
                    return (float)PropBag.GetCurrentValue(PROPKEY_MA_OFFSET);
                }
                else
                {
                    return 0;
                }
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropSingle), PROPKEY_MA_OFFSET, false, value); }
        }
        public float mAOffset
        {
            get
            {
                return _mAOffset;
            }
            set
            {
                _mAOffset = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.mAOffset, value));
            }
        }

        public const string PROPKEY_VDCU_USERSPAN = "PROPKEY_VDCU_USERSPAN";
        /// <summary>
        /// Returns 1 when the key is absent; the public VDCUserspan raises the notification on set.
        /// </summary>
        protected float _VDCUserspan
        {
            get
            {
                if (PropBag.Contains(PROPKEY_VDCU_USERSPAN))
                {
                    return (float)PropBag.GetCurrentValue(PROPKEY_VDCU_USERSPAN);
                }
                else
                {
                    return 1f;
                }
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropSingle), PROPKEY_VDCU_USERSPAN, false, value); }
        }
        public float VDCUserspan
        {
            get
            {
                return _VDCUserspan;
            }
            set
            {
                _VDCUserspan = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.VDCUserspan, value));
            }
        }

        public const string PROPKEY_VDC_OFFSET = "PROPKEY_VDC_OFFSET";
        /// <summary>
        /// Returns 1 when the key is absent; the public VDCOffset raises the notification on set.
        /// </summary>
        protected float _VDCOffset
        {
            get
            {
                if (PropBag.Contains(PROPKEY_VDC_OFFSET))
                {
                    return (float)PropBag.GetCurrentValue(PROPKEY_VDC_OFFSET);
                }
                else
                {
                    return 1f;
                }
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropSingle), PROPKEY_VDC_OFFSET, false, value); }
        }
        public float VDCOffset
        {
            get
            {
                return _VDCOffset;
            }
            set
            {
                _VDCOffset = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.VDCOffset, value));
            }
        }
        public const string PROPKEY_SWITCH_USERSPAN = "PROPKEY_SWITCH_USERSPAN";

        /// <summary>
        /// True when either switch value differs from the defaults of span 1 and offset 0. Span 1
        /// with offset 0.5 counts as calibrated, while span 1 with offset 0 does not. The
        /// comparison is exact, so any tiny difference counts.
        /// </summary>
        public bool SwitchCalibrated
        {
            get
            {
                return (
                    (SwitchUserspan != 1f)
                    || (SwitchOffset != 0f)
                    );
            }
        }
        protected float _SwitchUserspan
        {
            get
            {
                if (PropBag.Contains(PROPKEY_SWITCH_USERSPAN))
                {
                    return (float)PropBag.GetCurrentValue(PROPKEY_SWITCH_USERSPAN);
                }
                else
                {
                    return 1f;
                }
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropSingle), PROPKEY_SWITCH_USERSPAN, false, value); }
        }
        /// <summary>
        /// Read-only access to the stored span, with no setter and no notification.
        /// </summary>
        public float SwitchUserspanUnmodified
        {
            get
            {
                return _SwitchUserspan;
            }
        }
        public float SwitchUserspan
        {
            get
            {
                return _SwitchUserspan;
            }
            set
            {
                _SwitchUserspan = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.SwitchUserspan, value));
            }
        }
        public const string PROPKEY_SWITCH_OFFSET = "PROPKEY_SWITCH_OFFSET";
        protected float _SwitchOffset
        {
            get
            {
                if (PropBag.Contains(PROPKEY_SWITCH_OFFSET))
                {
                    return (float)PropBag.GetCurrentValue(PROPKEY_SWITCH_OFFSET);
                }
                else
                {
                    return 0;
                }
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropSingle), PROPKEY_SWITCH_OFFSET, false, value); }
        }
        public float SwitchOffsetUnmodified
        {
            get
            {
                return _SwitchOffset;
            }
        }
        public float SwitchOffset
        {
            get
            {
                return _SwitchOffset;
            }
            set
            {
                _SwitchOffset = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.SwitchOffset, value));
            }
        }

        public override bool Enabled
        {
            get
            {
                return base.Enabled;
            }
            set
            {
                // Any assignment throws NotSupportedException; the getter just reports the base
                // value.
                throw new NotSupportedException("ModuleMA20 does not support disabling a module");
            }
        }

        public override double GetZeroOffsetTolerance()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Decimal places per unit: mA and Switch 3, Volts 2. csDigital and any unit not listed
        /// give 0.
        /// </summary>
        public override int GetPrecision(Unit.Units unit)
        {
            int precision = 0;
            switch (unit)
            {
                case Unit.Units.csDigital:
                    break;
                case Unit.Units.mA:
                    precision = 3;
                    break;
                case Unit.Units.Volts:
                    precision = 2;
                    break;
                case Unit.Units.Switch:
                    precision = 3;
                    break;
                default:
                    break;
            }
            return precision;
        }

        public override ModuleSettings GetModuleSettings()
        {
            // Wraps the base settings in MA20Settings without adding any field of its own.
            return new MA20Settings(base.GetModuleSettings());
        }
    }
}
