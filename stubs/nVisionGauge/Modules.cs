// The stand-in's second module set, chosen when it starts (Gauge(port, ModuleSet.RtdMa20), or
// "--rtd-ma20" on the command line): an RTD100 in the lower bay (slot 1) and an MA20 in the upper
// (slot 2), with the BARO. Each answers the module commands ("MOD:" subsystem) that GarvoNia's
// ModuleRTD100 and ModuleMA20 send and that nVisionConfig's ConfigRTDForm, ConfigMA20Form and
// SwitchTestCalibrationForm reach through them, from its own state:
// * RTD100: RTDICEPOINT, RTDCOEFFA/B/C (floats, HEX), RTDLEADTYPE (written as 2, 3 or 4, read as
//   two hex digits). Its sensor is a Pt100 (385) whose temperature the sampler moves; the module
//   reads its resistance and answers, in its reading unit: Ohms (through UserO and UserS), °C and
//   °C x1000 (those ohms through its ice point and coefficients, Callendar-Van Dusen), Counts (the
//   raw resistance against a 500 ohm reference, 24 bits) and TemperatureRaw (the raw resistance in °C).
// * MA20: MA20ASlope/AOffset, MA20VSlope/VOffset, MA20SSlope/SOffset (floats, HEX). It reads a loop
//   current and the voltage on its switch connections (about 1.05 V open, 0.03 V shorted; a test
//   shorts them with SwitchClosed). In mA it answers (current + AOffset) * ASlope; in volts the
//   voltage through the VDC calibration and then the switch calibration, the value
//   SwitchTestCalibrationForm reads and takes the switch calibration back out of; in Switch and
//   csDigital 1 (open) or 0 (closed), that value against the 0.5 threshold.
// UNIT! takes only the units the module offers (ModuleRTD100's and ModuleMA20's lists).
using System;
using System.Linq;
using Units = GarvoNia.Common.Unit.Units;

namespace NVisionGauge
{
    /// <summary>The modules in the two bays beside the BARO.</summary>
    public enum ModuleSet
    {
        /// <summary>Lower and upper pressure modules.</summary>
        Pressure,
        /// <summary>An RTD100 in the lower bay, an MA20 in the upper.</summary>
        RtdMa20
    }

    public sealed partial class GaugeModule
    {
        public double Temperature;        // RTD100: its sensor's temperature, °C
        public float LoopCurrent;         // MA20: current in its loop, mA
        public float InputVolts;          // MA20: voltage on its switch connections
        public bool SwitchClosed;         // MA20: switch connections shorted
    }

    public sealed partial class Gauge
    {
        public const byte TypeRTD100 = 2, TypeMA20 = 3;   // ModuleBase.ModuleTypes

        // The sensor on the RTD100: a Pt100 (385).
        private const double SensorR0 = 100, SensorA = 3.9083e-3, SensorB = -5.775e-7, SensorC = -4.183e-12;
        private const double ReferenceOhms = 500;

        // Unit codes as bytes: the stand-in takes only the constants from GarvoNia.Common, not the assembly.
        private static readonly byte[] RtdUnits = { (byte)Units.Ohms, (byte)Units.Counts, (byte)Units.Degrees_C, (byte)Units.DegreesC_x1000, (byte)Units.TemperatureRaw };
        private static readonly byte[] Ma20Units = { (byte)Units.mA, (byte)Units.Volts, (byte)Units.Switch, (byte)Units.csDigital };

        private void AddRtdMa20Modules()
        {
            GaugeModule rtd = NewModule(1, TypeRTD100, "R10001", "RTD100", "R100002.01", (byte)Units.Degrees_C);
            rtd.Values["AVAILIBLEUNITS"] = "00000005";   // Ohms, °C
            rtd.Values["DEFAULTUNIT"] = "00000004";
            rtd.Values["RTDICEPOINT"] = Hex(100f);
            rtd.Values["RTDLEADTYPE"] = "03";
            rtd.Values["RTDCOEFFA"] = Hex((float)SensorA);
            rtd.Values["RTDCOEFFB"] = Hex((float)SensorB);
            rtd.Values["RTDCOEFFC"] = Hex((float)SensorC);
            Modules.Add(rtd);

            GaugeModule ma20 = NewModule(2, TypeMA20, "M20002", "MA20", "R110003.01", (byte)Units.mA);
            ma20.Values["AVAILIBLEUNITS"] = "00000007";  // mA, Volts, Switch
            ma20.Values["DEFAULTUNIT"] = "00000001";
            foreach (string pair in new[] { "A", "V", "S" })
            {
                ma20.Values["MA20" + pair + "Slope"] = Hex(1f);
                ma20.Values["MA20" + pair + "Offset"] = Hex(0f);
            }
            Modules.Add(ma20);
            SampleModules(0);
        }

        private static GaugeModule NewModule(int slot, byte type, string sn, string model, string version, byte unit)
        {
            GaugeModule m = new GaugeModule
            {
                Slot = slot, Type = type, SerialNumber = sn, Model = model, FirmwareVersion = version, ReadingUnit = unit
            };
            m.Values["CALDATE"] = "2025/03/14";
            m.Values["CALDUE"] = "2026/03/14";
            m.Values["CALCERTNUMBER"] = "C-" + sn;
            m.Values["UserS"] = Hex(1.0f);
            m.Values["UserO"] = Hex(0.0f);
            m.Values["MESG"] = ToHexText("MOD " + slot);
            m.Values["E"] = "1";
            return m;
        }

