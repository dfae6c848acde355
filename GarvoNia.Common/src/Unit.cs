using System;
using System.Collections.Generic;
using System.Linq;
using GarvoNia.UnitConversions;

namespace GarvoNia.Common
{
    /// <summary>
    /// A unit of measure as the gauges use it: the unit code (Value), the bit that stands for it in
    /// a module's unit mask (BitmaskValue), whether a pressure reads absolute or gauge, and how it
    /// is written (StringMode). Pressure and temperature conversions are handed to
    /// GarvoNia.UnitConversions.
    /// </summary>
    public class Unit
    {
        /// <summary>
        /// Unit codes. The nVision stores a unit code in one signed byte (SSensorDefBlock) and
        /// sends it as a byte (UNIT!), so every value stays below 128. The values are this
        /// program's own numbering; where the parts spell one unit several ways, the spellings
        /// share one value.
        /// </summary>
        public enum Units : sbyte
        {
            NONE = 0,
            UNKNOWN = NONE,
            Undefined = NONE,

            // The unit families a module reads in before any display unit is applied.
            PRESSURE = 1,
            BAROMETRIC = 2,
            TEMPERATURE = 3,
            AMPERES = 4,
            AMPERES_MINOR = 5,
            AMPERES_MICRO = 6,
            VDC = 7,
            VOLT = VDC,
            Volts = VDC,
            SWITCH = 8,
            Switch = SWITCH,
            csF5 = SWITCH,
            Discrete = SWITCH,

            // A user unit: slope and offset on a base unit (see UserUnit).
            USER = 9,
            User = USER,
            User1 = USER,
            UserUnit = USER,
            UserDefined = USER,
            USER_UNIT = USER,
            PSI_USER = USER,

            // Pressure.
            PSIA = 10,
            PSI = PSIA,
            PSIG = 11,
            psig = PSIG,
            atm = 12,
            BAR = 13,
            bar = BAR,
            BARG = 14,
            MILLIBAR = 15,
            mbar = MILLIBAR,
            mBar = MILLIBAR,
            mBarA = 16,
            mbarA = mBarA,
            hPa = 17,
            PA = 18,
            kPa = 19,
            MPa = 20,
            KG_cm2 = 21,
            kgfcm2 = KG_cm2,
            g_cm2 = 22,
            cmH2O4C = 23,
            cmH2O60F = 24,
            cmH2O68F = 25,
            INCHES_H2O_4_DEGSC = 26,
            inH2O_4C = INCHES_H2O_4_DEGSC,
            INCHES_H2O_60_DEGF = 27,
            inH2O_60F = INCHES_H2O_60_DEGF,
            INCHES_H2O_68_DEGF = 28,
            inH2O_68F = INCHES_H2O_68_DEGF,
            inH2O68F = INCHES_H2O_68_DEGF,
            INCHES_H2O_20_DEGSC = 29,
            InWC = 30,
            MM_H2O = 31,
            mmH2O_4C = MM_H2O,
            mmH2O_68F = 32,
            M_H2O = 33,
            FT_H2O = 34,
            INCHES_HG_0_DEGSC = 35,
            inHg = INCHES_HG_0_DEGSC,
            InHg = INCHES_HG_0_DEGSC,
            InHgA = 36,
            MM_HG_0_DEGSC = 37,
            mmHg = MM_HG_0_DEGSC,
            MillimetersMercury = MM_HG_0_DEGSC,
            mmHgA = 38,
            Torr = 39,

            // Temperature (RTD100).
            Degrees_C = 40,
            DegreesC_x1000 = 41,
            TemperatureInKelvin = 42,
            TemperatureRaw = 43,
            Ohms = 44,
            Ohm = Ohms,
            Counts = 45,

            // Electrical (MA20, MA20+).
            mA = 46,
            csDigital = 47,
            vdc1 = 48,
            VDC3 = 49,
            VDC4 = 50,
            IDC5 = 51,
            IDC6 = 52,
        }

