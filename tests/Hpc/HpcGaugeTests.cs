using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.RemoteModules;
using GarvoNia.Common;
using GarvoNia.Modules;
using Xunit;

namespace PeldeLia.Tests.Hpc
{
    /// <summary>
    /// Plug changes environment variables for the whole process, so these tests must not overlap
    /// with each other or with other collections.
    /// </summary>
    [CollectionDefinition("HPC gauge", DisableParallelization = true)]
    public class HpcGaugeCollection
    {
    }

    /// <summary>
    /// HPC40/HPC50 jobs against a drive folder and the HID stand-in, as the host runs them: the
    /// chassis from the drive (ChassisManager's scan), Connect(true, true), SyncTime, the HPCConfig
    /// screens' edits, WriteChanges.
    /// </summary>
    [Collection("HPC gauge")]
    public class HpcGaugeTests
    {
        private static ChassisHPC Connect(HpcGaugeDrive drive)
        {
            // The chassis class comes from the drive, HPC40 or HPC50, as the IsType assertions
            // check.
            ChassisHPC chassis = ChassisHPC.GetBaseChassis(drive.Connection);
            Assert.True(chassis.Connect(true, true));
            return chassis;
        }

        private static ModuleHPC Module(ChassisHPC chassis, string type)
        {
            return chassis.Modules.OfType<ModuleHPC>().Single(m => m.ModuleType == type);
        }

        /// <summary>
        /// Log lines are tab-separated, with the command number in field 1. The two fields after it
        /// come back joined by a space.
        /// </summary>
        private static string[] Taken(HpcGaugeDrive drive, int command)
        {
            return drive.Log.Select(l => l.Split('\t')).Where(f => f[1] == command.ToString()).Select(f => f[2] + " " + f[3]).ToArray();
        }