        /// <summary>The sampler's step for the RTD100 and MA20: their inputs move slowly, their readings follow.</summary>
        private void SampleModules(double t)
        {
            foreach (GaugeModule m in Modules.Where(x => x.Type == TypeRTD100 || x.Type == TypeMA20))
            {
                if (m.Type == TypeRTD100)
                {
                    m.Temperature = Math.Round((21.5 + Math.Sin(t / 5.0)) * 64) / 64.0;
                }
                else
                {
                    m.LoopCurrent = (float)(Math.Round((12 + 4 * Math.Sin(t / 5.0)) * 64) / 64.0);
                    m.InputVolts = m.SwitchClosed ? 0.03f : (float)(Math.Round((1.05 + 0.01 * Math.Sin(t / 5.0)) * 1024) / 1024.0);
                }
                m.Reading = ReadingOf(m);
            }
        }

        private static float Setting(GaugeModule m, string key) { return FromHex(m.Get(key)); }

        private static double SensorOhms(double celsius)
        {
            double c = celsius < 0 ? SensorC * (celsius - 100) * celsius * celsius * celsius : 0;
            return SensorR0 * (1 + SensorA * celsius + SensorB * celsius * celsius + c);
        }

        /// <summary>Callendar-Van Dusen solved for the temperature (Newton's method).</summary>
        private static double Celsius(double ohms, double r0, double a, double b, double c)
        {
            double t = (ohms / r0 - 1) / a;
            for (int i = 0; i < 20; i++)
            {
                double f = r0 * (1 + a * t + b * t * t + (t < 0 ? c * (t - 100) * t * t * t : 0)) - ohms;
                double d = r0 * (a + 2 * b * t + (t < 0 ? c * (4 * t * t * t - 300 * t * t) : 0));
                t -= f / d;
            }
            return t;
        }

        /// <summary>The module's present value in its reading unit.</summary>
        private static float ReadingOf(GaugeModule m)
        {
            if (m.Type == TypeRTD100)
            {
                double raw = SensorOhms(m.Temperature);
                double ohms = (raw + Setting(m, "UserO")) * Setting(m, "UserS");
                double celsius = Celsius(ohms, Setting(m, "RTDICEPOINT"), Setting(m, "RTDCOEFFA"), Setting(m, "RTDCOEFFB"), Setting(m, "RTDCOEFFC"));
                switch (m.ReadingUnit)
                {
                    case (byte)Units.Ohms: return (float)ohms;
                    case (byte)Units.Counts: return (float)Math.Round(raw / ReferenceOhms * 0x7FFFFF);
                    case (byte)Units.DegreesC_x1000: return (float)(celsius * 1000);
                    case (byte)Units.TemperatureRaw: return (float)Celsius(raw, SensorR0, SensorA, SensorB, SensorC);
                    default: return (float)celsius;
                }
            }
            if (m.ReadingUnit == (byte)Units.mA)
            {
                return (m.LoopCurrent + Setting(m, "MA20AOffset")) * Setting(m, "MA20ASlope");
            }
            float volts = (m.InputVolts + Setting(m, "MA20VOffset")) * Setting(m, "MA20VSlope");
            float level = (volts + Setting(m, "MA20SOffset")) * Setting(m, "MA20SSlope");
            if (m.ReadingUnit == (byte)Units.Volts) return level;
            return level >= 0.5f ? 1f : 0f;
        }

        /// <summary>
        /// The module commands of the RTD100 and the MA20 (their settings, UNIT and READING); null for
        /// other modules and other commands, which ModuleCommand answers as for every module.
        /// </summary>
        private byte[] TypedModuleCommand(GaugeModule m, string name, bool read, string value)
        {
            if (m.Type != TypeRTD100 && m.Type != TypeMA20) return null;
            string key = name.ToUpperInvariant();
            switch (key)
            {
                case "READING": return read ? Ack(Hex(ReadingOf(m)) + "," + m.ReadingUnit.ToString("X2")) : Nak(ErrUnknownCommand);
                case "UNIT":
                    if (read) return Ack(m.ReadingUnit.ToString("X2"));
                    byte unit = byte.Parse(value);
                    if (!(m.Type == TypeRTD100 ? RtdUnits : Ma20Units).Contains(unit)) return Nak(ErrOutOfRange);
                    m.ReadingUnit = unit;
                    return Ack();
            }
            if (!key.StartsWith("RTD") && !key.StartsWith("MA20")) return null;
            if (m.Get(key) == null) return Nak(ErrUnknownCommand);   // the other module type's setting
            if (read) return Ack(m.Get(key));
            if (key == "RTDLEADTYPE")
            {
                byte wires = byte.Parse(value);
                if (wires < 2 || wires > 4) return Nak(ErrOutOfRange);
                m.Values[key] = wires.ToString("X2");
                return Ack();
            }
            m.Values[key] = Hex(FromHex(value));
            return Ack();
        }
    }
}