        public enum TYPE
        {
            NONE,
            PRESSURE,
            TEMP,
            VOLT,
            AMPS,
        }

        public enum ToStringMode
        {
            PRESSURE_SHORTSTR,
            PRESSURE_LONGSTR,
            PRESSURE_ABS_SHORT_SUFFIX,
            PRESSURE_ABS_LONG_SUFFIX,
            FRIENDLYSTR,
            FRIENDLYSTR_ABS_SUFFIX,
            Temperature,
            Temperature_Abs,
            Verbose,
        }

        /// <summary>
        /// Unit-mask bits of the RTD100, one bit each in the order the module lists its units, and
        /// the psi bit of a pressure module (1, as ModulePressure gives it).
        /// </summary>
        public enum Bitmask : uint
        {
            PSI = 0x00000001,
            Ohms = 0x00000001,
            Counts = 0x00000002,
            Degrees_C = 0x00000004,
            DegreesC_x1000 = 0x00000008,
            TemperatureRaw = 0x00000010,
            TemperatureInKelvin = 0x00000020,
        }

        /// <summary>
        /// One row per unit code: its family, names, and how it converts. Scale is how many of
        /// this unit make one of the conversion code's unit (value = codeValue * Scale).
        /// </summary>
        private class UnitInfo
        {
            public Units Value;
            public TYPE Type;
            public string ShortName;
            public string LongName;
            public string HPC40ConfigName;
            public string Family;
            public string Code;
            public double Scale;
            public bool FixedReference;
        }

        // Water columns: GarvoNia.UnitConversions gives them at 4 °C; warmer water is lighter, so more of it makes one psi.
        private const double kWater4C = 999.972;
        private const double kWater60F = 999.0127;
        private const double kWater68F = 998.2071;

