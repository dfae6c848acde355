/*
 * Drives a chassis whose data sits in a mounted device folder. GarvoNia/Device.xml there gives
 * identity and modules, and the Settings and User Calibration folders hold configuration XML.
 * Connect matches the GUID from Device.xml against each scanned HID device. Read only runs once
 * Connected is true: it loads identity, builds ModuleHPC objects and pulls chassis and per-module
 * settings through HpcConfigurationManager. Edits go into PropBag-backed properties, and
 * WriteChanges writes them to new XML files, tells the device over HID to apply them, then marks
 * them written. UpdateFirmware switches the device to SAM-BA mode and sends the image over the
 * matching COM port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using GarvoNia.Chassis.Common.Chassis.Configuration;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Common;
using GarvoNia.Common.Communication;
using GarvoNia.Modules;
using NLog;

namespace GarvoNia.Chassis
{
    /// <summary>
    /// Subclasses supply HpcModel and Image. GetBaseChassis picks ChassisHPC40 or ChassisHPC50 from
    /// the model text in Device.xml, and Read and WriteChanges handle the chassis calibration
    /// fields only for ChassisHPC50.
    /// </summary>
    public abstract class ChassisHPC : ChassisAtmelSAM4S
    {
        /// <summary>
        /// CalibrationType casts the configuration's integer CalibrationWarningType straight to
        /// this enum, so an integer outside 0 to 3 gives an unnamed enum value rather than an
        /// error.
        /// </summary>
        public enum WarningDisplayOption
        {
            Hidden = 0x00,
            AlternateWithReadings = 0x01,
            Always = 0x02,
            GaugeStartup = 0x03
        }

        protected IConnection _connection;

        /// <summary>
        /// PropBag key for the auto-off timeout; SetPropertiesAsWritten accepts it as a chassis
        /// property.
        /// </summary>
        public const string PROPKEY_AUTOSHUTOFF_TIMEOUT = "PROPKEY_AUTOSHUTOFF_TIMEOUT";

        /// <summary>
        /// Chassis calibration keys. CALDATE and CALDUEDATE are also accepted as module property
        /// names in SetPropertiesAsWritten.
        /// </summary>
        private const string PROPKEY_CALTYPE = "PROPKEY_CALTYPE";
        private const string PROPKEY_CALDATE = "PROPKEY_CALDATE";
        private const string PROPKEY_CALDUEDATE = "PROPKEY_CALDUEDATE";
        private const string PROPKEY_CALWARN = "PROPKEY_CALWARN";

        public abstract String HpcModel();
        public abstract override System.Drawing.Image Image { get; }

        /// <summary>
        /// Maps a raw module type from Device.xml to the DeviceLabel shown for it; types not listed
        /// keep their raw name as label.
        /// </summary>
        protected Dictionary<string, string> _moduleDisplayLookup = new Dictionary<string, string>
        {
            {"VoltSense", "Voltage"},
            {"CurrentSense", "Current Measure"},
            {"CurrentSource", "Current Source"},
        };

        /// <summary>
        /// Decides which module types Read builds at all and with what ModuleTypes; P1 and P2 both
        /// become Pressure, and a type missing here is skipped.
        /// </summary>
        protected Dictionary<string, ModuleBase.ModuleTypes> _moduleTypeLookup = new Dictionary<string, ModuleBase.ModuleTypes>
        {
            {"P1", ModuleBase.ModuleTypes.Pressure},
            {"P2", ModuleBase.ModuleTypes.Pressure},
            {"BARO", ModuleBase.ModuleTypes.BARO},
            {"Voltage", ModuleBase.ModuleTypes.Electrical},
            {"VoltSense", ModuleBase.ModuleTypes.Electrical},
            {"CurrentSense", ModuleBase.ModuleTypes.Electrical},
            {"CurrentSource", ModuleBase.ModuleTypes.Electrical},
        };

        /// <summary>
        /// MessageStore's length cap.
        /// </summary>
        protected readonly int kMessageStoreLength = 256;

        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only records the device folder; every file path below is built from DevicePath.FullName.
        /// </summary>
        protected ChassisHPC(FileSystemInfo fileSystemInfo)
        {
            DevicePath = fileSystemInfo;
        }

        /// <summary>
        /// Reads the TimeSpan stored under the key, or zero minutes when the key was never created;
        /// the setter creates the key on first use.
        /// </summary>
        public TimeSpan _autoshutoffTimeout
        {
            get
            {
                if (PropBag.Contains(PROPKEY_AUTOSHUTOFF_TIMEOUT))
                {
                    return (TimeSpan)PropBag.GetCurrentValue(PROPKEY_AUTOSHUTOFF_TIMEOUT);
                }
                return TimeSpan.FromMinutes(0);
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropTimespan), PROPKEY_AUTOSHUTOFF_TIMEOUT, false, value);
                OnPropertyChanged("HasChanges");
            }
        }
        /// <summary>
        /// The setter raises a second notification carrying Prop.HAS_CHANGES and the value, after
        /// the backing setter's own "HasChanges" notification.
        /// </summary>
        public TimeSpan AutoshutoffTimeout
        {
            get { return _autoshutoffTimeout; }
            set
            {
                _autoshutoffTimeout = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.HAS_CHANGES, value));
            }
        }

        /// <summary>
        /// Stored as a PropInt and cast back on read; Hidden when the key is absent.
        /// </summary>
        public WarningDisplayOption CalibrationType
        {
            get
            {
                if (PropBag.Contains(PROPKEY_CALTYPE))
                {
                    return (WarningDisplayOption)PropBag.GetCurrentValue(PROPKEY_CALTYPE);
                }
                return WarningDisplayOption.Hidden;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropInt), PROPKEY_CALTYPE, false, (int)value);
                OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// Stored as text from DateTime.ToString and read back with DateTime.Parse, both under the
        /// current culture, so writing and reading must happen under the same culture.
        /// DateTime.MinValue when absent.
        /// </summary>
        public DateTime CalibrationDate
        {
            get
            {
                if (PropBag.Contains(PROPKEY_CALDATE))
                {
                    return DateTime.Parse((string)PropBag.GetCurrentValue(PROPKEY_CALDATE));
                }
                return DateTime.MinValue;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_CALDATE, false, value.ToString());
                OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// Same text storage and DateTime.MinValue default as CalibrationDate.
        /// </summary>
        public DateTime CalibrationDueDate
        {
            get
            {
                if (PropBag.Contains(PROPKEY_CALDUEDATE))
                {
                    return DateTime.Parse((string)PropBag.GetCurrentValue(PROPKEY_CALDUEDATE));
                }
                return DateTime.MinValue;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_CALDUEDATE, false, value.ToString());
                OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// Kept as a PropString and parsed with int.Parse on every read; 0 when the key is absent.
        /// </summary>
        public int CalibrationWarning
        {
            get
            {
                if (PropBag.Contains(PROPKEY_CALWARN))
                {
                    return int.Parse((string)PropBag.GetCurrentValue(PROPKEY_CALWARN));
                }
                return 0;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_CALWARN, false, value.ToString());
                OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// Set from the Device.xml GUID by Connect and again by Read. Equals and GetHashCode rest
        /// on it, so two chassis still holding Guid.Empty compare equal.
        /// </summary>
        public Guid DeviceId { get; set; }
        public FileSystemInfo DevicePath { get; protected set; }
        public override String FirmwareVersion { get; protected set; }

        /// <summary>
        /// Parsed again from FirmwareVersion on every read; 0 when the version text does not match
        /// the release pattern.
        /// </summary>
        public override int FirmwareVersionMajor
        {
            get { return ParseFirmwareReleaseString().Major; }
        }

        public override int FirmwareVersionMinor
        {
            get { return ParseFirmwareReleaseString().Minor; }
        }

        /// <summary>
        /// Null until Connect finds a HID device reporting the matching GUID; Ping, SyncTime,
        /// UpdateFirmware and WriteChanges call through it.
        /// </summary>
        public HpcHidChassis HpcHidChassis { get; set; }

        public override String MessageStore
        {
            get { return _messageStore; }
            set
            {
                // A value over 256 characters is cut to its first 255, for example 300 characters
                // become 255; a value of 256 or less is kept whole.
                if (value.Length > kMessageStoreLength)
                {
                    value = value.Substring(0, kMessageStoreLength - 1);
                }
                _messageStore = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.MessageStore, value));
            }
        }
        public override String Model { get; internal set; }
        public override String ModelNameAndPosition { get { return Model; } }
        public String PartNumber { get; set; }
        /// <summary>
        /// Returns the device folder path only while it still exists on disk, otherwise an empty
        /// string.
        /// </summary>
        public override String PortName
        {
            get
            {
                if (DevicePath != null)
                {
                    if (File.Exists(DevicePath.FullName) || Directory.Exists(DevicePath.FullName))
                    {
                        return DevicePath.FullName;
                    }
                }
                return String.Empty;
            }
        }
        public override string QuickSummary { get { return String.Empty; } }
        public override String SerialNumber { get; internal set; }
        public FileInfo SettingsFile { get; set; }


        /// <summary>
        /// Treats connection.Connection as a folder and reads /Device/Model from its
        /// GarvoNia/Device.xml. "HPC40 Series" and "HPC50 Series" pick the subclass; any other
        /// text, a missing Model node or a missing file returns null.
        /// </summary>
        public static ChassisHPC GetBaseChassis(IConnection connection)
        {
            String devicePath = Path.Combine(new DirectoryInfo(connection.Connection).FullName, "GarvoNia/Device.xml");
            if (!String.IsNullOrWhiteSpace(devicePath) && File.Exists(devicePath))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(devicePath);
                String model = doc.SelectSingleNode("/Device/Model")?.InnerText ?? "";
                if (model.Equals("HPC40 Series"))
                {
                    return new ChassisHPC40(connection);
                }
                else if (model.Equals("HPC50 Series"))
                {
                    return new ChassisHPC50(connection);
                }
                else
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Connected is set only inside this method: false when Device.xml has no GUID node,
        /// otherwise from the HID scan. A missing file or an unparseable GUID leaves Connected and
        /// HpcHidChassis as they were.
        /// </summary>
        public void Connect()
        {
            String devicePath = FindDeviceFile();
            if (!String.IsNullOrWhiteSpace(devicePath) && File.Exists(devicePath))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(devicePath);
                XmlNode nGUID = doc.SelectSingleNode("/Device/GUID");
                if (nGUID != null)
                {
                    Guid guid;
                    if (Guid.TryParse(nGUID.InnerText, out guid))
                    {
                        HidDeviceScanner hidDeviceScanner = new HidDeviceScanner();
                        // Every HID device is asked for its id, and the one reporting the GUID
                        // from Device.xml becomes HpcHidChassis. Connected is set true only when
                        // one matches.
                        HpcHidChassis = null;
                        foreach (var connection in hidDeviceScanner.Scan())
                        {
                            HpcHidChassis chassis = new HpcHidChassis(connection);
                            var response = chassis.Read(new HpcChassisCommand { Command = HpcHidCommandStructure.GetDeviceId, Data = null });
                            // Each scanned device is queried, and a later match replaces an
                            // earlier one, so with several matches the last one scanned is kept.
                            if (response.Response is Guid && guid.Equals((Guid)response.Response))
                            {
                                HpcHidChassis = chassis;
                            }
                        }
                        DeviceId = guid;
                        Connected = HpcHidChassis != null;
                    }
                }
                else
                {
                    Connected = false;
                }
            }
        }

        /// <summary>
        /// Both flags reach Read through a non-short-circuit OR, and Read itself does nothing
        /// unless Connect set Connected.
        /// </summary>
        public override Boolean Connect(Boolean readSummaryDuringConnect, Boolean readDetailsDuringConnect)
        {
            Connect();
            if (readSummaryDuringConnect | readDetailsDuringConnect)
            {
                Read();
            }
            return Connected;
        }

        public override void Disconnect()
        {
            // Nothing to do here.
        }

        /// <summary>
        /// Identity is DeviceId alone, so any two ChassisHPC instances with the same GUID are equal
        /// whatever their subclass or other state.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (this == obj)
            {
                return true;
            }

            ChassisHPC chassis;
            if ((chassis = obj as ChassisHPC) == null)
            {
                return false;
            }

            return chassis.DeviceId.Equals(DeviceId);
        }

        /// <summary>
        /// Matches Equals by hashing only DeviceId.
        /// </summary>
        public override int GetHashCode()
        {
            return DeviceId.GetHashCode();
        }

        public override bool FirmwareUpdateAllowed()
        {
            return true;
        }

        /// <summary>
        /// Never identifies anything: always reports Unknown and returns false.
        /// </summary>
        public static Boolean Identify(ref CommBase comm, out ChassisState state)
        {
            state = ChassisState.Unknown;
            return false;
        }

        /// <summary>
        /// True only while the device folder exists and the HID chassis reports Connected.
        /// </summary>
        public override Boolean Ping()
        {
            if (File.Exists(DevicePath.FullName) || Directory.Exists(DevicePath.FullName))
            {
                if (HpcHidChassis.Connected)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The command is ignored; this just runs the full Read.
        /// </summary>
        public IChassisResponse Read(IChassisCommand command)
        {
            return Read();
        }

        /// <summary>
        /// Does nothing but return a false response unless Connected. Otherwise it replaces Modules
        /// with a new list, sets State to Operational, loads chassis settings, then fills each
        /// module from its own sensor configuration.
        /// </summary>
        public virtual IChassisResponse Read()
        {
            if (Connected)
            {
                Device deviceData = ReadDeviceFile();
                SerialNumber = deviceData.SerialNumber;
                Model = deviceData.Model;
                FirmwareVersion = deviceData.FirmwareVersion;
                DeviceId = new Guid(deviceData.GUID);
                PartNumber = deviceData.PartNumber;
                // SettingsFile is kept from any earlier read when the path in Device.xml does not
                // exist.
                if (File.Exists(deviceData.SettingsFile))
                {
                    SettingsFile = new FileInfo(deviceData.SettingsFile);
                }
                List<ModuleBase> modules = new List<ModuleBase>();
                // Position counts every Device.xml module, including skipped types, so modules P1,
                // an unknown type and BARO get positions 1 and 3.
                int position = 1;
                foreach (DeviceModule module in deviceData.Module)
                {
                    String moduleType = module.Type;
                    if (_moduleDisplayLookup.ContainsKey(module.Type))
                    {
                        moduleType = _moduleDisplayLookup[module.Type];
                    }
                    if (_moduleTypeLookup.ContainsKey(module.Type))
                    {
                        modules.Add(new ModuleHPC(_moduleTypeLookup[module.Type])
                        {
                            ModuleType = module.Type,
                            _Model = module.PartNumber,
                            BaseUnit = module.BaseUnit,
                            BaseUnitPrecision = module.BaseUnitPrecision,
                            DeviceLabel = moduleType,
                            Position = position,
                            SerialNumber = module.SerialNumber,
                            OverPressureCount = module.OverpressureCount
                        });
                    }
                    position++;
                }
                Modules = modules;
                State = ChassisBase.ChassisState.Operational;

                // Reads ActiveConfiguration.xml and UserCalibration.xml; the firmware version read
                // just above is passed in with them.
                HpcConfigurationManager configurationManager = new HpcConfigurationManager(FindActiveConfigFile(), FindUserCalFile(), FirmwareVersion);
                HpcConfiguration chassisConfiguration = configurationManager.ReadChassisConfiguration();
                MessageStore = chassisConfiguration.MessageStore;
                AutoshutoffTimeout = TimeSpan.FromMinutes(chassisConfiguration.AutoOffTimeout);
                CalibrationType = (WarningDisplayOption)chassisConfiguration.CalibrationWarningType;
                // Chassis-level calibration date, due date and warning are read only for
                // ChassisHPC50; for other models those properties keep whatever they held.
                if (this is ChassisHPC50)
                {
                    CalibrationDate = chassisConfiguration.CalibrationDate;
                    CalibrationDueDate = chassisConfiguration.CalibrationDueDate;
                    CalibrationWarning = chassisConfiguration.CalibrationWarning;
                }

                foreach (ModuleHPC module in Modules)
                {
                    // SetupAvailableUnits must run first, since the enabled-unit list from the
                    // configuration is applied only when it produced units.
                    module.SetupAvailableUnits();
                    HpcSensorConfiguration hpcSensorConfig = configurationManager.ReadConfiguration(module.ModuleType);
                    if (module.AvailableUnits.Count > 0)
                    {
                        module.SetEnabledUnits(hpcSensorConfig.AvailableUnits);
                    }
                    if (hpcSensorConfig.UserDefinedUnit != null)
                    {
                        // The 0x80000000u id and the UserDefined unit are passed as given. Name,
                        // offset, slope and resolution are also copied into separate properties,
                        // which WriteChangesOnModule reads back when saving.
                        module.UserUnit = new UserUnit(0x80000000u, hpcSensorConfig.UserDefinedUnit.Name, GarvoNia.Common.Unit.Units.UserDefined, (float)hpcSensorConfig.UserDefinedUnit.Slope, (float)hpcSensorConfig.UserDefinedUnit.Offset, (byte)hpcSensorConfig.UserDefinedUnit.Resolution);
                        module.UserUnitName = hpcSensorConfig.UserDefinedUnit.Name;
                        module.UserUnitOffset = (float)hpcSensorConfig.UserDefinedUnit.Offset;
                        module.UserUnitSlope = (float)hpcSensorConfig.UserDefinedUnit.Slope;
                        module.UserUnitResolution = (byte)hpcSensorConfig.UserDefinedUnit.Resolution;
                    }
                    module.UserOffset = (Single)hpcSensorConfig.CalibrationOffset;
                    module.UserSpan = (Single)hpcSensorConfig.CalibrationUserspan;
                    module.CalibrationDate = hpcSensorConfig.CalibrationDate;
                    module.CalibrationDueDate = hpcSensorConfig.CalibrationDueDate;
                    module.FilterTime = hpcSensorConfig.FilterTime;
                    module.MaximumDisplayResolution = hpcSensorConfig.MaximumDisplayResolution;
                    module.ZeroLimit = hpcSensorConfig.ZeroLimit;

                }
                // Response is a Boolean here, which ReadSummary casts.
                return new HpcChassisResponse { Response = true };
            }
            return new HpcChassisResponse { Response = false };
        }

        /// <summary>
        /// Connects first when needed; any result flag from Read is dropped.
        /// </summary>
        public override void ReadDetails()
        {
            if (!Connected)
            {
                Connect(false, false);
            }
            Read();
        }
        public override string ReadFirmwareVersion()
        {
            return FirmwareVersion;
        }
        public override string ReadModel()
        {
            return Model;
        }
        public override string ReadSerialNumber()
        {
            return SerialNumber;
        }

        /// <summary>
        /// Connects first when needed, then returns Read's Boolean, which is false while not
        /// Connected.
        /// </summary>
        public override bool ReadSummary()
        {
            if (!Connected)
            {
                Connect(false, false);
            }
            return (bool)Read().Response;
        }

        /// <summary>
        /// Sends local time in the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss with no offset,
        /// through the HID chassis found by Connect.
        /// </summary>
        public override void SyncTime()
        {
            HpcHidChassis.Read(new HpcChassisCommand() { Command = HpcHidCommandStructure.SetTime, Data = DateTime.Now.ToString("s") });
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, about 25 seconds of sleeps included, and
        /// returns null rather than a thread. The image is the first entry of _firmwareList.
        /// </summary>
        public override System.Threading.Thread UpdateFirmware()
        {
            _log.Debug("Entering UpdateFirmware on Chassis " + HpcModel());
            State = ChassisBase.ChassisState.UpdatingFirmware;
            _log.Debug("Switching " + HpcModel() + " to SAM-BA Mode for firmware update");
            // Order matters: FactoryUnlock goes as a Read before SetSambaMode goes as a Write,
            // then the device re-enumerates as a SAM-BA COM port.
            HpcHidChassis.Read(new HpcChassisCommand() { Command = HpcHidCommandStructure.FactoryUnlock });
            HpcHidChassis.Write(new HpcChassisCommand() { Command = HpcHidCommandStructure.SetSambaMode });
            _log.Debug("Waiting 10 seconds for Windows to recognize SAM-BA mode " + HpcModel());
            // Fixed 10-second wait for Windows to recognise SAM-BA mode; no polling is done.
            System.Threading.Thread.Sleep(10 * 1000);

            HpcSambaComPortScanner scanner = new HpcSambaComPortScanner();
            List<IConnection> connections = scanner.Scan().ToList();
            // If no port shows up, this exception leaves State at UpdatingFirmware.
            if (!connections.Any())
            {
                _log.Debug("EXCEPTION: Unable to find " + HpcModel() + " SAM-BA mode chassis after setting SAM-BA mode.");
                throw new HpcSambaChassisNotFoundException("Unable to find " + HpcModel() + " SAM-BA mode chassis after setting SAM-BA mode.");
            }
            _log.Debug(String.Format("Found {0} connected SAM-BA mode devices.", connections.Count));
            // The firmware file is opened afresh for each port. Every port is connected and
            // disconnected, but only the one whose Id equals DeviceId as a string gets the image.
            foreach (IConnection conn in connections)
            using (FileStream firmwareBinary = System.IO.File.OpenRead(_firmwareList[0].FileName))
            {
                _log.Debug("Connecting to " + HpcModel() + " SAM-BA mode on port " + conn.Connection);

                HpcSambaChassis chassis = new HpcSambaChassis(conn, HpcModel());
                chassis.Connect();
                if (chassis.Id.Equals(DeviceId.ToString()))
                {
                    _log.Debug("Sending UpdateFirmware SAM-BA command to " + HpcModel() + " at port " + conn.Connection + " with firmware " + firmwareBinary.Name);
                    chassis.Write(new HpcSambaCommand { Command = HpcSambaCommandStructure.UpdateFirmware, Data = firmwareBinary });
                }

                _log.Debug("Diconnecting from " + HpcModel() + " on port " + conn.Connection);
                chassis.Disconnect();
            }
            _log.Debug("Waiting 15 seconds for Windows to remount and recongize " + HpcModel());
            // Fixed 15-second wait for Windows to remount the device before State returns to
            // Operational.
            System.Threading.Thread.Sleep(15 * 1000);

            _log.Debug("Setting ChassisState to Operational.");
            State = ChassisBase.ChassisState.Operational;

            _log.Debug("Exiting UpdateFirmware on Chassis " + HpcModel());
            return null;
        }

        /// <summary>
        /// Calibration, filter time, display resolution and zero limit are always copied. Enabled
        /// units and the user unit go in only when their own properties changed, and the result is
        /// written under the module's ModuleType.
        /// </summary>
        private void WriteChangesOnModule(HpcConfigurationManager configurationManager, ModuleHPC hpcModule)
        {
            HpcSensorConfiguration configuration = new HpcSensorConfiguration();
            configuration.CalibrationDate = hpcModule.CalibrationDate;
            configuration.CalibrationDueDate = hpcModule.CalibrationDueDate;
            configuration.CalibrationUserspan = hpcModule.UserSpan;
            configuration.CalibrationOffset = hpcModule.UserOffset;
            configuration.FilterTime = hpcModule.FilterTime;
            configuration.MaximumDisplayResolution = hpcModule.MaximumDisplayResolution;
            configuration.ZeroLimit = hpcModule.ZeroLimit;


            // Enabled units are saved as a comma-joined list of their HPC40ConfigName values.
            if (hpcModule.PropBag.ChangedPropObjFromLastWritten.Any(p => p.Name.Equals("PROPKEY_ENABLEDUNITS")))
            {
                configuration.AvailableUnits = String.Join(",", hpcModule.EnabledUnits.Select(eu => eu.HPC40ConfigName));
            }
            // The user-defined unit is saved only for Pressure modules that have a UserUnit.
            if (hpcModule.PropBag.ChangedPropObjFromLastWritten.Any(p => p.Name.Equals("PROPKEY_USER_UNIT")) && hpcModule.Type == ModuleBase.ModuleTypes.Pressure && hpcModule.UserUnit != null)
            {
                configuration.UserDefinedUnit = new UserDefinedUnit { Name = hpcModule.UserUnitName, Offset = hpcModule.UserUnitOffset, Resolution = hpcModule.UserUnitResolution, Slope = hpcModule.UserUnitSlope };
            }
            configurationManager.WriteSensorConfiguration(configuration, hpcModule.ModuleType);
        }
        /// <summary>
        /// Marks changed properties as written after a successful device update. Unknown names are
        /// logged and make the result false, but the loop goes on, so known properties are still
        /// marked.
        /// </summary>
        protected virtual Boolean SetPropertiesAsWritten()
        {
            Boolean success = true;
            String name;
            foreach (PropBase prop in PropBag.ChangedPropObjFromLastWritten)
            {
                name = prop.Name;
                if (name == ChassisHPC.PROPKEY_AUTOSHUTOFF_TIMEOUT ||
                    name == ChassisHPC.PROPKEY_MESSAGESTORE ||
                    name == ChassisHPC.PROPKEY_CALDATE ||
                    name == ChassisHPC.PROPKEY_CALDUEDATE ||
                    name == ChassisHPC.PROPKEY_CALWARN ||
                    name == ChassisHPC.PROPKEY_CALTYPE)
                {
                    PropBag.SetLastWrittenToCurrent(prop.Name);
                }
                else
                {
                    _log.Warn("Attempted to save unknown property '" + prop.Name + "' to chassis.");
                    success = false;
                }
            }
            // Only modules reporting HasChanges are visited; each property has its own try block,
            // so one exception does not stop the rest.
            foreach (var module in _Modules.Where(m => m.HasChanges))
            {
                foreach (PropBase prop in module.PropBag.ChangedPropObjFromLastWritten)
                {
                    try
                    {
                        name = prop.Name;
                        switch (name)
                        {
                            case PROPKEY_CALDATE:
                            case PROPKEY_CALDUEDATE:
                            case "PROPKEY_USEROFFSET":
                            case "PROPKEY_USERSPAN":
                            case "PROPKEY_ENABLEDUNITS":
                            case "PROPKEY_USER_UNIT":
                            case "PROPKEY_FILTER_TIME":
                            case "PROPKEY_MAXIMUM_DISPLAY_RESOLUTION":
                            case "PROPKEY_ZERO_LIMIT":
                                {
                                    module.PropBag.SetLastWrittenToCurrent(prop.Name);
                                }
                                break;
                            default:
                                {
                                    _log.Warn(String.Format("Attempted to save unknown property '{0}' to module: {1}.", prop.Name, module.Type));
                                    success = false;
                                }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error(String.Format("Exception occured while saving to module '{0}' : {1}", module.Type, ex.Message));
                        success = false;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// No generic write path: always returns false.
        /// </summary>
        public bool Write(IChassisCommand command)
        {
            return false;
        }

        /// <summary>
        /// Returns false when nothing changed. Otherwise it writes everything into two new randomly
        /// named XML files on the device, asks the HID chassis to apply both, and marks properties
        /// written only if both replies are true.
        /// </summary>
        public override Boolean WriteChanges()
        {
            Boolean success = false;
            if (HasChanges)
            {
                String configFilePath = CreateTempConfigFile();
                String userCalPath = CreateTempUserCalFile();
                FileInfo configFile = new FileInfo(configFilePath);
                // FileInfo.Create returns an open stream; closing it leaves an empty file and
                // releases the handle before the configuration manager writes to it.
                configFile.Create()?.Close();
                FileInfo userCalFile = new FileInfo(userCalPath);
                userCalFile.Create()?.Close();
                
                HpcConfigurationManager configurationManager = new HpcConfigurationManager(configFile, userCalFile, this.FirmwareVersion);
                HpcConfiguration configuration = new HpcConfiguration
                {
                    AutoOffTimeout = (int)AutoshutoffTimeout.TotalMinutes,
                    MessageStore = MessageStore,
                    CalibrationWarningType = (int)CalibrationType
                };
                // Only ChassisHPC50 adds chassis calibration fields and writes its remote-module
                // changes, before the chassis configuration is written.
                var chassis50 = this as ChassisHPC50;
                if (chassis50 != null)
                {
                    configuration.CalibrationDate = CalibrationDate;
                    configuration.CalibrationDueDate = CalibrationDueDate;
                    configuration.CalibrationWarning = CalibrationWarning;
                    chassis50.WriteRemoteModuleChanges(configurationManager);
                }
                configurationManager.WriteChassisConfiguration(configuration);

                // Only modules with HasChanges that are ModuleHPC instances get their sensor
                // configuration written.
                foreach (ModuleBase module in _Modules)
                {
                    if (module.HasChanges)
                    {
                        ModuleHPC hpcModule = module as ModuleHPC;
                        if (hpcModule != null)
                        {
                            WriteChangesOnModule(configurationManager, hpcModule);
                        }
                    }
                }

                // Only the bare file names are sent, not full paths; the device is asked to apply
                // the settings file, then the user calibration file.
                Object response = HpcHidChassis.Read(new HpcChassisCommand() { Command = HpcHidCommandStructure.UpdateActiveConfig, Data = configFile.Name }).Response;
                Object response2 = HpcHidChassis.Read(new HpcChassisCommand() { Command = HpcHidCommandStructure.UpdateUserCalData, Data = userCalFile.Name }).Response;

                // A non-Boolean reply from either command leaves success false.
                if (response is Boolean && response2 is Boolean)
                {
                    success = (Boolean)response & (Boolean)response2;
                }
            }
            if (success)
            {
                success = SetPropertiesAsWritten();
            }
            return success;
        }

        /// <summary>
        /// Builds a path, without creating the file, under GarvoNia/Settings. The random name is
        /// capped at 45 characters before ".xml" is added, so "k3jd9s2f.qwe" becomes
        /// "k3jd9s2f.qwe.xml". Empty when DevicePath is null.
        /// </summary>
        protected String CreateTempConfigFile()
        {
            if (DevicePath != null)
            {
                String fileName = Path.GetRandomFileName();
                if (fileName.Length > 45)
                {
                    fileName = fileName.Substring(0, 45);
                }
                fileName = fileName + ".xml";
                return Path.Combine(DevicePath.FullName, String.Format("GarvoNia/Settings/{0}", fileName));
            }

            return String.Empty;
        }

        /// <summary>
        /// Same naming as CreateTempConfigFile, but under GarvoNia/User Calibration.
        /// </summary>
        protected String CreateTempUserCalFile()
        {
            if (DevicePath != null)
            {
                String fileName = Path.GetRandomFileName();
                if (fileName.Length > 45)
                {
                    fileName = fileName.Substring(0, 45);
                }
                fileName = fileName + ".xml";
                return Path.Combine(DevicePath.FullName, String.Format("GarvoNia/User Calibration/{0}", fileName));
            }

            return String.Empty;
        }

        /// <summary>
        /// Null without a device folder; the returned FileInfo may point at a file that does not
        /// exist.
        /// </summary>
        protected FileInfo FindActiveConfigFile()
        {
            if (DevicePath == null)
            {
                return null;
            }
            return new FileInfo(Path.Combine(DevicePath.FullName, "GarvoNia/Settings/ActiveConfiguration.xml"));
        }

        protected FileInfo FindUserCalFile()
        {
            if (DevicePath == null)
            {
                return null;
            }
            return new FileInfo(Path.Combine(DevicePath.FullName, "GarvoNia/User Calibration/UserCalibration.xml"));
        }

        /// <summary>
        /// Empty string when DevicePath is null, which callers must check before opening it.
        /// </summary>
        protected String FindDeviceFile()
        {
            if (DevicePath != null)
            {
                return Path.Combine(DevicePath.FullName, "GarvoNia/Device.xml");
            }
            return String.Empty;
        }
        /// <summary>
        /// Needs text like "R123456.78": Major comes from the third two-digit group and Minor from
        /// the digits after the dot, giving 56 and 78. Anything else gives 0.0.0.
        /// </summary>
        protected Version ParseFirmwareReleaseString()
        {
            if (!String.IsNullOrWhiteSpace(FirmwareVersion))
            {
                Match releaseMatch = Regex.Match(FirmwareVersion, @"R(\d{2})(\d{2})(\d{2})\.(\d{1,4})", RegexOptions.Compiled);
                if (releaseMatch.Success)
                {
                    return new Version(Convert.ToInt32(releaseMatch.Groups[3].Value), Convert.ToInt32(releaseMatch.Groups[4].Value), 0);
                }
            }
            return new Version(0, 0, 0);
        }

        /// <summary>
        /// XmlSerializer reports malformed XML as InvalidOperationException, which is rethrown as
        /// FileFormatException; other errors, such as a missing file, pass through unchanged.
        /// </summary>
        protected Device ReadDeviceFile()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Device));
            using (XmlReader reader = XmlReader.Create(FindDeviceFile()))
            {
                try
                {
                    return (Device)serializer.Deserialize(reader);
                }
                catch (InvalidOperationException)
                {
                    throw new FileFormatException("Device.xml is not formatted correctly and could not be read.");
                }
            }

        }
    }
}
