using GarvoNia.Common;
using Xunit;
using Units = GarvoNia.Common.Unit.Units;

namespace PeldeLia.Tests.Common
{
    public class UnitTests
    {
        [Theory]
        [InlineData(Units.kPa, Units.PSIA, 100.0, 14.5037, 3)]
        [InlineData(Units.PSIG, Units.kPa, 1.0, 6.8948, 3)]
        [InlineData(Units.atm, Units.PSIA, 1.0, 14.6959, 3)]
        [InlineData(Units.hPa, Units.mbar, 1013.25, 1013.25, 6)]
        [InlineData(Units.PA, Units.kPa, 1500.0, 1.5, 6)]
        [InlineData(Units.MillimetersMercury, Units.Torr, 760.0, 760.0, 6)]
        [InlineData(Units.PSIA, Units.INCHES_H2O_68_DEGF, 1.0, 27.7295, 3)]
        [InlineData(Units.PSIA, Units.INCHES_H2O_4_DEGSC, 1.0, 27.6806, 3)]
        [InlineData(Units.PRESSURE, Units.g_cm2, 1.0, 70.307, 2)]
        [InlineData(Units.TEMPERATURE, Units.TemperatureInKelvin, 25.0, 298.15, 6)]
        [InlineData(Units.Degrees_C, Units.DegreesC_x1000, 1.5, 1500.0, 6)]
        [InlineData(Units.AMPERES_MICRO, Units.mA, 2500.0, 2.5, 6)]
        // No conversion across families or to units without one: the value comes back as it is.
        [InlineData(Units.TEMPERATURE, Units.Ohms, 100.0, 100.0, 6)]
        [InlineData(Units.PSIA, Units.mA, 4.0, 4.0, 6)]
        public void Convert_ChangesTheValueBetweenUnitsOfOneFamily(Units from, Units to, double value, double expected, int digits)
        {
            Assert.Equal(expected, Unit.Convert(value, from, to), digits);
            Assert.Equal(expected, Unit.Convert(value, new Unit(from), new Unit(to)), digits);
        }

        [Fact]
        public void Convert_AppliesAUserUnitsSlopeAndOffsetOnItsBaseUnit()
        {
            // A user unit of kPa * 2 + 1: 1 psi = 6.8948 kPa -> 14.7896.
            UserUnit user = new UserUnit(0x80000000u, "U1", Units.kPa, 2f, 1f, 2);
            double inUser = Unit.Convert(1.0, new Unit(Units.PSIA), user);
            Assert.Equal(14.7896, inUser, 3);
            Assert.Equal(1.0, Unit.Convert(inUser, user, new Unit(Units.PSIG)), 6);
        }

        [Theory]
        [InlineData("PSIG", Units.PSIG)]
        [InlineData(" INCHES_H2O_20_DEGSC", Units.INCHES_H2O_20_DEGSC)]
        [InlineData("psi", Units.PSIA)]
        [InlineData("kpa", Units.kPa)]
        [InlineData("inH2O@68°F", Units.inH2O68F)]
        [InlineData("User", Units.UserDefined)]
        public void FromString_ReadsConfigAndDisplayNames(string text, Units expected)
        {
            Assert.Equal(expected, Unit.FromString(text));
        }

        [Fact]
        public void FromString_RefusesAnUnknownName()
        {
            Assert.Throws<System.ArgumentException>(() => Unit.FromString("furlongs"));
        }

        [Theory]
        [InlineData(Unit.TYPE.PRESSURE)]
        [InlineData(Unit.TYPE.TEMP)]
        [InlineData(Unit.TYPE.VOLT)]
        [InlineData(Unit.TYPE.AMPS)]
        public void Hpc40UnitLists_RoundTripThroughTheirConfigNames(Unit.TYPE type)
        {
            // ChassisHPC writes EnabledUnits by HPC40ConfigName; ModuleHPC reads them back with FromString.
            foreach (Unit unit in Unit.GetAllUnitsOfTypeForHPC40(type))
            {
                Assert.Equal(unit, new Unit(Unit.FromString(unit.HPC40ConfigName)));
                Assert.Equal(type, unit.UnitType);
            }
        }

        [Fact]
        public void Equality_FindsAModuleUnitByItsCodeAndKeepsUserUnitsApart()
        {
            var enabled = new System.Collections.Generic.List<Unit>
            {
                new Unit(Units.mA, 1), new Unit(Units.Switch, 4),
                new UserUnit(0x80000000u, "A", Units.PSIA, 1, 0, 1),
            };
            Assert.Contains(new Unit(Units.csF5), enabled);
            Assert.DoesNotContain(new Unit(Units.Volts, 2), enabled);
            Assert.DoesNotContain(new UserUnit(0x40000000u, "B", Units.PSIA, 1, 0, 1), enabled);
            Assert.Contains(new Unit(Units.USER), enabled);
        }

        [Theory]
        [InlineData(Units.PSIA, false, "psig")]
        [InlineData(Units.PSIA, true, "psia")]
        [InlineData(Units.PSIG, true, "psig")]
        [InlineData(Units.Degrees_C, true, "°C")]
        public void ToString_WithSuffixShowsGaugeOrAbsolute(Units value, bool absolute, string expected)
        {
            Unit unit = new Unit(value) { Absolute = absolute };
            unit.StringMode = unit.UnitType == Unit.TYPE.PRESSURE ? Unit.ToStringMode.PRESSURE_ABS_SHORT_SUFFIX : Unit.ToStringMode.Temperature_Abs;
            Assert.Equal(expected, unit.ToString());
        }
    }
}

namespace PeldeLia.Tests.Common
{
    public class DataTimeFormatTests
    {
        [Fact]
        public void EachFormatShowsItsOwnLabelFromTheResources()
        {
            var labels = System.Enum.GetValues(typeof(GarvoNia.Common.Util.DataTimeFormat.DataFormat))
                .Cast<GarvoNia.Common.Util.DataTimeFormat.DataFormat>()
                .Select(f => new GarvoNia.Common.Util.DataTimeFormat(f).ToString()).ToList();
            Assert.Equal("DD/MM/YY hh:mm:ss", labels[0]);
            Assert.Equal(labels.Count, labels.Distinct().Count());
        }
    }
}