        private static readonly List<UnitInfo> s_units = new List<UnitInfo>()
        {
            P(Units.PSIA, "psi", "Pounds per square inch", "PSIA", "psi", 1, false),
            P(Units.PSIG, "psig", "Pounds per square inch gauge", "PSIG", "psi", 1, true),
            P(Units.atm, "atm", "Standard atmospheres", "ATM", "psi", 1 / 14.6959487755, false),
            P(Units.BAR, "bar", "Bar", "BAR", "bar", 1, false),
            P(Units.BARG, "barg", "Bar gauge", "BARG", "bar", 1, true),
            P(Units.MILLIBAR, "mbar", "Millibar", "MILLIBAR", "mbar", 1, false),
            P(Units.mBarA, "mbara", "Millibar absolute", "MBARA", "mbar", 1, true),
            P(Units.hPa, "hPa", "Hectopascals", "HPA", "mbar", 1, false),
            P(Units.PA, "Pa", "Pascals", "PA", "kPa", 1000, false),
            P(Units.kPa, "kPa", "Kilopascals", "KPA", "kPa", 1, false),
            P(Units.MPa, "MPa", "Megapascals", "MPA", "MPa", 1, false),
            P(Units.KG_cm2, "kg/cm2", "Kilograms-force per square centimetre", "KG_CM2", "kgcm2", 1, false),
            P(Units.g_cm2, "g/cm2", "Grams-force per square centimetre", "G_CM2", "kgcm2", 1000, false),
            P(Units.cmH2O4C, "cmH2O@4°C", "Centimetres of water at 4°C", "CM_H2O_4_DEGSC", "cmH2O", 1, false),
            P(Units.cmH2O60F, "cmH2O@60°F", "Centimetres of water at 60°F", "CM_H2O_60_DEGF", "cmH2O", kWater4C / kWater60F, false),
            P(Units.cmH2O68F, "cmH2O@68°F", "Centimetres of water at 68°F", "CM_H2O_68_DEGF", "cmH2O", kWater4C / kWater68F, false),
            P(Units.INCHES_H2O_4_DEGSC, "inH2O@4°C", "Inches of water at 4°C", "INCHES_H2O_4_DEGSC", "inH2O", 1, false),
            P(Units.INCHES_H2O_20_DEGSC, "inH2O@20°C", "Inches of water at 20°C", "INCHES_H2O_20_DEGSC", "inH2O", kWater4C / kWater68F, false),
            P(Units.INCHES_H2O_60_DEGF, "inH2O@60°F", "Inches of water at 60°F", "INCHES_H2O_60_DEGF", "inH2O", kWater4C / kWater60F, false),
            P(Units.INCHES_H2O_68_DEGF, "inH2O@68°F", "Inches of water at 68°F", "INCHES_H2O_68_DEGF", "inH2O", kWater4C / kWater68F, false),
            P(Units.InWC, "inWC", "Inches of water column", "INWC", "inH2O", 1, false),
            P(Units.MM_H2O, "mmH2O@4°C", "Millimetres of water at 4°C", "MM_H2O", "mmH2O", 1, false),
            P(Units.mmH2O_68F, "mmH2O@68°F", "Millimetres of water at 68°F", "MM_H2O_68_DEGF", "mmH2O", kWater4C / kWater68F, false),
            P(Units.M_H2O, "mH2O", "Metres of water", "M_H2O", "mmH2O", 0.001, false),
            P(Units.FT_H2O, "ftH2O", "Feet of water", "FT_H2O", "ftH2O", 1, false),
            P(Units.INCHES_HG_0_DEGSC, "inHg", "Inches of mercury", "INCHES_HG_0_DEGSC", "inHg", 1, false),
            P(Units.InHgA, "inHga", "Inches of mercury absolute", "INCHES_HG_A", "inHgA", 1, true),
            P(Units.MM_HG_0_DEGSC, "mmHg", "Millimetres of mercury", "MM_HG_0_DEGSC", "mmHg", 1, false),
            P(Units.mmHgA, "mmHga", "Millimetres of mercury absolute", "MM_HG_A", "mmHgA", 1, true),
            P(Units.Torr, "Torr", "Torr", "TORR", "mmHg", 1, false),
            new UnitInfo { Value = Units.USER, Type = TYPE.PRESSURE, ShortName = "User", LongName = "User unit", HPC40ConfigName = "USER", Family = "pressure", Code = "psi", Scale = 1, FixedReference = true },

            T(Units.Degrees_C, "°C", "Degrees Celsius", "DEGREES_C", "temperature", "c", 1),
            T(Units.DegreesC_x1000, "m°C", "Degrees Celsius x 1000", "DEGREES_C_X1000", "temperature", "c", 1000),
            T(Units.TemperatureInKelvin, "K", "Kelvin", "KELVIN", "temperature", "k", 1),
            T(Units.TemperatureRaw, "raw", "Raw temperature", "TEMPERATURE_RAW", null, null, 1),
            T(Units.Ohms, "Ohms", "Ohms", "OHMS", null, null, 1),
            T(Units.Counts, "counts", "Counts", "COUNTS", null, null, 1),

            E(Units.mA, TYPE.AMPS, "mA", "Milliamperes", "MA", "current", 1),
            E(Units.VDC, TYPE.VOLT, "V", "Volts DC", "VDC", "voltage", 1),
            E(Units.SWITCH, TYPE.VOLT, "Switch", "Switch", "SWITCH", null, 1),
            E(Units.csDigital, TYPE.VOLT, "Digital", "Digital", "DIGITAL", null, 1),
            E(Units.vdc1, TYPE.VOLT, "Vdc", "Volts DC", "VDC1", "voltage", 1),
            E(Units.VDC3, TYPE.VOLT, "Vdc", "Volts DC", "VDC3", "voltage", 1),
            E(Units.VDC4, TYPE.VOLT, "Vdc", "Volts DC", "VDC4", "voltage", 1),
            E(Units.IDC5, TYPE.AMPS, "mA", "Milliamperes", "IDC5", "current", 1),
            E(Units.IDC6, TYPE.AMPS, "mA", "Milliamperes", "IDC6", "current", 1),
            E(Units.AMPERES_MINOR, TYPE.AMPS, "mA", "Milliamperes", "AMPERES_MINOR", "current", 1),
            E(Units.AMPERES_MICRO, TYPE.AMPS, "µA", "Microamperes", "AMPERES_MICRO", "current", 1000),

            // Families last, so that FromString finds the plain unit of a shared name first.
            P(Units.PRESSURE, "psi", "Pounds per square inch", "PRESSURE", "psi", 1, false),
            P(Units.BAROMETRIC, "psi", "Pounds per square inch", "BAROMETRIC", "psi", 1, false),
            T(Units.TEMPERATURE, "°C", "Degrees Celsius", "TEMPERATURE", "temperature", "c", 1),
            E(Units.AMPERES, TYPE.AMPS, "mA", "Milliamperes", "AMPERES", "current", 1),
            new UnitInfo { Value = Units.NONE, Type = TYPE.NONE, ShortName = string.Empty, LongName = "None", HPC40ConfigName = "NONE", Scale = 1 },
        };