        [Fact]
        public void Hpc40AndHpc50_ConnectAndRead()
        {
            using (HpcGaugeDrive drive40 = HpcGaugeDrive.Hpc40())
            using (HpcGaugeDrive drive50 = HpcGaugeDrive.Hpc50())
            {
                // With both drives plugged, Connect has to pick the HID device by GUID.
                HpcGaugeDrive.Plug(drive40, drive50);

                ChassisHPC hpc40 = Connect(drive40);
                Assert.IsType<ChassisHPC40>(hpc40);
                // Of the two HID devices, the one answering GetDeviceId with this drive's GUID.
                Assert.NotNull(hpc40.HpcHidChassis);
                Assert.Equal(drive40.Id, hpc40.DeviceId);
                Assert.Equal(new[] { "HPC40 Series", "400123", "R150318.25", "HPC40-P1P2" }, new[] { hpc40.Model, hpc40.SerialNumber, hpc40.FirmwareVersion, hpc40.PartNumber });
                // AutoOffTimeout is read in minutes, and CalibrationWarningType 1 reads as
                // AlternateWithReadings.
                Assert.Equal(TimeSpan.FromMinutes(30), hpc40.AutoshutoffTimeout);
                Assert.Equal("Line 4 pump", hpc40.MessageStore);
                Assert.Equal(ChassisHPC.WarningDisplayOption.AlternateWithReadings, hpc40.CalibrationType);
                Assert.Equal(new[] { "P1", "P2", "BARO", "RTD", "VoltSense", "CurrentSense" }, hpc40.Modules.OfType<ModuleHPC>().Select(m => m.ModuleType));

                ModuleHPC p1 = Module(hpc40, "P1");
                // The filter time, zero limit and digits come from P1's section of the settings
                // file.
                Assert.Equal(new object[] { "300PSI", "psi", 1, 0.5, 2.0, 5 }, new object[] { p1.Model, p1.BaseUnit, p1.Position, p1.FilterTime, p1.ZeroLimit, p1.MaximumDisplayResolution });
                Assert.Equal(new[] { Unit.Units.PSIG, Unit.Units.BAR, Unit.Units.INCHES_H2O_4_DEGSC }, p1.EnabledUnits.Select(u => u.Value));
                Assert.Equal(1.00012f, p1.UserSpan);
                // The HPC40 takes this date from the module's calibration file entry.
                Assert.Equal(new DateTime(2025, 3, 1), p1.CalibrationDate);
                Assert.Equal(new object[] { "ftHd", 2.31f }, new object[] { p1.UserUnitName, p1.UserUnitSlope });
                ModuleHPC rtd = Module(hpc40, "RTD");
                Assert.Equal(new object[] { "RTD", 0.9999f, 0.01f }, new object[] { rtd.DeviceLabel, rtd.UserSpan, rtd.UserOffset });
                // The label differs from the type name for the voltage module.
                Assert.Equal(new object[] { "Voltage", -0.002f }, new object[] { Module(hpc40, "VoltSense").DeviceLabel, Module(hpc40, "VoltSense").UserOffset });

                ChassisHPC50 hpc50 = Assert.IsType<ChassisHPC50>(Connect(drive50));
                Assert.Equal(drive50.Id, hpc50.DeviceId);
                Assert.Equal(new[] { "HPC50 Series", "500456", "R160419.7" }, new[] { hpc50.Model, hpc50.SerialNumber, hpc50.FirmwareVersion });
                // On the HPC50 these dates are the chassis's own, read from the settings file.
                Assert.Equal(new object[] { new DateTime(2025, 3, 1), new DateTime(2026, 3, 1), 30 }, new object[] { hpc50.CalibrationDate, hpc50.CalibrationDueDate, hpc50.CalibrationWarning });
                Assert.Equal(new[] { "P1", "BARO" }, hpc50.Modules.OfType<ModuleHPC>().Select(m => m.ModuleType));

                RemoteModuleAPMi apmi = Assert.IsType<RemoteModuleAPMi>(hpc50.ConnectedRemoteModules.Single(m => m.Position == 1));
                Assert.Equal(new object[] { "APMi1", "510042", "1.4.2", 1.0003, 0.001, 3 }, new object[] { apmi.ModelNameAndPosition, apmi.SerialNumber, apmi.FirmwareVersion, apmi.Span, apmi.Offset, apmi.OverPressureCount });
                // These values come from the APMi1 section of the settings file, not from the
                // remote module's own file.
                Assert.Equal(new object[] { 0.5, 1.0, 5 }, new object[] { apmi.FilterTime, apmi.ZeroLimit, apmi.MaxDisplayResolution });
                Assert.Equal(new[] { Unit.Units.PSIG, Unit.Units.BAR }, apmi.EnabledUnits.Select(u => u.Value));
                Assert.Equal(new DateTime(2026, 2, 1), apmi.CalDueDate);
                RemoteModuleATMi atmi = Assert.IsType<RemoteModuleATMi>(hpc50.ConnectedRemoteModules.Single(m => m.Position == 2));
                // The digits come from the ATMi2 section of the settings file.
                Assert.Equal(new object[] { "520077", 0.9998, 4 }, new object[] { atmi.SerialNumber, atmi.Span, atmi.MaxDisplayResolution });

                // A calibration file with no entry for the voltage module: it gets the defaults.
                string cal = Path.Combine(drive40.Folder("User Calibration"), "UserCalibration.xml");
                XElement calRoot = XElement.Load(cal);
                calRoot.Elements("Module").Where(m => (string)m.Element("Type") == "VoltSense").Remove();
                calRoot.Save(cal);
                // Connecting again reads the edited file.
                Assert.Equal(0f, Module(Connect(drive40), "VoltSense").UserOffset);

                // A drive whose GUID no HID device reports is not connected.
                HpcGaugeDrive.Plug(drive50);
                // Only drive50 is plugged now.
                Assert.False(ChassisHPC.GetBaseChassis(drive40.Connection).Connect(true, true));
            }
        }

