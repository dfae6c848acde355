using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GarvoNia.Chassis;

namespace PeldeLia.Tests.Hpc
{
    /// <summary>
    /// Test helper: a folder laid out as the drive of an HPC40 or HPC50 gauge (GarvoNia/Device.xml,
    /// Settings/ActiveConfiguration.xml, User Calibration/UserCalibration.xml, RemoteModules/*.xml on
    /// the HPC50), and the plugging of such drives into the HID stand-in (stubs/HpcHid), which reads
    /// PELDELIA_HPC_DRIVE and logs the commands it carried out to PELDELIA_HPC_LOG.
    /// </summary>
    internal sealed class HpcGaugeDrive : IDisposable
    {
        /// <summary>
        /// The log file sits beside the root, not inside it, so it survives the drive folder being
        /// deleted.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "hpc-drive-" + Guid.NewGuid().ToString("N"));
        public readonly Guid Id = Guid.NewGuid();
        public string LogFile => Root + ".log";

        /// <summary>
        /// The connection HpcRemovableDriveScanner would have handed on for this drive.
        /// </summary>
        public RemovableDrive Connection => new RemovableDrive { Connection = Root, FileSystem = new DirectoryInfo(Root) };

        public string Folder(string name) => Path.Combine(Root, "GarvoNia", name);

        public string[] Log => File.Exists(LogFile) ? File.ReadAllLines(LogFile) : new string[0];

        // Type, part number, base unit, precision, units, filter time, zero limit, digits, span, offset.
        private static readonly string[][] s_hpc40Modules =
        {
            new[] { "P1", "300PSI", "psi", "3", "PSIG,BAR,INCHES_H2O_4_DEGSC", "0.5", "2", "5", "1.00012", "" },
            new[] { "P2", "3KPSI", "psi", "1", "PSIG,BAR", "0.3", "10", "4", "0.99950", "" },
            new[] { "BARO", "BARO", "psi", "3", "PSIA,MILLIBAR", "", "", "5", "1.00000", "0.00200" },
            new[] { "RTD", "RTD100", "°C", "2", "DEGREES_C,KELVIN", "", "", "4", "0.99990", "0.01000" },
            new[] { "VoltSense", "30V", "V", "3", "VDC", "", "", "5", "1.00000", "-0.00200" },
            new[] { "CurrentSense", "24MA", "mA", "3", "MA", "", "", "5", "1.00100", "0.00000" },
        };

        /// <summary>
        /// The HPC50 lists fewer modules here. Its remote modules get files of their own.
        /// </summary>
        private static readonly string[][] s_hpc50Modules =
        {
            new[] { "P1", "10KPSI", "psi", "1", "PSIG,BAR", "1.0", "20", "5", "1.00020", "" },
            new[] { "BARO", "BARO", "psi", "3", "PSIA", "", "", "5", "1.00000", "0.00000" },
        };

        /// <summary>
        /// R15 and R16 are the HPC40Series and HPC50Series product IDs, as FirmwareManager reads
        /// them from version text.
        /// </summary>
        public static HpcGaugeDrive Hpc40() => new HpcGaugeDrive("HPC40 Series", "HPC40-P1P2", "400123", "R150318.25", s_hpc40Modules, false);

        public static HpcGaugeDrive Hpc50() => new HpcGaugeDrive("HPC50 Series", "HPC50-P1", "500456", "R160419.7", s_hpc50Modules, true);

