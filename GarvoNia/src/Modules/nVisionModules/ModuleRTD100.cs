/*
 * Represents an RTD100 temperature module in a chassis slot and moves its ice point, lead type and
 * three RTD coefficients between a property bag and the instrument. Static Identify checks a slot
 * before an instance is built, and the constructor seeds defaults into the bag. ReadDetails fills
 * the bag from a ChassisnVision with one batched query. WriteChanges sends only the properties the
 * bag reports as changed since the last successful write. The private bag-backed properties store
 * values silently, while the public ones also raise a property-changed event. On a
 * ChassisCalFixture the settings cannot be written, but TakeReading returns raw counts and ohms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using NLog;

namespace GarvoNia.Modules.nVisionModules
{
    public class ModuleRTD100 : ModulenVision
    {
        #region --- Construction/Destruction/Factory ---

        /// <summary>
        /// A named set of coefficients. Equals and GetHashCode ignore Name, so two sets with
        /// different names but the same A, B and C compare equal and hash alike.
        /// </summary>
        public struct RTDCoeffs
        {
            public string Name;
            public float A;
            public float B;
            public float C;
            public RTDCoeffs(string name, float a, float b, float c) { Name = name; A = a; B = b; C = c; }
            public override string ToString() { return Name; }
            public override bool Equals(object obj)
            {
                if (obj == null || !(obj is RTDCoeffs)) return false;
                if (A != ((RTDCoeffs)obj).A || B != ((RTDCoeffs)obj).B || C != ((RTDCoeffs)obj).C) return false;
                return true;
            }
            public override int GetHashCode()
            {
                // The XOR of the three coefficient hashes matches Equals, which also compares only
                // A, B and C.
                return A.GetHashCode() ^ B.GetHashCode() ^ C.GetHashCode();
            }
        }

        /// <summary>
        /// Wraps the wire count. The enum values equal the byte the module uses, so _3Wire converts
        /// to 3 and back.
        /// </summary>
        public class LeadType
        {
            // This will handle any enumerations necessary between instructionset and external interface
            public enum Lead { _2Wire = 2, _3Wire = 3, _4Wire = 4 }
            Lead _lead;

            public LeadType(Lead lead) { _lead = lead; }
            /// <summary>
            /// There is no range check. A byte such as 5 becomes an undefined Lead, which ToString
            /// renders as an empty string and ModuleValue returns unchanged.
            /// </summary>
            public LeadType(byte moduleValue) { _lead = (Lead)moduleValue; }
            public byte ModuleValue { get { return (byte)_lead; } }
            public override bool Equals(object obj)
            {
                // The type comparison is exact, so an instance of a subclass never equals a
                // LeadType.
                return obj != null && obj.GetType() == typeof(LeadType) && ((LeadType)obj)._lead == _lead;
            }
            public override int GetHashCode() { return _lead.GetHashCode(); }
            public override string ToString()
            {
                string retStr = string.Empty;
                switch (_lead)
                {
                    case Lead._2Wire:
                        retStr = "2 - Wire";
                        break;
                    case Lead._3Wire:
                        retStr = "3 - Wire";
                        break;
                    case Lead._4Wire:
                        retStr = "4 - Wire";
                        break;
                }
                return retStr;
            }
        }

        /// <summary>
        /// Determines if there is a Rtd
        /// </summary>
        /// <param name="slotNumber"></param>
        /// <param name="chassis"></param>
        /// <returns></returns>
        public static bool Identify(byte slotNumber, IChassisModular chassis)
        {
            // Only the exact types ChassisnVision and ChassisCalFixture are recognised. Any other
            // chassis type, including a subclass of either, leaves the result Empty and returns
            // false.
            bool retval = false;
            ModuleTypes identifiedModule = ModuleTypes.Empty;
            if (chassis.GetType() == typeof(ChassisnVision))
            {
                // The byte read for this slot is cast straight to ModuleTypes and compared with
                // RTD100 below.
                identifiedModule = (ModuleTypes)chassis.ReadByte(kstrModuleCommand + string.Format(kstrReadModuleTypeFormat, slotNumber), 0);
            }
            else if (chassis.GetType() == typeof(ChassisCalFixture))
            {
                // The slot number plays no part on the fixture. The trimmed reply must match the
                // fixed string exactly.
                if (chassis.ReadString(kstrCalFixtureReadModuleType, "").Trim() == "$b@")
                {
                    identifiedModule = ModuleTypes.RTD100;
                }
            }

            if (ModuleTypes.RTD100 == identifiedModule)
            {
                retval = true;
            }

            return retval;
        }

        /// <summary>
        /// Lists the five units this module offers and starts in Ohms. The coefficient and
        /// ice-point defaults go through the private bag-backed setters, so they are stored in
        /// PropBag without raising property-changed events.
        /// </summary>
        public ModuleRTD100(byte slotNumber, ChassisBase chassis)
            : base(slotNumber, ModuleTypes.RTD100, chassis)
        {
            // selectable units
            _availableUnits.Add(new Unit(Unit.Units.Ohms, (uint)Unit.Bitmask.Ohms));
            _availableUnits.Add(new Unit(Unit.Units.Counts, (uint)Unit.Bitmask.Counts));
            _availableUnits.Add(new Unit(Unit.Units.Degrees_C, (uint)Unit.Bitmask.Degrees_C));
            _availableUnits.Add(new Unit(Unit.Units.DegreesC_x1000, (uint)Unit.Bitmask.DegreesC_x1000));
            _availableUnits.Add(new Unit(Unit.Units.TemperatureRaw, (uint)Unit.Bitmask.TemperatureRaw));

            _defaultUnit = new Unit(Unit.Units.Ohms, (uint)Unit.Bitmask.Ohms);

            _RTDCoeffA = 0.0039083f;
            _RTDCoeffB = -5.775e-07f;
            _RTDCoeffC = -4.183e-12f;

            _RTDIcePoint = 100;

            // Defaults to three-wire. ReadDetails replaces this with the module's own setting when
            // that response verifies.
            _leadType = new LeadType(LeadType.Lead._3Wire);
        }

        /// <summary>
        /// Gets the display name of the module
        /// </summary>
        public static string AsString()
        {
            return "RTD100 Module";
        }

        #endregion --- Construction/Destruction/Factory ---

        #region --- Constants ---
        /// <summary>
        /// The query formats take the slot number as {0}, and the write formats also take the value
        /// as {1}. Values in formats marked HEX travel as ASCII hex text, while the lead-type write
        /// sends the plain byte.
        /// </summary>
        private const string kstrReadIcepointFormatHEX = "RTDICEPOINT? {0} HEX";
        private const string kstrWriteIcepointFormatHEX = "RTDICEPOINT! {0} HEX {1}";

        private const string kstrReadLeadTypeFormatHEX = "RTDLEADTYPE? {0} HEX";
        private const string kstrWriteLeadTypeFormat = "RTDLEADTYPE! {0} {1}";

        private const string kstrReadRTDCoeffAFormatHEX = "RTDCOEFFA? {0} HEX";
        private const string kstrWriteRTDCoeffAFormatHEX = "RTDCOEFFA! {0} HEX {1}";
        private const string kstrReadRTDCoeffBFormatHEX = "RTDCOEFFB? {0} HEX";
        private const string kstrWriteRTDCoeffBFormatHEX = "RTDCOEFFB! {0} HEX {1}";
        private const string kstrReadRTDCoeffCFormatHEX = "RTDCOEFFC? {0} HEX";
        private const string kstrWriteRTDCoeffCFormatHEX = "RTDCOEFFC! {0} HEX {1}";


        /// <summary>
        /// PropBag key for ice point
        /// </summary>
        public const string PROPKEY_RTDICEPOINT = "PROPKEY_RTDICEPOINT";

        /// <summary>
        /// PropBag key for lead type
        /// </summary>
        public const string PROPKEY_RTDLEADTYPE = "PROPKEY_RTDLEADTYPE";

        /// <summary>
        /// PropBag key for coeff A
        /// </summary>
        public const string PROPKEY_RTDCOEFF_A = "PROPKEY_RTDCOEFF_A";

        /// <summary>
        /// PropBag key for coeff B
        /// </summary>
        public const string PROPKEY_RTDCOEFF_B = "PROPKEY_RTDCOEFF_B";

        /// <summary>
        /// PropBag key for coeff C
        /// </summary>
        public const string PROPKEY_RTDCOEFF_C = "PROPKEY_RTDCOEFF_C";

        #endregion --- Constants ---

        #region --- Public Properties ---

        /// <summary>
        /// Gets/sets the ice point
        /// </summary>
        Single _RTDIcePoint
        {
            get
            {
                // Each private property keeps its value in PropBag under its key. Until the key
                // exists, the getter returns Single.MinValue as an unset marker.
                if (PropBag.Contains(PROPKEY_RTDICEPOINT)) return (Single)PropBag.GetCurrentValue(PROPKEY_RTDICEPOINT);
                return Single.MinValue;
            }
            // No change event is raised from here, so values read from the instrument are stored
            // silently.
            set { PropBag.CreatePropertyOrSetValue(typeof(PropSingle), PROPKEY_RTDICEPOINT, false, value); }
        }

        /// <summary>
        /// Gets/sets the ice point
        /// </summary>
        public Single RTDIcepoint
        {
            get { return _RTDIcePoint; }
            set
            {
                // Stores the value first and notifies afterwards, so handlers that read
                // RTDIcepoint see the new value.
                _RTDIcePoint = value;
                OnPropertyChanged(new GarvoNia.Common.LANMEREX_PropChangedEventArgs(this, Prop.RTDIcePoint, value));
            }
        }


        /// <summary>
        /// Returns the number of wires
        /// </summary>
        LeadType _leadType
        {
            get
            {
                // Returns null when no lead type has been stored.
                if (PropBag.Contains(PROPKEY_RTDLEADTYPE)) return (LeadType)PropBag.GetCurrentValue(PROPKEY_RTDLEADTYPE);
                return null;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropLeadType), PROPKEY_RTDLEADTYPE, false, value); }
        }

        /// <summary>
        /// Gets the lead Type
        /// </summary>
        public LeadType Lead
        {
            get { return _leadType; }
            set
            {
                _leadType = value;
                OnPropertyChanged(new GarvoNia.Common.LANMEREX_PropChangedEventArgs(this, Prop.RTDLeadType, value));
            }
        }


        /// <summary>
        /// Gets/sets rtd coeffs A
        /// </summary>
        Single _RTDCoeffA
        {
            get
            {
                if (PropBag.Contains(PROPKEY_RTDCOEFF_A)) return (Single)PropBag.GetCurrentValue(PROPKEY_RTDCOEFF_A);
                return Single.MinValue;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropSingle), PROPKEY_RTDCOEFF_A, false, value); }
        }

        /// <summary>
        /// Gets/sets rtd coeffs A
        /// </summary>
        public float RTDCoeffA
        {
            // RTDCoeffA, B and C follow the same pattern as RTDIcepoint. The setter stores through
            // the bag-backed property and then raises a property-changed event carrying its own
            // Prop value.
            get { return _RTDCoeffA; }
            set
            {
                _RTDCoeffA = value;
                OnPropertyChanged(new GarvoNia.Common.LANMEREX_PropChangedEventArgs(this, Prop.RTDCoeffA, value));
            }
        }


        /// <summary>
        /// Gets/sets rtd coeffs B
        /// </summary>
        Single _RTDCoeffB
        {
            get
            {
                if (PropBag.Contains(PROPKEY_RTDCOEFF_B)) return (Single)PropBag.GetCurrentValue(PROPKEY_RTDCOEFF_B);
                return Single.MinValue;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropSingle), PROPKEY_RTDCOEFF_B, false, value); }
        }

        /// <summary>
        /// Gets/sets rtd coeffs B
        /// </summary>
        public float RTDCoeffB
        {
            get { return _RTDCoeffB; }
            set
            {
                _RTDCoeffB = value;
                OnPropertyChanged(new GarvoNia.Common.LANMEREX_PropChangedEventArgs(this, Prop.RTDCoeffB, value));
            }
        }


        /// <summary>
        /// Gets/sets rtd coeffs C
        /// </summary>
        Single _RTDCoeffC
        {
            get
            {
                if (PropBag.Contains(PROPKEY_RTDCOEFF_C)) return (Single)PropBag.GetCurrentValue(PROPKEY_RTDCOEFF_C);
                return Single.MinValue;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropSingle), PROPKEY_RTDCOEFF_C, false, value); }
        }

        /// <summary>
        /// Gets/sets rtd coeffs C
        /// </summary>
        public float RTDCoeffC
        {
            get { return _RTDCoeffC; }
            set
            {
                _RTDCoeffC = value;
                OnPropertyChanged(new GarvoNia.Common.LANMEREX_PropChangedEventArgs(this, Prop.RTDCoeffC, value));
            }
        }


        #endregion --- Public Properties ---

        #region --- Public Methods ---

        /// <summary>
        /// Writes the module changes
        /// </summary>
        /// <returns>true on success</returns>
        public override bool WriteChanges()
        {
            // The base class writes its own properties first. The result is true when either the
            // base write or the chassis-specific write reports success. Other chassis types add
            // nothing here.
            bool retVal = base.WriteChanges();

            if (be.GetType() == typeof(ChassisnVision))
            {
                retVal |= WriteChangesnVision();
            }
            else if (be.GetType() == typeof(ChassisCalFixture))
            {
                retVal |= WriteChangesCalFixture();
            }
            return retVal;
        }

        /// <summary>
        /// Reads the details for the object from the instrument
        /// </summary>
        /// <returns>true on success</returns>
        public override bool ReadDetails()
        {
            bool retVal = base.ReadDetails();
            try
            {
                if (be.GetType() == typeof(ChassisnVision))
                {
                    // All five queries go out in one ReadStrings call. The responses are consumed
                    // below in the same order, so the order of this array and the order of the
                    // blocks that follow must match.
                    string[] rawReadings = be.ReadStrings(new string[] {
                        string.Format("MOD:" + kstrReadIcepointFormatHEX, SlotNumber),
                        string.Format(kstrReadLeadTypeFormatHEX, SlotNumber),
                        string.Format(kstrReadRTDCoeffAFormatHEX, SlotNumber),
                        string.Format(kstrReadRTDCoeffBFormatHEX, SlotNumber),
                        string.Format(kstrReadRTDCoeffCFormatHEX, SlotNumber)}
                    );
                    int iResultCode;
                    string sRetVal;
                    // k indexes rawReadings, and each check below increments it before testing. A
                    // response that fails verification or has a negative result code leaves that
                    // value unchanged but keeps the later responses aligned.
                    int k = 0;

                    // RTDICEPOINT
                    if (be.VerifyResponse(rawReadings[k++], out iResultCode, out sRetVal) && iResultCode >= 0)
                    {
                        // The reply is ASCII hex decoded to a float and stored through the private
                        // property, so reading from the instrument raises no change events.
                        _RTDIcePoint = GarvoNia.Common.Util.AsciiHex.ToFloat(sRetVal, true);
                    }

                    // RTDLEADTYPE
                    if (be.VerifyResponse(rawReadings[k++], out iResultCode, out sRetVal) && iResultCode >= 0)
                    {
                        // The lead type arrives as hex text; for example, a reply of 3 parses to 3
                        // and becomes _3Wire. For 2 to 4, hex and decimal agree, which matters
                        // because the write sends the byte in decimal.
                        _leadType = new LeadType(Convert.ToByte(sRetVal, 16));
                    }

                    // RTDCOEFFA
                    if (be.VerifyResponse(rawReadings[k++], out iResultCode, out sRetVal) && iResultCode >= 0)
                    {
                        _RTDCoeffA = GarvoNia.Common.Util.AsciiHex.ToFloat(sRetVal, true);
                    }

                    // RTDCOEFFB
                    if (be.VerifyResponse(rawReadings[k++], out iResultCode, out sRetVal) && iResultCode >= 0)
                    {
                        _RTDCoeffB = GarvoNia.Common.Util.AsciiHex.ToFloat(sRetVal, true);
                    }

                    // RTDCOEFFC
                    if (be.VerifyResponse(rawReadings[k++], out iResultCode, out sRetVal) && iResultCode >= 0)
                    {
                        _RTDCoeffC = GarvoNia.Common.Util.AsciiHex.ToFloat(sRetVal, true);
                    }


                }
                // A fixture read counts as success whatever the base class returned, since nothing
                // is queried here.
                if (be.GetType() == typeof(ChassisCalFixture))
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a malformed hex reply or too few responses, is logged and
                // turns the whole read into a failure. Values stored before the exception are
                // kept.
                Trace.TraceError(ex.Message);
                retVal = false;
            }
            return retVal;
        }

        #endregion --- Public Methods ---

        #region --- Private Methods ---

        /// <summary>
        /// Private function that writes changes to instrument
        /// </summary>
        /// <returns></returns>
        bool WriteChangesnVision()
        {
            // Walks only the properties changed since the last successful write. A property is
            // marked written only when WriteString succeeds, so a failed write stays pending and
            // is sent again on the next call.
            foreach (PropObject prop in PropBag.ChangedPropObjFromLastWritten)
            {
                try
                {
                    switch (prop.Name)
                    {
                        case PROPKEY_RTDCOEFF_A:
                            // Each write puts the slot number and the current value, as ASCII hex,
                            // into the matching command.
                            if (WriteString(string.Format(kstrWriteRTDCoeffAFormatHEX, SlotNumber, RTDCoeffA.AsASCIIHex(true))))
                            {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_RTDCOEFF_A);
                            }
                            break;
                        case PROPKEY_RTDCOEFF_B:
                            if (WriteString(string.Format(kstrWriteRTDCoeffBFormatHEX, SlotNumber, RTDCoeffB.AsASCIIHex(true))))
                            {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_RTDCOEFF_B);
                            }
                            break;
                        case PROPKEY_RTDCOEFF_C:
                            if (WriteString(string.Format(kstrWriteRTDCoeffCFormatHEX, SlotNumber, RTDCoeffC.AsASCIIHex(true))))
                            {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_RTDCOEFF_C);
                            }
                            break;
                        case PROPKEY_RTDICEPOINT:
                            if (WriteString(string.Format(kstrWriteIcepointFormatHEX, SlotNumber, AsciiHex.AsASCIIHex(RTDIcepoint, true))))
                            {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_RTDICEPOINT);
                            }
                            break;
                        case PROPKEY_RTDLEADTYPE:
                            // The lead type is sent as a plain decimal byte, for example 3 for
                            // three-wire, without the HEX marker.
                            if (WriteString(string.Format(kstrWriteLeadTypeFormat, SlotNumber, Lead.ModuleValue)))
                            {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_RTDLEADTYPE);
                            }
                            break;
                        // Any other key in the changed list only logs a warning and is not marked
                        // written.
                        default:
                            Trace.TraceWarning(System.Reflection.MethodBase.GetCurrentMethod().Name + "- Unknown property type");
                            break;

                    }
                }
                catch (Exception ex)
                {
                    // The catch sits inside the loop, so one failing property does not stop the
                    // others.
                    Trace.TraceError(System.Reflection.MethodBase.GetCurrentMethod().Name + "-" + ex.Message);
                }
            }

            // Success means HasChanges reports nothing left pending after the loop.
            return !HasChanges;
        }

        /// <summary>
        /// The fixture accepts none of these settings. Each change is logged as unsupported and
        /// left unmarked, and lead-type changes reach the default branch as an unknown property.
        /// </summary>
        bool WriteChangesCalFixture()
        {
            foreach (PropObject prop in PropBag.ChangedPropObjFromLastWritten)
            {
                try
                {
                    switch (prop.Name)
                    {
                        case PROPKEY_RTDCOEFF_A:
                        case PROPKEY_RTDCOEFF_B:
                        case PROPKEY_RTDCOEFF_C:
                        case PROPKEY_RTDICEPOINT:
                            Trace.TraceError(System.Reflection.MethodBase.GetCurrentMethod().Name + "-Writing this property is not supported");
                            break;
                        default:
                            Trace.TraceWarning(System.Reflection.MethodBase.GetCurrentMethod().Name + "- Unknown property type");
                            break;

                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(System.Reflection.MethodBase.GetCurrentMethod().Name + "-" + ex.Message);
                }
            }

            return !HasChanges;
        }

        #endregion --- Private Methods ---

        #region --- Overrides ---

        /// <summary>
        /// Gets the product ID
        /// </summary>
        public override ProductIDs ProductID
        {
            get { return ProductIDs.RTDModule; }
        }

        /// <summary>
        /// Builds a unit list from a bitmask, one Unit per set bit, in a fixed order. For example,
        /// a mask holding the Ohms and Degrees_C bits yields Ohms then Degrees_C, and a mask of 0
        /// yields an empty list.
        /// </summary>
        internal static List<Unit> GetUnitList(uint dwUnitBitmask)
        {
            List<Unit> retVal = new List<Unit>();

            if ((dwUnitBitmask & ((uint)Unit.Bitmask.Ohms)) != 0) retVal.Add(new Unit(Unit.Units.Ohms, (uint)Unit.Bitmask.Ohms));
            if ((dwUnitBitmask & ((uint)Unit.Bitmask.Counts)) != 0) retVal.Add(new Unit(Unit.Units.Counts, (uint)Unit.Bitmask.Counts));
            if ((dwUnitBitmask & ((uint)Unit.Bitmask.Degrees_C)) != 0) retVal.Add(new Unit(Unit.Units.Degrees_C, (uint)Unit.Bitmask.Degrees_C));
            if ((dwUnitBitmask & ((uint)Unit.Bitmask.DegreesC_x1000)) != 0) retVal.Add(new Unit(Unit.Units.DegreesC_x1000, (uint)Unit.Bitmask.DegreesC_x1000));
            if ((dwUnitBitmask & ((uint)Unit.Bitmask.TemperatureRaw)) != 0) retVal.Add(new Unit(Unit.Units.TemperatureRaw, (uint)Unit.Bitmask.TemperatureRaw));
            if ((dwUnitBitmask & ((uint)Unit.Bitmask.TemperatureInKelvin)) != 0) retVal.Add(new Unit(Unit.Units.TemperatureInKelvin, (uint)Unit.Bitmask.TemperatureInKelvin));

            return retVal;
        }

        /// <summary>
        /// Gets the module image
        /// </summary>
        public override Image Image
        {
            get { return GarvoNia.Chassis.Common.Properties.Resources.RTD100_48; }
        }

        /// <summary>
        /// Reading defers to the base class, and any attempt to set the value throws
        /// NotSupportedException.
        /// </summary>
        public override bool Enabled
        {
            get { return base.Enabled; }
            set { throw new NotSupportedException("ModuleRTD100 does not support disabling a module"); }
        }

        #region --- CalFixture Only ---

        /// <summary>
        /// Takes a Temperature readings off the module.
        /// </summary>
        /// <param name="tCounts"></param>
        /// <param name="rCounts"></param>
        /// <param name="ohms"></param>
        public void TakeReading(out int tCounts, out int rCounts, out float ohms)
        {
            // All outputs start at zero. They stay zero on any chassis other than
            // ChassisCalFixture, or when the send gets no reply.
            tCounts = 0;
            rCounts = 0;
            ohms = 0;

            if (be.GetType() == typeof(ChassisCalFixture))
            {
                try
                {
                    string buffer;

                    // The reply to *i is trimmed and split on commas. Fields 1 to 3 are used, and
                    // field 0 is ignored.
                    if (be.Send(SlotNumber, "*i\r", out buffer))
                    {
                        buffer = buffer.Trim();

                        string[] tokens = buffer.Split(',');

                        // Field 1 is parsed as an unsigned value and reinterpreted as a signed int
                        // for rCounts. Field 2 is parsed as tCounts.
                        UInt32 bitmasks = Convert.ToUInt32(tokens[1]);
                        rCounts = (Int32)bitmasks;
                        tCounts = Convert.ToInt32(tokens[2]);
                        // Field 3 is hex text turned into bytes, and the first four bytes are read
                        // as a float by BitConverter, which uses the machine's byte order.
                        byte[] systemVoltages = AsciiHex.ToBytesBigEndian(tokens[3]);
                        ohms = BitConverter.ToSingle(systemVoltages, 0);
                    }
                    else
                    {
                        LogManager.GetCurrentClassLogger().Error("No response from *i on slot {0}", SlotNumber);
                    }
                }
                catch (Exception ex)
                {
                    // Any parse error, such as a reply with fewer than four fields, is logged and
                    // rethrown as InvalidOperationException without the original as its inner
                    // exception.
                    LogManager.GetCurrentClassLogger().ErrorException(ex.Message, ex);
                    throw new InvalidOperationException("Take Reading failed");
                }
            }
        }
        #endregion  --- CalFixture Only ---

        public override double GetZeroOffsetTolerance()
        {
            throw new NotSupportedException("ModuleRTD100 does not support a zero offset tolerance");
        }

        public override int GetPrecision(Unit.Units unit)
        {
            // Returns 3 for the five units the constructor offers and 0 for any other, such as
            // TemperatureInKelvin from GetUnitList.
            int precision = 0;
            switch (unit)
            {
                case Unit.Units.DegreesC_x1000:
                case Unit.Units.Ohms:
                case Unit.Units.Counts:
                case Unit.Units.Degrees_C:
                case Unit.Units.TemperatureRaw:
                    precision = 3;
                    break;
            }
            return precision;
        }
        #endregion --- Overrides ---
    }
}
