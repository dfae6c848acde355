/*
 * Shows one available update and, when its command runs, hands off by product name to one of three
 * update routines. The PeldeLia routine installs a setup package, the chassis routine loads a .bin
 * file into the chassis firmware, and the remote module routine copies a .bin file to an HPC50
 * chassis and asks it to flash the module at RemoteMod.Position. Each routine reuses a file
 * already recorded in PackageDownloader.DownloadedUpdates for this Update and downloads only when
 * no entry exists. The caller sets Chassis and RemoteMod before the command runs. UpdateStarted
 * and UpdateFinished report progress, but only the chassis and remote module routines raise
 * UpdateFinished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.RemoteModules;
using static GarvoNia.Chassis.Common.Util.FirmwareManager;
using GarvoNia.Updates.Products;
using NLog;

namespace GarvoNia.PeldeLia.Updates
{
    public partial class AvailableUpdateButton
    {
        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keyed by product name and read by ExecuteUpdate; both HPC series share one routine and
        /// the four remote module products share another.
        /// </summary>
        private readonly Dictionary<string, Action> _updateToExecuteLookup;

        /// <summary>
        /// Builds the lookup table without calling InitializeComponent; the public constructor
        /// chains here so the table exists before Update is assigned.
        /// </summary>
        protected AvailableUpdateButton()
        {
            _updateToExecuteLookup = new Dictionary<string, Action>
            {
                { Product.PeldeLia,       UpdatePeldeLia },
                { Product.Hpc40SeriesChassis,   UpdateHPCSeriesChassis },
                { Product.Hpc50SeriesChassis,   UpdateHPCSeriesChassis },
                { Product.APMi,                 UpdateRemoteModule },
                { Product.ATMi,                 UpdateRemoteModule },
                { Product.AFM,                  UpdateRemoteModule },
                { Product.AQM,                  UpdateRemoteModule },
            };
        }

        public AvailableUpdateButton(Update productUpdate) : this()
        {
            InitializeComponent();
            // Only stored here; UpdateLoaded builds the label and button text from it.
            Update = productUpdate;            
        }

        #region Properties

        /// <summary>
        /// Null makes UpdateHPCSeriesChassis do nothing, and only a ChassisHPC50 lets
        /// UpdateRemoteModule proceed.
        /// </summary>
        public ChassisBase Chassis { get; set; }

        /// <summary>
        /// When set, UpdateLoaded uses the port label format and UpdateRemoteModule runs; when
        /// null, UpdateRemoteModule does nothing.
        /// </summary>
        public RemoteModuleBase RemoteMod { get; set; }

        public Update Update { get; set; }

        #endregion
        #region Event Handlers

        protected virtual void ExecuteUpdate(object sender, ExecutedRoutedEventArgs e)
        {
            _log.Debug("Entering ExecuteUpdate");

            // The indexer throws KeyNotFoundException for a product name that is not in the table.
            var updateAction = _updateToExecuteLookup[Update.ProductName];

            _log.Debug("Invoking {0} for {1}", updateAction.ToString(), Update.ProductName);
            // UpdateRemoteModule is async void, so its exceptions are not thrown back to this
            // call.
            updateAction.Invoke();
        }

        #endregion 
        #region Event Firing Logic

        public delegate void UpdateFinishedEvent(object sender, UpdateFinishedEventArgs args);
        public event UpdateFinishedEvent UpdateFinished;

        public delegate void UpdateStartedEvent(object sender, UpdateStartedEventArgs args);
        public event UpdateStartedEvent UpdateStarted;

        #endregion
        #region Update Logic

        private void FirmwareUpdate()
        {
            // Does nothing when no entry, or a null entry, is recorded for this Update.
            if (PackageDownloader.DownloadedUpdates.TryGetValue(Update, out var updateFile) && 
                updateFile != null)
            {
                var chassisFirmware = new FirmwareFileInfo(updateFile.FullName, updateFile.LastWriteTime, Chassis.ProductID, 0, 0)
                {
                    ModuleNumber = 0
                };

                // The file is registered with the chassis before UpdateFirmware is called.
                Chassis.AddFirmware(chassisFirmware);

                try
                {
                    Chassis.UpdateFirmware();
                }
                catch (HpcSambaChassisNotFoundException e)
                {
                    _log.Warn($"HPC Chassis in SAMBA mode was not found. Exception message:\n{e.Message}");

                    // This can run in a download continuation, so the main window's mode is
                    // changed through the Dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        (Application.Current.MainWindow as MainWindow).AppMode = AppMode.Error;
                    });

                    Chassis.Disconnect();
                }
            }
        }

        /// <summary>
        /// For example, a remote module at position 2 gives "AFM (Port 2) - " plus the release name
        /// minus its first five characters. Other non-PeldeLia products keep the first seven
        /// characters, and PeldeLia keeps the whole name. Substring throws if the name is shorter
        /// than the characters it skips or keeps.
        /// </summary>
        protected virtual void UpdateLoaded(object sender, RoutedEventArgs e)
        {
            string newestVersion = Update.ReleaseName;
            string productName = Update.ProductName;

            if (RemoteMod != null)
            {
                productName = string.Format("{0} (Port {1})", Update.ProductName, RemoteMod.Position);
                newestVersion = newestVersion.Substring(5);
            }
            else if (!Update.ProductName.Equals(Product.PeldeLia))
            {
                newestVersion = newestVersion.Substring(0, 7);
            }

            UpdateNameTextBlock.Text = $"{productName} - {newestVersion}";
            // The button uses the bare product name with no port.
            UpdateButton.Content = "Update " + Update.ProductName;
        }

        private void InstallPeldeLia()
        {
            // Does nothing when no file is recorded, including when the entry is null.
            if (PackageDownloader.DownloadedUpdates.TryGetValue(Update, out var updateFile) &&
                updateFile != null)
            {
                var updater = new PeldeLiaUpdateInstaller();
                updater.Install(updateFile.FullName);
            }
        }

        /// <summary>
        /// This overload leaves RemoteModule null and Success false.
        /// </summary>
        private void PublishUpdateFinishedEvent()
        {
            UpdateFinished?.Invoke(this, new UpdateFinishedEventArgs(Update, Chassis));
        }

        private void PublishUpdateFinishedEvent(RemoteModuleBase mod, bool success)
        {
            UpdateFinished?.Invoke(this, new UpdateFinishedEventArgs(Update, Chassis, mod, success));
        }

        private static bool IsPlainFileName(string name)
        {
            // Rejects null, empty and any name containing a character invalid in a file name, such
            // as a path separator, so the joined path names one file directly in the target
            // folder.
            return !string.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        private void PublishUpdateStartedEvent()
        {
            UpdateStarted?.Invoke(this, new UpdateStartedEventArgs(Update, Chassis));
        }

        private void UpdatePeldeLia()
        {
            PublishUpdateStartedEvent();

            // A recorded entry skips the download even if its value is null; InstallPeldeLia then
            // does nothing.
            if (PackageDownloader.DownloadedUpdates.ContainsKey(Update))
            {
                InstallPeldeLia();
                return;
            }

            // For example, a release name "R" gives "PeldeLiaRSetup.exe".
            var setupFileName = "PeldeLia" + Update.ReleaseName + "Setup.exe";
            if (!IsPlainFileName(setupFileName))
            {
                _log.Error("Release name {0} is not a valid file name", Update.ReleaseName);
                return;
            }

            // The path is joined by plain concatenation, so App.SoftwarePath must end with a
            // separator.
            var downloadedZipFile = App.SoftwarePath + setupFileName;

            var download = new PackageDownloader(Update, new FileInfo(downloadedZipFile));
            download.DownloadAsync().ContinueWith(t =>
            {
                // A faulted or cancelled download is logged and nothing is installed.
                if (t.IsFaulted || t.IsCanceled)
                {
                    _log.Error(t.Exception, "Download of {0} did not complete", Update.ProductName);
                    return;
                }

                // If the download left no entry for Update, InstallPeldeLia installs nothing.
                InstallPeldeLia();
            });
        }

        private void UpdateHPCSeriesChassis()
        {
            // Without a chassis, no event is raised at all.
            if (Chassis != null)
            {
                PublishUpdateStartedEvent();

                if (PackageDownloader.DownloadedUpdates.ContainsKey(Update))
                {
                    FirmwareUpdate();
                    // UpdateFinished is raised even after FirmwareUpdate has handled a missing
                    // SAMBA-mode chassis.
                    PublishUpdateFinishedEvent();
                    return;
                }

                // download binary and perform the update
                var binFileName = Update.ReleaseName + ".bin";
                if (!IsPlainFileName(binFileName))
                {
                    _log.Error("Release name {0} is not a valid file name", Update.ReleaseName);
                    return;
                }

                var downloadedBin = App.FirmwarePath + binFileName;

                var download = new PackageDownloader(Update, new FileInfo(downloadedBin));
                download.DownloadAsync().ContinueWith(t =>
                {
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        _log.Error(t.Exception, "Download of {0} did not complete", Update.ProductName);
                        return;
                    }

                    {
                        FirmwareUpdate();
                        Thread.Sleep(1000);
                        PublishUpdateFinishedEvent();
                    }
                });
            }
        }

        /// <summary>
        /// Only a ChassisHPC50 can take the firmware; for any other chassis the method returns
        /// before raising UpdateStarted.
        /// </summary>
        private async void UpdateRemoteModule()
        {
            if (RemoteMod != null)
            {
                if (!(Chassis is ChassisHPC50 chassisHpc50))
                    return;

                PublishUpdateStartedEvent();
                if (!PackageDownloader.DownloadedUpdates.ContainsKey(Update))
                {
                    // download binary and perform the update
                    var binFileName = Update.ReleaseName + ".bin";
                    if (!IsPlainFileName(binFileName))
                    {
                        _log.Error("Release name {0} is not a valid file name", Update.ReleaseName);
                        // Failure paths report UpdateFinished with success false, so the UI can
                        // clear its started state.
                        PublishUpdateFinishedEvent(RemoteMod, false);
                        return;
                    }

                    var downloadedBin = App.FirmwarePath + binFileName;

                    var download = new PackageDownloader(Update, new FileInfo(downloadedBin));
                    try
                    {
                        // The await resumes on the captured context, so the copy below runs after
                        // the download completes.
                        await download.DownloadAsync();
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Download of {0} did not complete", Update.ProductName);
                        PublishUpdateFinishedEvent(RemoteMod, false);
                        return;
                    }
                }

                if (PackageDownloader.DownloadedUpdates.TryGetValue(Update, out var updateFile) && 
                    updateFile != null)
                {
                    // The file keeps its name inside the chassis's remote module firmware folder,
                    // and the copy overwrites any file already there.
                    var path = chassisHpc50.GetRemoteModulesFirmwarePath() + "/" + updateFile.Name;
                    System.IO.File.Copy(updateFile.FullName, path, true);

                    chassisHpc50.UpdateRemoteModuleFirmware(RemoteMod.Position, updateFile.Name, 600)
                        .ContinueWith(t =>
                        {
                            // The stored version is the release name after its first '.', so
                            // "A.1.2" becomes "1.2". With no '.', IndexOf returns -1 and the whole
                            // name is kept. Reading Result from a faulted task throws an
                            // AggregateException.
                            if (t.Result) // if we succeeded update the FW version in the remote module...
                                RemoteMod.FirmwareVersion = Update.ReleaseName.Substring(Update.ReleaseName.IndexOf('.') + 1);

                            // fire an event to indicate that the remote mod is being updated...
                            // so the gui can update itself appropriately
                            PublishUpdateFinishedEvent(RemoteMod, t.Result);
                        });
                }
            }
        }

        #endregion
    }
}