        private static readonly Dictionary<Units, UnitInfo> s_byValue = s_units.ToDictionary(u => u.Value);

        private static UnitInfo P(Units value, string shortName, string longName, string hpcName, string code, double scale, bool fixedReference)
        {
            return new UnitInfo { Value = value, Type = TYPE.PRESSURE, ShortName = shortName, LongName = longName, HPC40ConfigName = hpcName, Family = "pressure", Code = code, Scale = scale, FixedReference = fixedReference };
        }

        private static UnitInfo T(Units value, string shortName, string longName, string hpcName, string family, string code, double scale)
        {
            return new UnitInfo { Value = value, Type = TYPE.TEMP, ShortName = shortName, LongName = longName, HPC40ConfigName = hpcName, Family = family, Code = code, Scale = scale };
        }

        private static UnitInfo E(Units value, TYPE type, string shortName, string longName, string hpcName, string family, double scale)
        {
            return new UnitInfo { Value = value, Type = type, ShortName = shortName, LongName = longName, HPC40ConfigName = hpcName, Family = family, Code = family, Scale = scale };
        }

        private static UnitInfo Info(Units value)
        {
            UnitInfo info;
            if (!s_byValue.TryGetValue(value, out info))
            {
                info = s_byValue[Units.NONE];
            }
            return info;
        }

        private readonly Units _value;
        private readonly uint _bitmaskValue;

        public Unit(Units unit)
            : this(unit, 0u)
        {
        }

        public Unit(Units unit, uint bitmask)
        {
            _value = unit;
            _bitmaskValue = bitmask;
            switch (Info(unit).Type)
            {
                case TYPE.PRESSURE:
                    StringMode = ToStringMode.PRESSURE_SHORTSTR;
                    break;
                case TYPE.TEMP:
                    StringMode = ToStringMode.Temperature;
                    break;
                default:
                    StringMode = ToStringMode.FRIENDLYSTR;
                    break;
            }
        }

        public Unit(Unit unit)
            : this(unit.Value, unit.BitmaskValue)
        {
            Absolute = unit.Absolute;
            StringMode = unit.StringMode;
        }

        public Units Value
        {
            get { return _value; }
        }

        public uint BitmaskValue
        {
            get { return _bitmaskValue; }
        }

        public TYPE UnitType
        {
            get { return Info(ConversionUnit).Type; }
        }

        /// <summary>
        /// True when a pressure reads absolute; the suffixed string modes show it.
        /// </summary>
        public bool Absolute { get; set; }

        public ToStringMode StringMode { get; set; }

        public virtual string ShortName
        {
            get { return Info(_value).ShortName; }
        }

        public virtual string LongName
        {
            get { return Info(_value).LongName; }
        }

