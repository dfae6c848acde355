/*
 * Loads a chassis's settings XML and user calibration XML into memory, reads typed configuration
 * objects from them and writes changes back. The constructor classifies the chassis from the
 * firmware string first, which later decides whether calibration dates are read and written. It
 * then loads both files, replacing a file that is not valid XML with an empty root. Read methods
 * only query the in-memory trees and substitute zero, empty text or a fixed date for missing
 * values, while each write method edits a tree and saves that whole file. Module type strings
 * decide which settings apply, such as the pressure-only filter values.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace GarvoNia.Chassis.Common.Chassis.Configuration
{
    public class HpcConfigurationManager
    {
        #region Constants

        /// <summary>
        /// Element names shared by the reader and the writer; "Offset" is used twice and is told
        /// apart only by its parent element, a calibration Module or a UserDefinedUnit.
        /// </summary>
        public const string AutoOffTimeoutDescription = "AutoOffTimeout";
        public const string AvailableUnitsDescription = "AvailableUnits";
        public const string CalibrationDateDescription = "CalibrationDate";
        public const string CalibrationDueDateDescription = "CalibrationDue";
        public const string CalibrationWarningDescription = "CalibrationWarningDays";
        public const string CalibrationWarningTypeDescription = "CalibrationWarningType";
        public const string CalibrationOffsetDescription = "Offset";
        public const string CalibrationUserspanDescription = "Span";
        public const string FilterTimeDescription = "FilterTimeValue";
        public const string MaximumDisplayResolutionDescription = "MaxReadingDigits";
        public const string MessageStoreDescription = "MessageStore";
        public const string UserDefinedUnitDescription = "UserDefinedUnit";
        public const string UserDefinedUnit_NameDescription = "Name";
        public const string UserDefinedUnit_OffsetDescription = "Offset";
        public const string UserDefinedUnit_ResolutionDescription = "Resolution";
        public const string UserDefinedUnit_SlopeDescription = "Slope";
        public const string ZeroLimitDescription = "ZeroLimit";

        #endregion

        private readonly FileInfo _activeConfigfileInfo;

        private readonly FileInfo _userCalibrationFileInfo;

        private readonly XElement _activeConfigRoot;

        private readonly XElement _userCalibrationRoot;

        /// <summary>
        /// Set by ParseFirmwareVersion; only ChassisHPC40 causes per-module calibration dates to be
        /// read and written.
        /// </summary>
        private Type _chassisType;

        /// <summary>
        /// Major holds the two digits after the three-character prefix, and Minor holds the two
        /// digits after those.
        /// </summary>
        private Version _version;

        /// <summary>
        /// Fallback calibration date for HPC40 modules whose user calibration entry lacks a date or
        /// holds one that cannot be parsed.
        /// </summary>
        private readonly DateTime _minDate = new DateTime(2014, 10, 1);

        public HpcConfigurationManager(FileInfo configurationFile, FileInfo userCalFileInfo, string firmwareVersion)
        {
            _activeConfigfileInfo = configurationFile;
            _userCalibrationFileInfo = userCalFileInfo;

            // Runs before the file check, so an unrecognised firmware string throws even when both
            // files are present.
            ParseFirmwareVersion(firmwareVersion);

            // Only the settings file's existence is tested here; a null configurationFile also
            // lands in the throw branch.
            if (configurationFile?.Exists ?? false)
            {
                try
                {
                    _activeConfigRoot = XElement.Load(configurationFile.FullName);
                }
                catch (XmlException)
                {
                    // Corrupted file, recreate it
                    _activeConfigRoot = new XElement("Settings");
                    // Overwrites the unreadable file with an empty Settings root, so its old
                    // contents are gone and every read falls back to defaults.
                    _activeConfigRoot.Save(configurationFile.FullName);
                }

                try
                {
                    _userCalibrationRoot = XElement.Load(userCalFileInfo.FullName);
                }
                catch (XmlException)
                {
                    // Corrupted file, recreate it
                    _userCalibrationRoot = new XElement("UserCalibration");
                    _userCalibrationRoot.Save(userCalFileInfo.FullName);
                }
            }
            else
            {
                throw new FileNotFoundException(
                    $"Configuration file, {configurationFile?.FullName} was not found. Is the chassis still connected?");
            }
        }

        public void ParseFirmwareVersion(string firmwareVersion)
        {
            // Example: "R160921" starts with R16, so the chassis is HPC50; characters 3-4 give 9
            // and 5-6 give 21, so Version becomes 9.21. Any other prefix throws a bare Exception.
            if (firmwareVersion.StartsWith("R15"))
            {
                _chassisType = typeof(ChassisHPC40);
            }
            else if (firmwareVersion.StartsWith("R16"))
            {
                _chassisType = typeof(ChassisHPC50);
            }
            else
            {
                throw new Exception();
            }

            // Needs at least seven characters with digits in positions 3 to 6; a shorter string
            // makes Substring throw, and non-digits make int.Parse throw.
            var revisionmonth = int.Parse(firmwareVersion.Substring(3, 2));
            var revisionyear = int.Parse(firmwareVersion.Substring(5, 2));

            _version = new Version(revisionmonth, revisionyear);
        }

        private static bool IsTypeRemoteModule(string type)
        {
            // Prefix test, so any name that begins with one of these four counts as remote.
            return type.StartsWith("APMi") ||
                type.StartsWith("ATMi") ||
                type.StartsWith("AQMi") ||
                type.StartsWith("AFMi");
        }

        private static bool IsTypePressureModule(string type)
        {
            // Exact match: P1 and P2 are local pressure modules, while APMi1 and APMi2 are
            // pressure modules that are also remote.
            return new[] { "P1", "P2", "APMi1", "APMi2" }.Contains(type);
        }

        public HpcConfiguration ReadChassisConfiguration()
        {
            // Convert maps a missing element (null text) to 0 or DateTime.MinValue but throws
            // FormatException on text that is present and malformed; it parses with the current
            // culture.
            var configuration = new HpcConfiguration
            {
                AutoOffTimeout = Convert.ToInt32(_activeConfigRoot.Element(AutoOffTimeoutDescription)?.Value),
                CalibrationDate = Convert.ToDateTime(_activeConfigRoot.Element(CalibrationDateDescription)?.Value),
                CalibrationDueDate = Convert.ToDateTime(_activeConfigRoot.Element(CalibrationDueDateDescription)?.Value),
                CalibrationWarning = Convert.ToInt32(_activeConfigRoot.Element(CalibrationWarningDescription)?.Value),
                CalibrationWarningType =
                    Convert.ToInt32(_activeConfigRoot.Element(CalibrationWarningTypeDescription)?.Value),
                MessageStore = _activeConfigRoot.Element(MessageStoreDescription)?.Value
            };

            return configuration;
        }

        public HpcSensorConfiguration ReadConfiguration(string typeOrModel)
        {
            var configuration = new HpcSensorConfiguration();

            // The Voltage type is stored under the element name VoltSense; every other type is its
            // own element name.
            var moduleType = (typeOrModel == "Voltage") ? "VoltSense" : typeOrModel;

            var sensorConfiguration = _activeConfigRoot.Element(moduleType);
            if (sensorConfiguration == null)
            {
                // Returns null rather than defaults when the module has no settings element, so
                // callers must handle a missing module.
                return null;
            }

            if (IsTypePressureModule(typeOrModel))
            {
                var filterTime = sensorConfiguration.Element(FilterTimeDescription)?.Value;
                // A fixed en-US culture keeps the '.' decimal separator regardless of the machine
                // locale; missing or unparsable text becomes 0.
                configuration.FilterTime = double.TryParse(filterTime, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out var setValue) ? setValue : 0;

                var zeroLimit = sensorConfiguration.Element(ZeroLimitDescription)?.Value;
                configuration.ZeroLimit = double.TryParse(zeroLimit, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out var setValue1) ? setValue1 : 0;
            }

            // Only P1 and P2 pass both tests, so only they get available units and a user-defined
            // unit.
            if (IsTypePressureModule(typeOrModel) && !IsTypeRemoteModule(typeOrModel))
            {
                configuration.AvailableUnits = sensorConfiguration.Element(AvailableUnitsDescription)?.Value ??
                                               string.Empty;
                configuration.UserDefinedUnit = ReadUserDefinedUnit(typeOrModel);
            }

            var maxReadDigits = sensorConfiguration.Element(MaximumDisplayResolutionDescription)?.Value;
            // Unlike the doubles above, this parses with the current culture; missing or bad text
            // gives 0.
            configuration.MaximumDisplayResolution = int.TryParse(maxReadDigits, out var setValue2) ? setValue2 : 0;

            if (!IsTypeRemoteModule(typeOrModel))
            {
                // Compares each module's Type text exactly and case-sensitively with the mapped
                // name; Module entries without a Type are skipped, and the first match wins.
                var userCal = _userCalibrationRoot.Elements("Module").FirstOrDefault(mod => mod.Element("Type")?.Value.Equals(moduleType) ?? false);

                if (userCal == null && moduleType.Equals("VoltSense"))
                {
                    // Older calibration files may record the voltage module as "Voltage" in any
                    // case. No match under either name leaves userCal null, so defaults apply.
                    userCal = _userCalibrationRoot.Elements("Module")
                        .FirstOrDefault(type => type.Element("Type")?.Value.Equals("Voltage", StringComparison.InvariantCultureIgnoreCase) ?? false);
                }

                // On an HPC50 chassis these dates are not touched here.
                if (_chassisType == typeof(ChassisHPC40))
                {
                    var calDateString = userCal?.Element(CalibrationDateDescription)?.Value;
                    configuration.CalibrationDate = DateTime.TryParse(calDateString, out var setValue3) ? setValue3 : _minDate;

                    var calDueDateString = userCal?.Element(CalibrationDueDateDescription)?.Value;
                    configuration.CalibrationDueDate = DateTime.TryParse(calDueDateString, out var setValue4) ? setValue4 : _minDate;
                }

                // When no userCal entry matched, this chain yields null, so span and offset fall
                // back to 0.
                var sCalUserspan = userCal?.Element(CalibrationUserspanDescription)?.Value;
                configuration.CalibrationUserspan = double.TryParse(sCalUserspan, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out var setValue5) ? setValue5 : 0;

                // P1 and P2 have no stored offset, which matches WriteSensorConfiguration leaving
                // out Offset for pressure types.
                if (!new[] { "P1", "P2" }.Contains(typeOrModel))
                {
                    var sCalOffset = userCal?.Element(CalibrationOffsetDescription)?.Value;
                    configuration.CalibrationOffset = double.TryParse(sCalOffset, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out var setValue6) ? setValue6 : 0;
                }
            }

            return configuration;
        }

        private UserDefinedUnit ReadUserDefinedUnit(string module)
        {
            // Looks up the raw module name with no Voltage mapping; only P1 and P2 reach this from
            // ReadConfiguration.
            var userUnitConfiguration = _activeConfigRoot.Element(module)?.Element(UserDefinedUnitDescription);

            if (userUnitConfiguration == null) return null;

            var name = userUnitConfiguration.Element(UserDefinedUnit_NameDescription)?.Value ?? string.Empty;
            // A missing element reads as "0", but present text that is not an invariant-culture
            // number throws FormatException instead of falling back.
            var slope = Convert.ToDouble(userUnitConfiguration.Element(UserDefinedUnit_SlopeDescription)?.Value ?? "0",
                System.Globalization.CultureInfo.InvariantCulture);
            var offset = Convert.ToDouble(userUnitConfiguration.Element(UserDefinedUnit_OffsetDescription)?.Value ?? "0",
                System.Globalization.CultureInfo.InvariantCulture);
            var resolution = Convert.ToInt32(userUnitConfiguration.Element(UserDefinedUnit_ResolutionDescription)?.Value ?? "0");

            return new UserDefinedUnit
            {
                Name = name,
                Offset = offset,
                Slope = slope,
                Resolution = resolution
            };
        }

        public void WriteChassisConfiguration(HpcConfiguration config)
        {
            // SetElementValue replaces the first element with that name or adds one; a null value,
            // such as a null MessageStore, removes the element instead.
            _activeConfigRoot.SetElementValue(AutoOffTimeoutDescription, config.AutoOffTimeout);
            _activeConfigRoot.SetElementValue(MessageStoreDescription, config.MessageStore);
            _activeConfigRoot.SetElementValue(CalibrationDateDescription, config.CalibrationDate);
            _activeConfigRoot.SetElementValue(CalibrationDueDateDescription, config.CalibrationDueDate);
            _activeConfigRoot.SetElementValue(CalibrationWarningDescription, config.CalibrationWarning);
            _activeConfigRoot.SetElementValue(CalibrationWarningTypeDescription, config.CalibrationWarningType.ToString());

            _activeConfigRoot.Save(_activeConfigfileInfo.FullName);
        }

        public void WriteSensorConfiguration(HpcSensorConfiguration config, string moduleType)
        {
            // moduleType becomes the element name verbatim, without the Voltage-to-VoltSense
            // mapping that ReadConfiguration applies.
            var moduleXElement = new XElement(moduleType);

            // An empty AvailableUnits is left out, and ReadConfiguration reads its absence back as
            // an empty string.
            if (!string.IsNullOrEmpty(config.AvailableUnits))
            {
                moduleXElement.Add(new XElement(AvailableUnitsDescription, config.AvailableUnits));
            }

            // en-US formatting writes a '.' decimal separator, which the en-US and invariant
            // parsing on the read side expects.
            var culture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

            moduleXElement.Add(new XElement(FilterTimeDescription, config.FilterTime.ToString(culture)));
            moduleXElement.Add(new XElement(MaximumDisplayResolutionDescription, config.MaximumDisplayResolution.ToString(culture)));
            moduleXElement.Add(new XElement(ZeroLimitDescription, config.ZeroLimit.ToString(culture)));

            if (config.UserDefinedUnit != null)
            {
                var userUnitXElement = new XElement(UserDefinedUnitDescription);

                userUnitXElement.Add(
                    new XElement(UserDefinedUnit_NameDescription, config.UserDefinedUnit.Name)
                );
                userUnitXElement.Add(
                    new XElement(UserDefinedUnit_SlopeDescription, config.UserDefinedUnit.Slope.ToString(culture))
                );
                userUnitXElement.Add(
                    new XElement(UserDefinedUnit_OffsetDescription, config.UserDefinedUnit.Offset.ToString(culture))
                );
                userUnitXElement.Add(
                    new XElement(UserDefinedUnit_ResolutionDescription, config.UserDefinedUnit.Resolution));

                moduleXElement.Add(userUnitXElement);
            }

            // The settings file is saved before the calibration entry is built, so a later failure
            // leaves this write in place.
            _activeConfigRoot.Add(moduleXElement);
            _activeConfigRoot.Save(_activeConfigfileInfo.FullName);

            if (!IsTypeRemoteModule(moduleType))
            {
                var userCalXElement = new XElement("Module");
                userCalXElement.Add(new XElement("Type", moduleType));

                if (_chassisType == typeof(ChassisHPC40))
                {
                    userCalXElement.Add(new XElement(CalibrationDateDescription, config.CalibrationDate));
                    userCalXElement.Add(new XElement(CalibrationDueDateDescription, config.CalibrationDueDate));
                }

                // F5 rounds to five decimals, so a span of 1.234567 is stored as "1.23457".
                userCalXElement.Add(new XElement(CalibrationUserspanDescription, config.CalibrationUserspan.ToString("F5", culture)));

                // Offset is omitted for pressure types; because remote types are already excluded,
                // this means P1 and P2.
                if (!IsTypePressureModule(moduleType))
                {
                    userCalXElement.Add(new XElement(CalibrationOffsetDescription, config.CalibrationOffset.ToString("F5", culture)));
                }

                _userCalibrationRoot.Add(userCalXElement);
                _userCalibrationRoot.Save(_userCalibrationFileInfo.FullName);
            }
        }
    }
}
