/*
 * Converts pressure and temperature readings between units by turning each into one base unit when
 * it is built: pressure into psi, temperature into Fahrenheit. PressureUnits holds one multiplier
 * per unit, the amount of that unit in one psi. PressureValue divides by that multiplier on the
 * way in and multiplies by it on the way out, either through the string lookup or through the
 * fixed As methods. TemperatureValue uses offset-and-scale formulas instead, because temperature
 * scales do not share a zero. Neither value type can change after construction.
 */
using System;

namespace GarvoNia.UnitConversions
{
    /// <summary>
    /// Each constant is the amount of that unit in one psi, so psi itself is 1. The A-suffixed
    /// absolute units carry the same factors as the plain ones, so converting between them adds no
    /// atmospheric offset.
    /// </summary>
    internal class PressureUnits
    {
        public const double psi = 1 ;
        public const double inH2O = 27.6805992126465;
        public const double mmH2O = 703.086975097656;
        public const double inHg = 2.03602004051208;
        public const double mmHg = 51.714900970459;
        public const double kPa = 6.89480018615723;
        public const double MPa = 0.00689479988068342;
        public const double kgcm2 = 0.0703070014715195;
        public const double bar = 0.0689480006694794;
        public const double mbar = 68.948;
        public const double cmH2O = 70.3087005615234;
        public const double ftH2O = 2.30680513381958;
        public const double inH2O_68F = 27.6806;
        public const double psiA = 1;
        public const double inHgA = 2.03602004051;
        public const double mmHgA = 51.7149009705;
        public const double barA = 0.06894800067;
        public const double kPaA = 6.89480018615723;
        public const double MPaA = 0.00689479988068342;
    }

    public class PressureValue
    {
        private readonly double _psiValue;
        /// <summary>
        /// Dividing by the unit's per-psi factor gives psi; for example 6.8948 kPa /
        /// 6.89480018615723 is about 1 psi. An unknown unit throws ArgumentException before the
        /// field is set, and a null unit fails on the lower-casing call.
        /// </summary>
        public PressureValue(double value, string unit)
        {
            _psiValue = (value/GetConversionValue(unit));
        }

        /// <summary>
        /// Takes a value already in psi and skips the unit lookup.
        /// </summary>
        public PressureValue(double psiPSIValue)
        {
            _psiValue = psiPSIValue;
        }

        /// <summary>
        /// The unit is lower-cased first, so matching ignores case: "KPA" and "kPa" both return the
        /// kPa factor. Only the listed names are accepted; any other text, including an empty
        /// string, throws ArgumentException.
        /// </summary>
        private double GetConversionValue(string unit)
        {
            switch(unit.ToLower())
            {
                case "psi":
                    return PressureUnits.psi ;
                case "inh2o":
                    return PressureUnits.inH2O;
                case "mmh2o":
                    return PressureUnits.mmH2O ;
                case "inhg":
                    return PressureUnits.inHg;
                case "mmhg":
                    return PressureUnits.mmHg;
                case "kpa":
                    return PressureUnits.kPa;
                case "mpa":
                    return PressureUnits.MPa;
                case "kgcm2":
                    return PressureUnits.kgcm2;
                case "bar":
                    return PressureUnits.bar;
                case "mbar":
                    return PressureUnits.mbar;
                case "cmh2o":
                    return PressureUnits.cmH2O;
                case "fth2o":
                    return PressureUnits.ftH2O;
                case "inh2o_68f":
                    return PressureUnits.inH2O_68F;
                case "psia":
                    return PressureUnits.psiA;
                case "inhga":
                    return PressureUnits.inHgA;
                case "mmhga":
                    return PressureUnits.mmHgA;
                case "bara":
                    return PressureUnits.barA;
                case "kpaa":
                    return PressureUnits.kPaA;
                case "mpaa":
                    return PressureUnits.MPaA;
                default:
                    throw new ArgumentException($"Not a valid unit: {unit}");
            }
        }