        /// <summary>
        /// The name of the unit in an HPC40/HPC50 settings file (AvailableUnits lists).
        /// </summary>
        public string HPC40ConfigName
        {
            get { return Info(_value).HPC40ConfigName; }
        }

        /// <summary>
        /// The unit the value is converted through; a user unit converts through its base unit.
        /// </summary>
        protected virtual Units ConversionUnit
        {
            get { return _value; }
        }

        public override string ToString()
        {
            string result;
            switch (StringMode)
            {
                case ToStringMode.PRESSURE_LONGSTR:
                    result = LongName;
                    break;
                case ToStringMode.PRESSURE_ABS_SHORT_SUFFIX:
                case ToStringMode.FRIENDLYSTR_ABS_SUFFIX:
                    result = ShortName + ShortSuffix();
                    break;
                case ToStringMode.PRESSURE_ABS_LONG_SUFFIX:
                    result = LongName + (HasSuffix() ? (Absolute ? " absolute" : " gauge") : string.Empty);
                    break;
                case ToStringMode.Verbose:
                    result = string.IsNullOrEmpty(ShortName) ? LongName : string.Format("{0} ({1})", LongName, ShortName);
                    break;
                default:
                    result = ShortName;
                    break;
            }
            return result;
        }

        private bool HasSuffix()
        {
            UnitInfo info = Info(_value);
            return info.Type == TYPE.PRESSURE && !info.FixedReference;
        }

        private string ShortSuffix()
        {
            if (!HasSuffix())
            {
                return string.Empty;
            }
            string suffix = Absolute ? "a" : "g";
            return ShortName.All(char.IsLetter) ? suffix : " " + suffix;
        }

        /// <summary>
        /// Two units are equal when their codes match and, where both carry a mask bit, their bits
        /// match too: a unit made from its code alone (bitmask 0) finds the same unit in a module's
        /// list, while the five user units of a module stay apart.
        /// </summary>
        public override bool Equals(object obj)
        {
            Unit other = obj as Unit;
            if (other == null)
            {
                return false;
            }
            return other._value == _value
                && (other.BitmaskValue == BitmaskValue || other.BitmaskValue == 0 || BitmaskValue == 0);
        }

        public override int GetHashCode()
        {
            return (int)_value;
        }

        public static double Convert(double value, Unit from, Unit to)
        {
            UserUnit userFrom = from as UserUnit;
            if (userFrom != null)
            {
                value = (value - userFrom.Offset) / userFrom.Slope;
            }
            double result = Convert(value, from.ConversionUnit, to.ConversionUnit);
            UserUnit userTo = to as UserUnit;
            if (userTo != null)
            {
                result = result * userTo.Slope + userTo.Offset;
            }
            return result;
        }

        /// <summary>
        /// Converts between units of one family (pressure, temperature, current, voltage). Units
        /// that have no conversion (switch, counts, ohms) or belong to different families give the
        /// value back unchanged.
        /// </summary>
        public static double Convert(double value, Units from, Units to)
        {
            UnitInfo fromInfo = Info(from);
            UnitInfo toInfo = Info(to);
            if (from == to || fromInfo.Family == null || fromInfo.Family != toInfo.Family)
            {
                return value;
            }
            double result;
            switch (fromInfo.Family)
            {
                case "pressure":
                    result = new PressureValue(value / fromInfo.Scale, fromInfo.Code).AsUnit(toInfo.Code);
                    break;
                case "temperature":
                    TemperatureValue temperature = new TemperatureValue(value / fromInfo.Scale, fromInfo.Code);
                    result = (toInfo.Code == "k") ? temperature.AsKelvin() : temperature.AsCelsius();
                    break;
                default:
                    result = value / fromInfo.Scale;
                    break;
            }
            return result * toInfo.Scale;
        }

