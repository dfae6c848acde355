/*
 * A closed set of named electrical modes, each paired with a Unit.Units value. The constructor is
 * private, so the static fields are the only instances, and Modes gathers them for enumeration.
 * ToString returns the name and equality compares names, so a mode can be found from its text by
 * matching Name against the entries in Modes.
 */
using System.Collections.Generic;

namespace GarvoNia.Common
{
    public sealed class ElectricalMode
    {
        /// <summary>
        /// Fallback mode with no defined unit.
        /// </summary>
        public static readonly ElectricalMode UNKNOWN = new ElectricalMode("UNKNOWN", Unit.Units.Undefined);
        public static readonly ElectricalMode MA_READBACK = new ElectricalMode("MA_READBACK", Unit.Units.mA);
        public static readonly ElectricalMode MA_SOURCE = new ElectricalMode("MA_SOURCE", Unit.Units.mA);
        public static readonly ElectricalMode VDC_READBACK = new ElectricalMode("VDC_READBACK", Unit.Units.VDC);
        public static readonly ElectricalMode VDC_SOURCE = new ElectricalMode("VDC_SOURCE", Unit.Units.VDC);
        public static readonly ElectricalMode OHMS_READBACK = new ElectricalMode("OHMS_READBACK", Unit.Units.Ohm);

        public static readonly ElectricalMode PMT_INIT_10V = new ElectricalMode("PMT_INIT_10V", Unit.Units.VDC);
        public static readonly ElectricalMode PMT_INIT_6V = new ElectricalMode("PMT_INIT_6V", Unit.Units.VDC);

        public static readonly ElectricalMode SPT_POWER = new ElectricalMode("SPT_POWER", Unit.Units.VDC);
        public static readonly ElectricalMode SPT_MEASURE_SUPPLY = new ElectricalMode("SPT_MEASURE_SUPPLY", Unit.Units.VDC);
        public static readonly ElectricalMode SPT_MEASURE_OUTPUT = new ElectricalMode("SPT_MEASURE_OUTPUT", Unit.Units.VDC);
        public static readonly ElectricalMode SPT_PROGRAM = new ElectricalMode("SPT_PROGRAM", Unit.Units.VDC);

        public static readonly ElectricalMode DCT_POWER = new ElectricalMode("DCT_POWER", Unit.Units.VDC);
        /// <summary>
        /// DCT and ACT supply and output measurements use mA, while their power and program modes
        /// use VDC. The unit therefore varies within one prefix, so a formatter needs each mode's
        /// own Units rather than its prefix.
        /// </summary>
        public static readonly ElectricalMode DCT_MEASURE_SUPPLY = new ElectricalMode("DCT_MEASURE_SUPPLY", Unit.Units.mA);
        public static readonly ElectricalMode DCT_MEASURE_OUTPUT = new ElectricalMode("DCT_MEASURE_OUTPUT", Unit.Units.mA);
        public static readonly ElectricalMode DCT_PROGRAM = new ElectricalMode("DCT_PROGRAM", Unit.Units.VDC);

        public static readonly ElectricalMode ACT_POWER = new ElectricalMode("ACT_POWER", Unit.Units.VDC);
        public static readonly ElectricalMode ACT_MEASURE_SUPPLY = new ElectricalMode("ACT_MEASURE_SUPPLY", Unit.Units.mA);
        public static readonly ElectricalMode ACT_MEASURE_OUTPUT = new ElectricalMode("ACT_MEASURE_OUTPUT", Unit.Units.mA);

        /// <summary>
        /// Lists each of the 19 modes once. It is declared after all of them because static
        /// initializers run in textual order; placed above them, it would be filled with nulls.
        /// </summary>
        public static IList<ElectricalMode> Modes = new List<ElectricalMode>() { UNKNOWN, MA_READBACK, MA_SOURCE, VDC_SOURCE, VDC_READBACK,
        OHMS_READBACK, PMT_INIT_10V, PMT_INIT_6V, SPT_POWER, SPT_MEASURE_SUPPLY, SPT_MEASURE_OUTPUT, SPT_PROGRAM,
        DCT_POWER, DCT_MEASURE_SUPPLY, DCT_MEASURE_OUTPUT, DCT_PROGRAM,
        ACT_POWER, ACT_MEASURE_SUPPLY, ACT_MEASURE_OUTPUT};

        private ElectricalMode(string name, Unit.Units units)
        {
            _name = name;
            _units = units;
        }

        public override string ToString()
        {
            return _name;
        }

        public string Name
        {
            get { return _name; }
        }

        public Unit.Units Units
        {
            get { return _units; }
        }

        readonly string _name;
        Unit.Units _units;

        /// <summary>
        /// True only for another ElectricalMode with the same name. Null and other types give
        /// false. Since every instance has a distinct name, this matches reference identity.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool ret = false;
            if (obj is ElectricalMode && (obj as ElectricalMode).Name == _name)
            {
                ret = true;
            }
            return ret;
        }
    }
}