        private HpcGaugeDrive(string model, string partNumber, string serial, string firmware, string[][] modules, bool hpc50)
        {
            Directory.CreateDirectory(Folder("Settings"));
            Directory.CreateDirectory(Folder("User Calibration"));

            // A module's serial is the first two digits of the gauge serial and its one-based
            // index to four digits, so "400123" gives "400001". Its overpressure count is its
            // index.
            Write("Device.xml", "Device", $"<GUID>{Id}</GUID><Model>{model}</Model><PartNumber>{partNumber}</PartNumber>"
                + $"<SerialNumber>{serial}</SerialNumber><FirmwareVersion>{firmware}</FirmwareVersion>"
                + "<SettingsFile>GarvoNia/Settings/ActiveConfiguration.xml</SettingsFile>"
                + string.Concat(modules.Select((m, i) => $"<Module><SerialNumber>{serial.Substring(0, 2)}{i + 1:D4}</SerialNumber><PartNumber>{m[1]}</PartNumber>"
                    + $"<Type>{m[0]}</Type><BaseUnit>{m[2]}</BaseUnit><BaseUnitPrecision>{m[3]}</BaseUnitPrecision><OverpressureCount>{i}</OverpressureCount></Module>")));

            // On the HPC50 the calibration dates belong to the chassis in the settings file. On
            // the HPC40 they are written per module in the calibration file.
            string calDates = "<CalibrationDate>2025-03-01T00:00:00</CalibrationDate><CalibrationDue>2026-03-01T00:00:00</CalibrationDue>";
            Write("Settings/ActiveConfiguration.xml", "Settings", "<AutoOffTimeout>30</AutoOffTimeout><MessageStore>Line 4 pump</MessageStore>"
                + (hpc50 ? calDates + "<CalibrationWarningDays>30</CalibrationWarningDays>" : "") + "<CalibrationWarningType>1</CalibrationWarningType>"
                + string.Concat(modules.Select(m => $"<{m[0]}><AvailableUnits>{m[4]}</AvailableUnits>"
                    + (m[5] == "" ? "" : $"<FilterTimeValue>{m[5]}</FilterTimeValue><ZeroLimit>{m[6]}</ZeroLimit>") + $"<MaxReadingDigits>{m[7]}</MaxReadingDigits>"
                    + (m[0] == "P1" ? "<UserDefinedUnit><Name>ftHd</Name><Slope>2.31</Slope><Offset>0</Offset><Resolution>2</Resolution></UserDefinedUnit>" : "")
                    + $"</{m[0]}>"))
                + (hpc50 ? "<APMi1><FilterTimeValue>0.5</FilterTimeValue><ZeroLimit>1</ZeroLimit><MaxReadingDigits>5</MaxReadingDigits></APMi1><ATMi2><MaxReadingDigits>4</MaxReadingDigits></ATMi2>" : ""));

            Write("User Calibration/UserCalibration.xml", "UserCalibration", string.Concat(modules.Select(m => $"<Module><Type>{m[0]}</Type>"
                + (hpc50 ? "" : calDates) + $"<Span>{m[8]}</Span>" + (m[9] == "" ? "" : $"<Offset>{m[9]}</Offset>") + "</Module>")));

            if (hpc50)
            {
                Directory.CreateDirectory(Folder("RemoteModules"));
                string common = "<CalibrationDate>2025-02-01T00:00:00</CalibrationDate><CalibrationDue>2026-02-01T00:00:00</CalibrationDue><CalibrationWarningDays>14</CalibrationWarningDays>";
                Write("RemoteModules/APMi1.xml", "RemoteModule", "<BaseUnit>psi</BaseUnit><BaseUnitPrecision>3</BaseUnitPrecision>" + common
                    + "<FirmwareVersion>1.4.2</FirmwareVersion><Model>APMi1</Model><Offset>0.001</Offset><OverpressureCount>3</OverpressureCount>"
                    + "<SerialNumber>510042</SerialNumber><Span>1.0003</Span><AvailableUnits>PSIG,BAR</AvailableUnits>"
                    + "<UserDefinedUnit><Slope>1.5</Slope><Offset>0</Offset><Resolution>2</Resolution></UserDefinedUnit>");
                Write("RemoteModules/ATMi2.xml", "RemoteModule", "<BaseUnit>°C</BaseUnit><BaseUnitPrecision>2</BaseUnitPrecision>" + common
                    + "<FirmwareVersion>1.1.0</FirmwareVersion><Model>ATMi2</Model><Offset>0.02</Offset><SerialNumber>520077</SerialNumber><Span>0.9998</Span>");
            }
        }

        private void Write(string file, string root, string content)
        {
            // Each file is one root element under an XML declaration, with "\n" line ends on every
            // platform.
            File.WriteAllText(Path.Combine(Root, "GarvoNia", file), $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<{root}>{content}</{root}>\n");
        }

        /// <summary>
        /// Plugs these gauges in: the stand-in then lists one HID device per drive. The native code
        /// reads the process environment, which Environment.SetEnvironmentVariable leaves alone on Unix.
        /// </summary>
        public static void Plug(params HpcGaugeDrive[] drives)
        {
            // The roots are joined with ':', so no root may contain one. Every drive's commands
            // are logged to the first drive's log file.
            setenv("PELDELIA_HPC_DRIVE", string.Join(":", drives.Select(d => d.Root)), 1);
            setenv("PELDELIA_HPC_LOG", drives[0].LogFile, 1);
        }

        public void Dispose()
        {
            // The check is needed because a test may already have deleted the drive. File.Delete
            // does not throw for a missing file.
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            File.Delete(LogFile);
        }

        /// <summary>
        /// setenv comes from the C library, so this runs only where libc exists.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);
    }
}
