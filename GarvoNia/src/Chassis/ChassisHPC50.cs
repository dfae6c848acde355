/*
 * Keeps an HPC50 chassis's list of remote sensor modules, each loaded from an XML file in the
 * GarvoNia/RemoteModules folder under DevicePath, alongside the base HPC chassis data. Read runs
 * the base read, reloads that list and copies display resolution from an HpcConfigurationManager,
 * plus filter time and zero limit for APMi modules. WriteRemoteModuleChanges sends each changed
 * module first to the configuration manager and then to the device through HpcHidChassis.
 * SetPropertiesAsWritten afterwards marks the changed module properties as written. The list is
 * empty until Read or ScanForChangesInConnectedRemoteModules fills it, so writes and HasChanges
 * see no modules before that.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Chassis.Configuration;
using GarvoNia.Chassis.Common.RemoteModules;
using GarvoNia.Chassis.Common.Settings;
using NLog;

namespace GarvoNia.Chassis
{
    /// <summary>
    /// HPC50 chassis that also tracks sensor modules described by XML files under the device's
    /// GarvoNia/RemoteModules folder.
    /// </summary>
    public class ChassisHPC50 : ChassisHPC
    {
        readonly Logger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// ConnectedRemoteModules returns this same list object, so a caller holding it keeps the
        /// old modules once Read or a scan assigns a new list.
        /// </summary>
        private List<RemoteModuleBase> _remoteModules = new List<RemoteModuleBase>();

        //Constructors
        public ChassisHPC50(FileSystemInfo fileSystemInfo) : base(fileSystemInfo)
        {
            
        }

        /// <summary>
        /// Treats the connection string as the device directory path, builds through the
        /// file-system constructor, then keeps the connection.
        /// </summary>
        public ChassisHPC50(IConnection connection) : this(new DirectoryInfo(connection.Connection))
        {
            _connection = connection;
        }
        public override string HpcModel() { return "HPC50"; }


        //Public Members


        public List<RemoteModuleBase> ConnectedRemoteModules { get { return _remoteModules; } }

        #region override

        public override ProductIDs ProductID
        {
            get { return ProductIDs.HPC50Series; }
        }


        public override Image Image => Common.Properties.Resources.HPC50;
        #endregion


        private string FindRemoteModulesPath()
        {
            if (DevicePath == null)
            {
                // Directory.Exists is false for an empty string, so FindConnectedRemoteModules
                // then returns an empty list without scanning.
                return string.Empty;
            }

            return Path.Combine(DevicePath.FullName, "GarvoNia/RemoteModules");
        }

        public string GetRemoteModulesFirmwarePath()
        {
            return FindRemoteModulesPath();
        }

        private List<RemoteModuleBase> FindConnectedRemoteModules()
        {
            var remoteModules = new List<RemoteModuleBase>();

            var dirInfo = FindRemoteModulesPath();
            if (!Directory.Exists(dirInfo)) return remoteModules;

            // Only top-level *.xml files are read, and a file for which LoadModule returns null is
            // left out of the list.
            foreach (var file in Directory.GetFiles(dirInfo, "*.xml"))
            {
                var newModule = RemoteModuleBase.LoadModule(new FileInfo(file));
                if (newModule != null)
                    remoteModules.Add(newModule);
            }

            return remoteModules;
        }

        public override IChassisResponse Read()
        {
            IChassisResponse returnData = base.Read();

            // The manager is built from the active configuration file, the user calibration file
            // and the firmware version, and each module's settings are looked up by
            // ModelNameAndPosition.
            var writer = new HpcConfigurationManager(FindActiveConfigFile(), FindUserCalFile(), FirmwareVersion);

            // Module objects are rebuilt from the XML files on every Read, so edits made to the
            // previous objects and not yet written are dropped.
            _remoteModules = FindConnectedRemoteModules();

            foreach (RemoteModuleBase rm in _remoteModules)
            {
                HpcSensorConfiguration config = writer.ReadConfiguration(rm.ModelNameAndPosition);
                rm.MaxDisplayResolution = config.MaximumDisplayResolution;
                if (rm is RemoteModuleAPMi apmi)
                {
                    apmi.FilterTime = config.FilterTime;
                    apmi.ZeroLimit = config.ZeroLimit;
                }
            }

            return returnData;
        }

        #region IRead

        public override bool HasChanges => base.HasChanges || _remoteModules.Any(rm => rm.HasChanges());

        public bool HasChassisOnlyChanges => base.HasChanges;

        /// <summary>
        /// Writes every changed module and stops at the first one the device refuses. Returns false
        /// when there are no modules or a write is refused, and true otherwise.
        /// </summary>
        public bool WriteRemoteModuleChanges(HpcConfigurationManager writer)
        {
            bool success = false;
            foreach (RemoteModuleBase remoteModule in _remoteModules)
            {
                if (remoteModule.HasChanges())
                {
                    var config = new HpcSensorConfiguration()
                    {
                        CalibrationDate = remoteModule.CalDate,
                        CalibrationDueDate = remoteModule.CalDueDate,
                        CalibrationUserspan = remoteModule.Span,
                        CalibrationOffset = remoteModule.Offset,
                        MaximumDisplayResolution = remoteModule.MaxDisplayResolution
                    };
                    if (remoteModule is RemoteModuleAPMi apmi)
                    {
                        config.FilterTime = apmi.FilterTime;
                        config.ZeroLimit = apmi.ZeroLimit;
                    }

                    //Update RemoteModule config in local Source file 
                    writer.WriteSensorConfiguration(config, remoteModule.ModelNameAndPosition);

                    // The string from WriteChanges and the module position are sent separated by a
                    // space; a result X at position 2 gives Data "X 2".
                    string newHpcRemoteModuleFile = remoteModule.WriteChanges();
                    var cmd = new HpcChassisCommand
                    {
                        Command = HpcHidCommandStructure.UpdateRemoteModuleFile,
                        Data = $"{newHpcRemoteModuleFile} {remoteModule.Position}"
                    };

                    // The reply is unboxed to bool, so a non-bool Response throws. A refusal
                    // returns at once: modules earlier in the list stay written locally and on the
                    // device, and later ones are not touched.
                    if (!(success = (bool)HpcHidChassis.Read(cmd).Response))
                        return false;
                }
                else
                {
                    // An unchanged module counts as success, so a list holding only unchanged
                    // modules returns true.
                    success = true;
                }
            }

            return success;
        }

        protected override bool SetPropertiesAsWritten()
        {
            // Base properties are marked first; the module pass below can only turn the result
            // from true to false.
            bool bRetVal = base.SetPropertiesAsWritten();

            //only save the remote modules which have changed. ex)APMi Hour Time of issue.
            //also only save the changed properties within those remote modules
            foreach (RemoteModuleBase rm in _remoteModules.Where(rm => rm.HasChanges()))
            {
                foreach (PropBase prop in rm.PropBag.ChangedPropObjFromLastWritten)
                {
                    try
                    {
                        switch (prop.Name)
                        {
                            case "PropKeyModelNameAndPosition":
                            case "PropKeySerialNumber":
                            case "PropKeyBaseUnit":
                            case "PropKeyBaseUnitPrecision":
                            case "PropKeyUserUnit":
                            case "PropKeyEnabledUnits":
                            case "PropKeySpan":
                            case "PropKeyOffset":
                            case "PropKeyCalDate":
                            case "PropKeyCalDueDate":
                            case "PropKeyFirmwareVersion":
                            case "PropKeyCalWarning":
                            case "PropKeyMaxDisplayResolution":
                            case "PropKeyFilterTime":
                            case "PropKeyZeroLimit":
                                {
                                    rm.PropBag.SetLastWrittenToCurrent(prop.Name);
                                    break;
                                }
                            // A name outside the list is logged and fails the result, but keeps
                            // its changed state, and the loop goes on with the remaining
                            // properties.
                            default:
                                {
                                    _log.Warn($"Attempted to save unknown property '{prop.Name}' to module: {rm.Model}.");
                                    bRetVal = false;
                                    break;
                                }
                        }
                    }
                    catch( Exception err)
                    {
                        // A failure on one property is logged and fails the result without
                        // stopping the other properties or modules.
                        _log.Error($"Exception occured while saving to module '{rm.Model}' : {err.Message}");
                        bRetVal = false;
                    }
                }
            }

            return bRetVal;
        }
        #endregion

        public bool ScanForChangesInConnectedRemoteModules()
        {
            List<RemoteModuleBase> foundModules = FindConnectedRemoteModules();

            // Returns false when the counts match and every current module has a found module with
            // the same serial number and model. For example, current {A,B} and found {A,C} have
            // equal counts, but B has no match, so the found list replaces the current one.
            if (_remoteModules.Count == foundModules.Count &&
                _remoteModules.All(existing => foundModules.Any(found => found.SerialNumber.Equals(existing.SerialNumber) && found.Model.Equals(existing.Model))))
                return false;
            
            //there were changes, update
            _remoteModules = foundModules;
            // Replacement objects come straight from the XML files and are not filled from the
            // configuration manager as Read fills them.
            return true;
        }

        public Task<bool> UpdateRemoteModuleFirmware(int modulePosition, string filename, int timeoutInSeconds = 180)
        {
            return Task.Run(() =>
            {
                var cmd = new HpcChassisCommand
                {
                    Command = HpcHidCommandStructure.RemoteModuleFirmwareUpgrade,
                    Data = $"{modulePosition} {filename}"
                };
                // The timeout is turned into milliseconds, so the default of 180 seconds gives
                // 180000; the read runs on the thread pool, so the caller can await it.
                var response = (HpcChassisResponse)HpcHidChassis.Read(cmd, 1000 * timeoutInSeconds);

                bool returnVal = (bool)response.Response;
                // A false reply is logged with the response's error code; an exception from the
                // read faults the returned task.
                if (!returnVal)
                {
                    _log.Error($"Remote Module upgrade failed with error code {response.ErrorCode}");
                }

                return returnVal;
            });
        }

    }
}