        /// <summary>
        /// Reads a unit name as the devices and settings files write it: the HPC40 config name, the
        /// code's own name, the short name or the long name, in any case. Throws ArgumentException
        /// for a name that is none of these.
        /// </summary>
        public static Units FromString(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            string text = name.Trim();
            foreach (UnitInfo info in s_units)
            {
                if (string.Equals(info.HPC40ConfigName, text, StringComparison.OrdinalIgnoreCase))
                {
                    return info.Value;
                }
            }
            foreach (string enumName in Enum.GetNames(typeof(Units)))
            {
                if (string.Equals(enumName, text, StringComparison.OrdinalIgnoreCase))
                {
                    return (Units)Enum.Parse(typeof(Units), enumName);
                }
            }
            foreach (UnitInfo info in s_units)
            {
                if (text.Length > 0 && (string.Equals(info.ShortName, text, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(info.LongName, text, StringComparison.OrdinalIgnoreCase)))
                {
                    return info.Value;
                }
            }
            throw new ArgumentException(string.Format("Unknown unit: {0}", name));
        }

        /// <summary>
        /// The units an HPC40/HPC50 module of the given kind can be set to.
        /// </summary>
        public static List<Unit> GetAllUnitsOfTypeForHPC40(TYPE type)
        {
            Units[] units;
            switch (type)
            {
                case TYPE.PRESSURE:
                    units = new Units[]
                    {
                        Units.PSIA, Units.PSIG, Units.BAR, Units.BARG,
                        Units.FT_H2O, Units.INCHES_H2O_4_DEGSC, Units.INCHES_H2O_20_DEGSC, Units.INCHES_H2O_60_DEGF,
                        Units.INCHES_H2O_68_DEGF, Units.M_H2O, Units.MM_H2O, Units.INCHES_HG_0_DEGSC,
                        Units.MM_HG_0_DEGSC, Units.MILLIBAR, Units.USER
                    };
                    break;
                case TYPE.TEMP:
                    units = new Units[] { Units.Degrees_C, Units.TemperatureInKelvin };
                    break;
                case TYPE.VOLT:
                    units = new Units[] { Units.VDC };
                    break;
                case TYPE.AMPS:
                    units = new Units[] { Units.mA };
                    break;
                default:
                    units = new Units[0];
                    break;
            }
            return units.Select(u => new Unit(u)).ToList();
        }
    }

    /// <summary>
    /// A unit the user defines on a base unit: value = baseValue * Slope + Offset, shown with
    /// Resolution decimals under its own Name.
    /// </summary>
    public class UserUnit : Unit
    {
        public UserUnit(uint bitmask, string name, Units baseUnit, float slope, float offset, byte resolution)
            : this(bitmask, name, baseUnit, slope, offset, resolution, false)
        {
        }

        public UserUnit(uint bitmask, string name, Units baseUnit, float slope, float offset, byte resolution, bool absolute)
            : base(Units.USER, bitmask)
        {
            Name = name;
            BaseUnit = baseUnit;
            Slope = slope;
            Offset = offset;
            Resolution = resolution;
            Absolute = absolute;
        }

        public string Name { get; set; }

        public Units BaseUnit { get; private set; }

        public float Slope { get; set; }

        public float Offset { get; set; }

        public byte Resolution { get; set; }

        public override string ShortName
        {
            get { return Name; }
        }

        public override string LongName
        {
            get { return Name; }
        }

        protected override Units ConversionUnit
        {
            get { return BaseUnit; }
        }

        /// <summary>
        /// Two user units are equal when, beyond the code and mask bit, their name, base unit,
        /// slope, offset, resolution and absolute flag match, so an edit to any of them is a
        /// change. Against a plain Unit only the code and bit count, as in Unit.Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            UserUnit other = obj as UserUnit;
            if (other == null)
            {
                return base.Equals(obj);
            }
            return base.Equals(other) && other.Name == Name && other.BaseUnit == BaseUnit && other.Slope == Slope
                && other.Offset == Offset && other.Resolution == Resolution && other.Absolute == Absolute;
        }

        // A user unit may equal a plain Unit of its code, so it keeps the code's hash.
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