        /// <summary>
        /// Reverses the string constructor by multiplying psi by the factor, so a value built from
        /// one unit and read back in that unit returns the input, up to floating-point rounding.
        /// </summary>
        public double AsUnit(string unit)
        {
            return _psiValue * GetConversionValue(unit);
        }

        public double AsPSI()
        {
            return _psiValue;
        }

        /// <summary>
        /// Each fixed As method matches AsUnit with its unit built in, so it skips the string
        /// lookup and cannot throw.
        /// </summary>
        public double AsInH2O()
        {
            return _psiValue * PressureUnits.inH2O;
        }

        public double AsMmH2O()
        {
            return _psiValue * PressureUnits.mmH2O;
        }

        public double AsInHg()
        {
            return _psiValue * PressureUnits.inHg;
        }

        public double AsMmHg()
        {
            return _psiValue * PressureUnits.mmHg;
        }

        public double AsKPa()
        {
            return _psiValue * PressureUnits.kPa;
        }

        public double AsMPa()
        {
            return _psiValue * PressureUnits.MPa ;
        }

        public double AsKgcm2()
        {
           return _psiValue * PressureUnits.kgcm2 ;
        }

        public double AsBar()
        {
            return _psiValue * PressureUnits.bar ;
        }

        public double AsMbar()
        {
            return _psiValue * PressureUnits.mbar ;
        }

        public double AsCmH2O()
        {
            return _psiValue * PressureUnits.cmH2O ;
        }

        public double AsFtH2O()
        {
            return _psiValue * PressureUnits.ftH2O ;
        }

        public double AsInH2O_68F()
        {
            return _psiValue * PressureUnits.inH2O_68F ;
        }

        public double AsPsiA()
        {
            return _psiValue * PressureUnits.psiA ;
        }

        public double AsInHgA()
        {
            return _psiValue * PressureUnits.inHgA ;
        }

        public double AsMmHgA()
        {
            return _psiValue * PressureUnits.mmHgA ;
        }

        public double AsBarA()
        {
            return _psiValue * PressureUnits.barA ;
        }

        public double AsKPaA()
        {
            return _psiValue * PressureUnits.kPaA ;
        }

        public double AsMPaA()
        {
            return _psiValue * PressureUnits.MPaA ;
        }
    }

    public class TemperatureValue
    {
        private readonly double _farValue;

        /// <summary>
        /// Accepts full names and single-letter abbreviations in any case; anything else throws
        /// ArgumentException. Each branch converts to Fahrenheit: 100 C gives 100*9/5+32 = 212 F,
        /// and 373.15 K also gives 212 F.
        /// </summary>
        public TemperatureValue(double temp, string unit)
        {
            switch(unit.ToLower())
            {
                case "fahrenheit":
                case "f":
                    _farValue = temp;
                    break;
                case "celsius":
                case "c":
                    _farValue = ((temp * 9/5) + 32);
                    break;
                case "kelvin":
                case "k":
                    _farValue = ((temp - 273.15) * 9/5) + 32;
                    break;
                case "rankine":
                case "r":
                    // Rankine degrees are the same size as Fahrenheit degrees, so only the 459.67
                    // offset is removed; 671.67 R becomes 212 F.
                    _farValue = temp - 459.67;
                    break;
                default:
                    throw new ArgumentException($"Not a valid unit: {unit}");
            }
        }
        #region "De-Unitable"
        public double AsFahrenheit()
        {
            return _farValue;
        }

        public double AsCelsius()
        {
            // Reverses the Celsius branch: 212 F gives (212-32)*5/9 = 100.
            return ((_farValue - 32)*5/9);
        }

        public double AsKelvin()
        {
            // Converts to Celsius first and then adds 273.15, so 32 F gives 273.15 K.
            return ((_farValue - 32)*5/9) + 273.15;
        }

        public double AsRankine()
        {
            return _farValue + 459.67;
        }
        #endregion
    }
}
