using System.Linq;
using GarvoNia.Common;
using GarvoNia.Modules;
using Xunit;

namespace PeldeLia.Tests.Device
{
    /// <summary>
    /// An HPC module offers the units of its kind; the enabled units read from the settings file
    /// must all be among them, or the module keeps the ones it had.
    /// </summary>
    public class ModuleUnitTests
    {
        private static ModuleHPC Module(string moduleType)
        {
            // ModuleType must be set before SetupAvailableUnits, which picks the units by it.
            ModuleHPC module = new ModuleHPC(ModuleBase.ModuleTypes.Pressure) { ModuleType = moduleType };
            module.SetupAvailableUnits();
            return module;
        }

        /// <summary>
        /// Names the module does not know are dropped without refusing the list. Spaces after
        /// commas are allowed, and "inH2O68F" maps to INCHES_H2O_68_DEGF.
        /// </summary>
        [Theory]
        [InlineData("P1", "PSIA,inH2O68F,nonsense", new[] { Unit.Units.PSIA, Unit.Units.INCHES_H2O_68_DEGF })]
        [InlineData("RTD", "DEGREES_C, KELVIN", new[] { Unit.Units.Degrees_C, Unit.Units.TemperatureInKelvin })]
        [InlineData("CurrentSense", "mA", new[] { Unit.Units.mA })]
        [InlineData("APMi1", "PSIG,BAR", new[] { Unit.Units.PSIG, Unit.Units.BAR })]
        public void EnabledUnits_AreParsedFromTheSettingsList(string moduleType, string enabled, Unit.Units[] expected)
        {
            ModuleHPC module = Module(moduleType);

            module.SetEnabledUnits(enabled);

            Assert.Equal(expected, module.EnabledUnits.Select(u => u.Value));
        }

        [Fact]
        public void EnabledUnits_OfAnotherKind_AreRefused()
        {
            ModuleHPC module = Module("P1");
            module.SetEnabledUnits("PSIA");

            // "mA" is of another kind, so the whole list is refused and the earlier PSIA stays.
            module.SetEnabledUnits("PSIA,mA");

            Assert.Equal(new[] { Unit.Units.PSIA }, module.EnabledUnits.Select(u => u.Value));
            Assert.False(Module("Unknown kind").AvailableUnits.Any());
        }

        [Fact]
        public void UserUnitField_ReplacesTheUnitKeepingTheOtherFields()
        {
            ModuleHPC module = Module("P1");

            module.UserUnitSlope = 2.5f;
            module.UserUnitName = "kgf";

            Assert.Equal(2.5f, module.UserUnit.Slope);
            Assert.Equal("kgf", module.UserUnit.Name);
            // Setting the slope and the name keeps the user unit's base unit and resolution as
            // they were.
            Assert.Equal(Unit.Units.PSI, module.UserUnit.BaseUnit);
            Assert.Equal(1, module.UserUnit.Resolution);
        }
    }
}