        [Fact]
        public void Hpc40_WriteChanges_GaugeTakesTheNewFiles()
        {
            using (HpcGaugeDrive drive = HpcGaugeDrive.Hpc40())
            {
                HpcGaugeDrive.Plug(drive);
                ChassisHPC hpc40 = Connect(drive);
                ModuleHPC p1 = Module(hpc40, "P1");

                // GeneralSettings on a filter time out of range: the module is marked invalid and its
                // edits dropped, and the host's Update Gauge command refuses while any module is so.
                p1.FilterTime = 9;
                p1.UpdateValid("FilterTime", false);
                // Clearing the changes drops the edit of 9. Only the 1.5 below reaches the write,
                // as the read-back shows.
                p1.ClearChanges();
                Assert.Contains(hpc40.Modules, m => !m.IsUpdatingValid);
                p1.FilterTime = 1.5;
                p1.UpdateValid("FilterTime", true);
                Assert.DoesNotContain(hpc40.Modules, m => !m.IsUpdatingValid);

                // The chassis, module and calibration screens' edits.
                hpc40.AutoshutoffTimeout = TimeSpan.FromMinutes(45);
                hpc40.MessageStore = "Checked by T. Lind";
                p1.ZeroLimit = 5;
                p1.MaximumDisplayResolution = 4;
                // The enabled units are taken from AvailableUnits, since a module accepts only
                // units of its kind.
                p1.EnabledUnits = p1.AvailableUnits.Where(u => u.Value == Unit.Units.PSIG || u.Value == Unit.Units.MILLIBAR).ToList();
                p1.UserUnitSlope = 3.25f;
                p1.UserSpan = 1.005f;
                p1.CalibrationDate = new DateTime(2026, 12, 1);
                p1.CalibrationDueDate = new DateTime(2027, 12, 1);
                ModuleHPC volt = Module(hpc40, "VoltSense");
                volt.UserSpan = 0.998f;
                volt.UserOffset = 0.01f;

                Assert.True(hpc40.WriteChanges());
                Assert.False(hpc40.HasChanges);
                // New files on the drive, named to the gauge, which took them.
                Assert.Matches(@"^\w{8}\.\w{3}\.xml ok$", Assert.Single(Taken(drive, 6)));
                Assert.Matches(@"^\w{8}\.\w{3}\.xml ok$", Assert.Single(Taken(drive, 7)));

                ChassisHPC fresh = Connect(drive);
                Assert.Equal(TimeSpan.FromMinutes(45), fresh.AutoshutoffTimeout);
                Assert.Equal("Checked by T. Lind", fresh.MessageStore);
                p1 = Module(fresh, "P1");
                Assert.Equal(new object[] { 1.5, 5.0, 4, 1.005f, "ftHd", 3.25f }, new object[] { p1.FilterTime, p1.ZeroLimit, p1.MaximumDisplayResolution, p1.UserSpan, p1.UserUnitName, p1.UserUnitSlope });
                Assert.Equal(new[] { Unit.Units.PSIG, Unit.Units.MILLIBAR }, p1.EnabledUnits.Select(u => u.Value));
                Assert.Equal(new[] { new DateTime(2026, 12, 1), new DateTime(2027, 12, 1) }, new[] { p1.CalibrationDate, p1.CalibrationDueDate });
                Assert.Equal(new[] { 0.998f, 0.01f }, new[] { Module(fresh, "VoltSense").UserSpan, Module(fresh, "VoltSense").UserOffset });
                // P2 was never edited and keeps its 0.3.
                Assert.Equal(0.3, Module(fresh, "P2").FilterTime);
            }
        }

        [Fact]
        public void Hpc50_WriteChanges_RemoteModuleAndChassisCalibration()
        {
            using (HpcGaugeDrive drive = HpcGaugeDrive.Hpc50())
            {
                HpcGaugeDrive.Plug(drive);
                ChassisHPC50 hpc50 = (ChassisHPC50)Connect(drive);
                // The due date is the chassis's own on the HPC50.
                hpc50.CalibrationDueDate = new DateTime(2027, 6, 30);
                RemoteModuleAPMi apmi = (RemoteModuleAPMi)hpc50.ConnectedRemoteModules.Single(m => m.Position == 1);
                apmi.Span = 1.0011;
                apmi.Offset = -0.004;
                apmi.CalDate = new DateTime(2026, 11, 2);
                apmi.FilterTime = 2.5;
                RemoteModuleBase atmi = hpc50.ConnectedRemoteModules.Single(m => m.Position == 2);
                atmi.Span = 0.9993;

                Assert.True(hpc50.WriteChanges());
                // The first word of each entry is dropped. Both remote modules, at positions 1 and
                // 2, must report "ok".
                Assert.Equal(new[] { " 1 ok", " 2 ok" }, Taken(drive, 0x3EC).Select(t => t.Substring(t.IndexOf(' '))));

                ChassisHPC50 fresh = (ChassisHPC50)Connect(drive);
                Assert.Equal(new DateTime(2027, 6, 30), fresh.CalibrationDueDate);
                apmi = (RemoteModuleAPMi)fresh.ConnectedRemoteModules.Single(m => m.Position == 1);
                Assert.Equal(new object[] { 1.0011, -0.004, new DateTime(2026, 11, 2), 2.5, "510042" }, new object[] { apmi.Span, apmi.Offset, apmi.CalDate, apmi.FilterTime, apmi.SerialNumber });
                Assert.Equal(0.9993, fresh.ConnectedRemoteModules.Single(m => m.Position == 2).Span);
            }
        }

        [Fact]
        public void SyncTime_SetsTheGaugeClock_PingFollowsTheDrive()
        {
            using (HpcGaugeDrive drive = HpcGaugeDrive.Hpc40())
            {
                HpcGaugeDrive.Plug(drive);
                ChassisHPC hpc40 = Connect(drive);

                hpc40.SyncTime();
                // Command 3 logs the time it set in the sortable "s" format, followed by its
                // result.
                string[] set = Assert.Single(Taken(drive, 3)).Split(' ');
                Assert.Equal("ok", set[1]);
                Assert.InRange(DateTime.ParseExact(set[0], "s", CultureInfo.InvariantCulture), DateTime.Now.AddMinutes(-1), DateTime.Now);

                Assert.True(hpc40.Ping());
                // Ping fails once the drive folder is gone.
                Directory.Delete(drive.Root, true);
                Assert.False(hpc40.Ping());
            }
        }

        [Fact]
        public async Task Hpc50_RemoteModuleFirmwareUpdate()
        {
            using (HpcGaugeDrive drive = HpcGaugeDrive.Hpc50())
            {
                HpcGaugeDrive.Plug(drive);
                ChassisHPC50 hpc50 = (ChassisHPC50)Connect(drive);

                // As the update screen does: the downloaded file copied onto the drive, then the command.
                File.WriteAllBytes(hpc50.GetRemoteModulesFirmwarePath() + "/APMi.1.5.0.bin", new byte[4096]);
                Assert.True(await hpc50.UpdateRemoteModuleFirmware(1, "APMi.1.5.0.bin", 10));
                // Read picks up the new firmware version, and the other module's version stays
                // unchanged.
                hpc50.Read();
                Assert.Equal("1.5.0", hpc50.ConnectedRemoteModules.Single(m => m.Position == 1).FirmwareVersion);
                Assert.Equal("1.1.0", hpc50.ConnectedRemoteModules.Single(m => m.Position == 2).FirmwareVersion);

                // A file that never reached the drive: the gauge refuses and the update reports false.
                Assert.False(await hpc50.UpdateRemoteModuleFirmware(2, "ATMi.1.2.0.bin", 10));
                // The entry holds the position, the file name and the gauge's error result.
                Assert.Equal("2 ATMi.1.2.0.bin error 2", Taken(drive, 0x3ED).Last());
            }
        }
    }
}
