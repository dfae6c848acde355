/*
 * Main application window: it restores the saved window placement, starts an optional application
 * update check, loads plugins, scans firmware, fills default template and export paths, and
 * creates a ChassisManager limited to three chassis types before showing the gauge-selection
 * screen with a background scan. Picking a gauge either routes an old nVision firmware to the
 * firmware update command or connects it through ConnectToChassis, which stores it in _chassis and
 * shows either the HPC configuration screen or a row of plugin buttons. The routed command
 * handlers all act on the shared _chassis and AppMode, and CanDisconnectOrClose decides whether
 * leaving a connected gauge needs a save prompt or must be refused. Disconnecting goes through
 * DisconnectChassis followed by CleanupNvisionUiControlPlugins. Moves and resizes are saved
 * through a 500 ms debounce timer, and About entries are added to the system menu and handled in
 * WndProc.
 */
namespace GarvoNia.PeldeLia {

    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.IO;
    using System.Linq;
    using System.ComponentModel;
    using System.Windows.Input;
    using GarvoNia.Chassis;
    using System.Reflection;
    using GarvoNia.Chassis.Common;
    using GarvoNia.Chassis.Common.Util;
    using GarvoNia.Chassis.Common.RemoteModules;
    using GarvoNia.PeldeLia.Properties;
    using System.Windows.Automation.Peers;
    using System.Windows.Automation.Provider;
    using System.Windows.Documents;
    using System.Windows.Media;
    using System.Windows.Interop;
    using System.IO.Ports;
    using System.Text;
    using Microsoft.Win32;
    using System.Runtime.InteropServices;
    using GarvoNia.Modules;
    using GarvoNia.Modules.nVisionModules;
    using GarvoNia.Common.Util;
    using System.Windows.Threading;
    using NLog;
    using GarvoNia.Common;
    using GarvoNia.PeldeLia.Updates;

    using GarvoNia.Updates.Objects;
    using GarvoNia.Updates.Products;

    public partial class MainWindow : Window, System.Windows.Forms.IWin32Window {

        #region Windows System Menu Dll Functions

        /// <summary>
        /// With bRevert false this returns a handle to the window's system menu copy that can be
        /// modified.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        // Insert a menu item or separator.
        [DllImport("user32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InsertMenu(IntPtr hmenu, int position, uint flags, uint item_id, [MarshalAs(UnmanagedType.LPTStr)] string item_text);

        #endregion Windows System Menu Dll Functions

        #region Public Properties

        /// <summary>
        /// Implements IWin32Window so this WPF window can own WinForms dialogs; a new
        /// WindowInteropHelper is made on every read, and the handle is IntPtr.Zero until the
        /// native window exists.
        /// </summary>
        public IntPtr Handle {
            get {
                return new WindowInteropHelper(this).Handle;
            }
        }

        #endregion Public Properties

        #region Member Variables

        Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Command ids appended to the system menu in Window_Loaded and matched against the
        /// WM_SYSCOMMAND wParam in WndProc, so the two must stay distinct.
        /// </summary>
        private const int IDM_ABOUT = 1000;
        private const int IDM_GEN_UNLOCK_CODE = 1001;
        /// <summary>
        /// Win32 message and menu-flag values; MF_STRING, MF_ENABLED and MF_BYCOMMAND are zero, so
        /// OR-ing them into other flags adds nothing.
        /// </summary>
        private const uint WM_SYSCOMMAND = 0x112;
        private const uint WM_INITMENUPOPUP = 0x117;
        private const uint MF_SEPARATOR = 0x00000800;
        private const uint MF_BYCOMMAND = 0x00000000;
        private const uint MF_BYPOSITION = 0x00000400;
        private const uint MF_STRING = 0x00000000;
        private const uint MF_ENABLED = 0x00000000;
        private const uint MF_DISABLED = 0x00000002;

        /// <summary>
        /// Set to ConfigChassis on a successful connect and to SelectGauges when the gauge is lost
        /// or a return fails; CanDisconnectOrClose and several CanExecute handlers branch on it.
        /// </summary>
        internal AppMode AppMode = AppMode.Initializing;
        /// <summary>
        /// Assigned once in the constructor and handed to every compatible plugin's Init in
        /// ConnectToChassis.
        /// </summary>
        public readonly FirmwareManager FirmwareManager;
        /// <summary>
        /// Created inside the constructor's try block, so it stays null if construction throws;
        /// Window_Closed sets it to null after stopping the scan.
        /// </summary>
        internal ChassisManager _chassisManager = null;
        /// <summary>
        /// The connected gauge, or null when none; the Chassis property reads and writes this same
        /// field.
        /// </summary>
        public ChassisBase _chassis = null;
        private PluginManager _pluginManager = null;
        /// <summary>
        /// Rebuilt by LoadSelectGaugeScreen and reused as the screen to return to after a removal
        /// or a Back command.
        /// </summary>
        private SelectGaugeScreen _selectGaugeScreen = null;

        /// <summary>
		/// Used to track window position changes and window size changes to save window settings.
		/// </summary>
        private DispatcherTimer _saveWindowSettingsTimer = null;

        #endregion Member Variables

        #region Constructor

        public MainWindow() {
            InitializeComponent();

            // Must run before any ChangeScreen call, including the one at the end of this
            // constructor.
            _log.Debug(String.Format("Creating Screen Manager to manage window state"));
            MainWindowScreenManager.CreateManager(this);

            // The declined-updates list starts empty on every launch.
            GarvoNia.PeldeLia.Properties.Settings.Default.UpdatesDeclined = new System.Collections.Specialized.StringCollection();
            _log.Info(String.Format("Checking for PeldeLia updates"));

            // The running ApplicationVersion and Product.PeldeLia tell the updater what to compare
            // against.
            var updateInfo = new UpdateRequestInformation { CurrentVersion = App.ApplicationVersion, HardwareVersion = new SimpleVersion { Major = 0, Minor = 0, Patch = 0 }, Locator = new PeldeLiaUpdateFileLocator(), Product = Product.PeldeLia };
            var applicationUpdater = new PeldeLiaUpdateManager(updateInfo);
            // The first continuation runs on the default scheduler and may start a download; it
            // passes the check result on to the second, which runs on the synchronization context
            // captured here so it can touch UpdateAvailableButton.
            if (GarvoNia.PeldeLia.Properties.Settings.Default.AutoCheckForUpdates) {
                _log.Debug("Staring CheckforUpdatesAsync");
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                applicationUpdater.CheckForUpdateAsync()
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                    .ContinueWith<bool>(
                    (result) => {
                        _log.Debug("CheckforUpdatesAsync ContinueWith #1");
                        // Reading Result rethrows the check's exception, wrapped in an
                        // AggregateException, if the check faulted.
                        if (result.Result) {
                            if (!GarvoNia.PeldeLia.Properties.Settings.Default.AskToDownloadUpdates) {
                                _log.Debug(
                                    String.Format(
                                        "The user set AskToDownloadUpdates to {0}. Starting downloading", GarvoNia.PeldeLia.Properties.Settings.Default.AskToDownloadUpdates));
                                // Result blocks this worker thread until the newest update is
                                // known.
                                var update = applicationUpdater.GetNewestUpdateAsync();
                                // No separator is inserted, so SoftwarePath must end with one;
                                // ReleaseName "2.1" yields SoftwarePath + "PeldeLia2.1Setup.exe".
                                var path = GarvoNia.PeldeLia.App.SoftwarePath + "PeldeLia" + update.Result.ReleaseName + "Setup.exe";
                                var downloader = new PackageDownloader(update.Result, new FileInfo(path));
                                // The download is started and not awaited, so the true result
                                // reaches the UI at once.
                                downloader.DownloadAsync();
                            }
                        }

                        return result.Result;
                    })
                    .ContinueWith(
                    (result) => {
                        _log.Debug("CheckforUpdatesAsync ContinueWith #2");
                        _log.Info(String.Format("PeldeLia update available: {0}.", result.Result));
                        UpdateAvailableButton.Visibility = result.Result ? Visibility.Visible : Visibility.Collapsed;
                    },
                    System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            }

            // Location and size changes restart this timer, so settings are written once, 500 ms
            // after the last move or resize in a burst.
            _saveWindowSettingsTimer = new DispatcherTimer();
            _saveWindowSettingsTimer.Interval = TimeSpan.FromMilliseconds(500);
            _saveWindowSettingsTimer.Tick += _saveWindowSettingsTimer_Tick;

            // A zero saved width means no size has been stored yet, so the minimum size is stored
            // and used.
            if (GarvoNia.PeldeLia.Properties.Settings.Default.Size.Width == 0) {
                GarvoNia.PeldeLia.Properties.Settings.Default.Size = new Size(this.MinWidth, this.MinHeight);
                this.Width = this.MinWidth;
                this.Height = this.MinHeight;
            }

            // An X of -1 means no saved location: the window is centred at its minimum size and
            // the saved size is ignored.
            if (GarvoNia.PeldeLia.Properties.Settings.Default.Location.X == -1) {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                this.Width = this.MinWidth;
                this.Height = this.MinHeight;
            } else {
                // Manual placement is required for the Top and Left set below to take effect.
                WindowStartupLocation = WindowStartupLocation.Manual;

                // Check that the saved window settings are valid.  The user could have 
                // removed or changed the monitor configuration.
                bool isValid = false;

                // A saved X or Y of exactly 0 counts as invalid, for example (0, 120); the window
                // then keeps its XAML size and position.
                if (GarvoNia.PeldeLia.Properties.Settings.Default.Location.X != 0 && GarvoNia.PeldeLia.Properties.Settings.Default.Location.Y != 0) {
                    System.Windows.Point startingPoint = new Point(GarvoNia.PeldeLia.Properties.Settings.Default.Location.X, GarvoNia.PeldeLia.Properties.Settings.Default.Location.Y);
                    // The saved top-left corner must fall inside the working area of some
                    // connected screen.
                    foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens) {
                        if (screen.WorkingArea.Contains((int)startingPoint.X, (int)startingPoint.Y)) {
                            isValid = true;
                            break;
                        }
                    }
                }

                bool onScreen = false;

                if (isValid) {
                    // Window size is valid check it is on screen
                    System.Windows.Point workingPoint = new System.Windows.Point(GarvoNia.PeldeLia.Properties.Settings.Default.Location.X + GarvoNia.PeldeLia.Properties.Settings.Default.Size.Width, GarvoNia.PeldeLia.Properties.Settings.Default.Location.Y + GarvoNia.PeldeLia.Properties.Settings.Default.Size.Height);
                    foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens) {
                        if (screen.WorkingArea.Contains((int)workingPoint.X, (int)workingPoint.Y)) {
                            onScreen = true;
                            break;
                        }
                    }

                    // Only when both corners pass are the saved bounds applied; otherwise they are
                    // left as they are.
                    if (onScreen) {
                        this.Top = GarvoNia.PeldeLia.Properties.Settings.Default.Location.Y;
                        this.Left = GarvoNia.PeldeLia.Properties.Settings.Default.Location.X;
                        this.Width = GarvoNia.PeldeLia.Properties.Settings.Default.Size.Width;
                        this.Height = GarvoNia.PeldeLia.Properties.Settings.Default.Size.Height;
                    }
                }
            }

            // Plugins are looked up in the folder holding the executing assembly; ConnectToChassis
            // later enumerates _pluginManager.Plugins.
            _pluginManager = new PluginManager(new DirectoryInfo(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName));
            _pluginManager.LoadAsync("GarvoNia.PeldeLia.FormPlugin.IPluginWPF");

            // The setting is copied once here, so changing it later in the settings dialog does
            // not reach this manager.
            FirmwareManager = new FirmwareManager {
                AllowAllFirmwareUpdates = GarvoNia.PeldeLia.Properties.Settings.Default.AllowAllFirmwareUpdates
            };
            // The firmware folder is registered before the scan starts so that the scan covers it.
            FirmwareManager.Add(GarvoNia.PeldeLia.App.FirmwarePath);
            _log.Debug("Starting Firmware Scan");
            FirmwareManager.StartScan();

            // Check to make sure there is an Excel addin template file set and use an application default if necessary
            if (!File.Exists(GarvoNia.PeldeLia.Properties.Settings.Default.nVisionExcelTemplate)) {
                // Buffer of 260 characters, the classic Windows path limit, filled with the shared
                // documents folder path.
                StringBuilder sbMyDocs = new StringBuilder(260);
                Common.Win32.SHGetFolderPath(IntPtr.Zero, Common.Win32.SHGetFolder.CSIDL_COMMON_DOCUMENTS, IntPtr.Zero, 0, sbMyDocs);

                // The product-specific Templates folder is tried first; otherwise the general
                // GarvoNia Templates path is stored even if that file is missing too, and Save
                // persists the choice.
                string altTemplateFilePath = sbMyDocs.ToString() + @"\GarvoNia\PeldeLia\Templates\nVisionDataView.xltx";
                if (File.Exists(altTemplateFilePath)) {
                    GarvoNia.PeldeLia.Properties.Settings.Default.nVisionExcelTemplate = altTemplateFilePath;
                } else {
                    GarvoNia.PeldeLia.Properties.Settings.Default.nVisionExcelTemplate = sbMyDocs.ToString() + @"\GarvoNia\Templates\nVisionDataView.xltx";
                }
                GarvoNia.PeldeLia.Properties.Settings.Default.Save();
            }

            // Check to make sure there is an Excel addin export folder set and use an application default if necessary
            if (!Directory.Exists(GarvoNia.PeldeLia.Properties.Settings.Default.nVisionExportFolder)) {
                // Falls back to Documents\GarvoNia\Data, then to Documents itself, which is
                // assumed to exist.
                GarvoNia.PeldeLia.Properties.Settings.Default.nVisionExportFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\GarvoNia\Data";
                if (!Directory.Exists(GarvoNia.PeldeLia.Properties.Settings.Default.nVisionExportFolder)) {
                    GarvoNia.PeldeLia.Properties.Settings.Default.nVisionExportFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                GarvoNia.PeldeLia.Properties.Settings.Default.Save();
            }

            // A failure here is only logged, leaving _chassisManager null for the rest of the
            // constructor.
            try {
                _chassisManager = new ChassisManager(true);
                // The scan filter restricts background scans to nVision, HPC40 and HPC50 chassis.
                _chassisManager.ScanFilter.Add(typeof(ChassisnVision));
				_chassisManager.ScanFilter.Add(typeof(ChassisHPC40));
				_chassisManager.ScanFilter.Add(typeof(ChassisHPC50));
                // ChassisEvent is the only manager event handled here; it reacts to removal of the
                // connected gauge.
                _chassisManager.ChassisEvent += _chassisManager_ChassisEvent;
            } catch (Exception e) {
                _log.Debug(String.Format("EXCEPTION: Initializing ChassisManager threw exception {0} with message: {1}.", e.GetType(), e.Message));
            }
            _log.Debug("Starting LoadSelectGaugeScreen");
            // Runs last because it needs the screen manager and the chassis manager created above.
            LoadSelectGaugeScreen();
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Setting this replaces the field directly, without the PropertyChanged hookup done by
        /// ConnectToChassis or the teardown done by DisconnectChassis.
        /// </summary>
        public ChassisBase Chassis {
            get {
                return _chassis;
            }
            set {
                _chassis = value;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Discards any previous selection screen by clearing its panel and unhooking its scan
        /// events, so the old instance no longer drives the progress bar. It then builds a fresh
        /// screen, shows it in the default window state and starts a background scan.
        /// </summary>
        internal void LoadSelectGaugeScreen() {

            if (_selectGaugeScreen != null) {
                _selectGaugeScreen.GaugeSelectPanel.Children.Clear();

                _selectGaugeScreen.GaugeScanStarted -= GaugeScanStarted;
                _selectGaugeScreen.GaugeScanFinished -= GaugeScanFinished;
                _selectGaugeScreen = null;
            }

            _selectGaugeScreen = new SelectGaugeScreen(_chassisManager, this);
            _selectGaugeScreen.SelectGaugeControlSelected += GaugeSelected;
            _selectGaugeScreen.GaugeScanStarted += GaugeScanStarted;
            _selectGaugeScreen.GaugeScanFinished += GaugeScanFinished;

            MainWindowScreenManager.ChangeScreen(_selectGaugeScreen);
            MainWindowScreenManager.SetDefaultState();

            _log.Debug("Starting Background Scan");
            _chassisManager.StartBackgroundScan();
        }

        /// <summary>
        /// The progress bar runs indeterminate between the selection screen's scan start and finish
        /// events.
        /// </summary>
        private void GaugeScanStarted(object sender, EventArgs args) {
            GaugeScanStatus.IsIndeterminate = true;
        }

        private void GaugeScanFinished(object sender, EventArgs args) {
            GaugeScanStatus.IsIndeterminate = false;
        }

        /// <summary>
        /// nVision firmware 4.x below minor 3 cannot be configured: major 4, minor 2 shows the
        /// prompt with the version formatted as 4.02 and runs the firmware update; minor 3 or any
        /// other major connects normally.
        /// </summary>
        private void GaugeSelected(object sender, SelectGaugeEventArgs args) {
            _log.Debug(String.Format("User selected a gauge starting to connect to gauge."));

            if (args.Chassis.GetType() == typeof(ChassisnVision) && args.Chassis.FirmwareVersionMajor == 4 && args.Chassis.FirmwareVersionMinor < 3) {
                _log.Debug(String.Format("The connected nVision needs to have it's firmware updated to communicate with PeldeLia. "));
                var response = TalviTro.Show(
                    String.Format("PeldeLia is not compatible with R08000{0}.{1:D2}.\n\nPlease update the chassis to the latest firmware",
                    args.Chassis.FirmwareVersionMajor,
                    args.Chassis.FirmwareVersionMinor),
                    "PeldeLia",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                // CommandFirmwareUpdate_Executed works on _chassis, so the gauge is set there first.
                _chassis = args.Chassis;
                // The chassis is passed as the command parameter, but the handler reads _chassis.
                PeldeLiaCommands.FirmwareUpdate.Execute(args.Chassis, this);
            } else {
                ConnectToChassis(args.Chassis);
            }
        }

        /// <summary>
        /// Stores the current bounds, saves the settings, then stops so it fires once per burst of
        /// changes.
        /// </summary>
        private void _saveWindowSettingsTimer_Tick(object sender, EventArgs e) {
            GarvoNia.PeldeLia.Properties.Settings.Default.Location = new Point(this.Left, this.Top);
            GarvoNia.PeldeLia.Properties.Settings.Default.Size = new Size(this.Width, this.Height);
            GarvoNia.PeldeLia.Properties.Settings.Default.Save();
            _saveWindowSettingsTimer.Stop();
        }

        /// <summary>
        /// Hooked on the connected chassis in ConnectToChassis and removed in DisconnectChassis;
        /// any property change makes WPF re-query every command's CanExecute, so buttons such as
        /// Update Gauge follow HasChanges.
        /// </summary>
        private void ChassisConfigurationChanged(object sender, PropertyChangedEventArgs e) {
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Plugin buttons built in ConnectToChassis carry their PluginInfoWPF in Tag; checking one
        /// shows that plugin's control, and any other sender or Tag is ignored.
        /// </summary>
        private void _pluginChecked(object sender, RoutedEventArgs e) {
            Control radioButton = sender as Control;

            if ((radioButton != null) && (radioButton.Tag != null)) {
                if (radioButton.Tag is PluginInfoWPF) {
                    MainWindowScreenManager.ChangeScreen((radioButton.Tag as PluginInfoWPF).Control);
                }
            }
        }

        /// <summary>
        /// Only the removal of the gauge that is currently connected is acted on; events for other
        /// chassis are ignored.
        /// </summary>
        private void _chassisManager_ChassisEvent(object sender, ChassisManager.ChassisEventArgs e) {
            if (e.Event == ChassisManager.ChassisEventArgs.ChassisEvent.ChassisRemoved) {
                if (_chassis != null && e.Chassis.Equals(_chassis)) {
                    // Somehow, the currently connected chassis was removed.
                    //  ie. HPC, the remote module card was removed, or the unit turned off
                    // Go back to root folder and notify the user that something happened
                    // Clean up/dispose of current chassis and go back to home screen.
                    if (_chassis.State == ChassisBase.ChassisState.UpdatingFirmware) {
                        TalviTro.Show(
                            Properties.Resources.FirmwareUpdateInterrupted,
                            Properties.Resources.WarningTitle,
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                    }

                    // The existing selection screen is shown again rather than rebuilt, and no new
                    // scan is started here.
                    this.AppMode = AppMode.SelectGauges;
                    DisconnectChassis();
                    CleanupNvisionUiControlPlugins();
                    MainWindowScreenManager.ChangeScreen(_selectGaugeScreen);
                    MainWindowScreenManager.SetDefaultState();
                }
            }
        }

        /// <summary>
        /// Keeps the Tools toggle button's checked state in step with whether its menu is open.
        /// </summary>
        private void _toolsMenu_StateChanged(object sender, RoutedEventArgs e) {
            _btnTools.IsChecked = _btnTools.ContextMenu.IsOpen;
        }

        /// <summary>
        /// Decides whether the window may close. With unsaved changes the user chooses Yes to write
        /// and then close, No to close and discard, or Cancel to stay. While firmware is updating
        /// the close is refused with no prompt.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) {
            _log.Debug(String.Format("MainWindow closing. Checking that exiting is allowed."));
            var result = CanDisconnectOrClose();

            if (!result.CanDisconnect) {
                e.Cancel = true;

                if (!result.FirmwareUpdateInProgress) {
                    var exitResult = GarvoNia.Common.Util.TalviTro.Show(
                        Properties.Resources.GaugeChangesCloseWarning,
                        Properties.Resources.WarningTitle,
                        System.Windows.Forms.MessageBoxButtons.YesNoCancel,
                        System.Windows.Forms.MessageBoxIcon.Question);

                    // On Yes, the gauge is written and disconnected and the window closes. If the
                    // write left the gauge connected, this close is cancelled.
                    if (exitResult == System.Windows.Forms.DialogResult.Yes) {
                        _log.Debug("Connected chassis had changes. Updating chassis before close.");
                        ExecuteCommandAndDisconnectChassis(PeldeLiaCommands.UpdateGauge, true);
                        e.Cancel = (_chassis != null);
                    }

                    if (exitResult == System.Windows.Forms.DialogResult.No) {
                        e.Cancel = false;
                    }                    

                    if (exitResult == System.Windows.Forms.DialogResult.Cancel) {
                        _log.Debug("User canceled close. Leaving PeldeLia open.");
                    }
                } else {
                    _log.Debug(String.Format("Chassis is updating firmware. Canceling."));
                }
            }

            // On Yes, _chassis is already null here, so DisconnectChassis does nothing and the
            // plugin cleanup runs again on an empty panel.
            if (!e.Cancel) {
                DisconnectChassis();
                CleanupNvisionUiControlPlugins();
            }
        }

        /// <summary>
        /// Runs the command synchronously on this window, then checks again; if the write left
        /// changes pending, nothing is disconnected and the gauge stays connected. appClosing true
        /// skips rebuilding the selection screen.
        /// </summary>
        private void ExecuteCommandAndDisconnectChassis(System.Windows.Input.RoutedUICommand command, bool appClosing) {
            command.Execute(null, this);
            _log.Debug(String.Format("Disconnecting connected chassis"));
            if (CanDisconnectOrClose().CanDisconnect) {
                DisconnectChassis();
                _log.Debug(String.Format("Chassis and PeldeLia is cleaned up. Application can be shutdown."));
                CleanupNvisionUiControlPlugins();

                if (!appClosing) {
                    LoadSelectGaugeScreen();
                }
            }
        }

        /// <summary>
        /// Clearing _chassis first means code reading _chassis after this point finds no gauge;
        /// when _chassis is already null the method does nothing, so repeated calls are harmless.
        /// </summary>
        internal void DisconnectChassis() {
            if (_chassis != null) {
                _log.Debug(String.Format("Disconnecting currently connected chassis: {0} - {1}", _chassis.Model, _chassis.SerialNumber));

                ChassisBase temp = _chassis;
                _chassis = null;

                temp.PropertyChanged -= ChassisConfigurationChanged;

                // Exact type match, so only ChassisnVision itself, not a derived type, has
                // monitoring switched off before Disconnect.
                if (temp.GetType() == typeof(ChassisnVision)) {
                    _log.Debug(String.Format("Chassis is nVision. Setting MonitorChassis to false."));
                    (temp as ChassisnVision).MonitorChassis = false;
                }

                temp.Disconnect();
                temp = null;

                // Commands depending on _chassis are re-queried now that it is null.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Error mode always allows leaving. FirmwareUpdate mode never does, and counts as in
        /// progress only while the chassis is writing firmware. Otherwise a connected chassis
        /// blocks on HasChanges, and blocks with in-progress set when it is UpdatingFirmware or is
        /// ProgramCorrupt with firmware changes pending. With no chassis, leaving is allowed;
        /// Recovering then returns (true, true), and callers read the second flag only when the
        /// first is false.
        /// </summary>
        private DisconnectResult CanDisconnectOrClose() {
            _log.Debug(String.Format("AppMode for PeldeLia is currently {0}", AppMode));
            bool firmwareUpdateInProgress = (AppMode == AppMode.Recovering);
            bool canClose = true;

            if ((AppMode == AppMode.Error)) {
                canClose = true;
            } else if (AppMode == AppMode.FirmwareUpdate) {
                canClose = false;
                // Firmware being written counts as an update in progress, so no save prompt can
                // lead to leaving mid-update.
                firmwareUpdateInProgress = (_chassis != null && _chassis.State == ChassisBase.ChassisState.UpdatingFirmware);
            } else if (_chassis != null) {
                _log.Debug("Chassis " + _chassis.Model + " is connected.");
                canClose &= !_chassis.HasChanges;

                if (_chassis.HasFirmwareUpdateChanges() && _chassis.State == ChassisBase.ChassisState.ProgramCorrupt) {
                    _log.Debug("Chassis has firmware changes, but the firmware is corrupt. Don't allow disconnect or close.");
                    canClose = false;
                    firmwareUpdateInProgress = true;
                }

                if (_chassis.State == ChassisBase.ChassisState.UpdatingFirmware) {
                    canClose = false;
                    firmwareUpdateInProgress = true;
                }
            }

            return new DisconnectResult(canClose, firmwareUpdateInProgress);
        }

        /// <summary>
        /// Removes every tagged control from the plugin panel, calling Deinit first on those whose
        /// plugin control is an ICrystalPluginUI; untagged controls stay. ToList takes a snapshot
        /// because Children cannot be changed while it is being enumerated.
        /// </summary>
        private void CleanupNvisionUiControlPlugins() {
            foreach (Control control in _tabPluginScreen.Children.OfType<Control>().Cast<Control>().Where(a => a.Tag != null).ToList()) {
                if (control.Tag is PluginInfoWPF && ((PluginInfoWPF)control.Tag).Control is FormPlugin.ICrystalPluginUI) {
                    (((PluginInfoWPF)control.Tag).Control as FormPlugin.ICrystalPluginUI).Deinit();
                }
                _tabPluginScreen.Children.Remove(control);
            }
        }

        private void _btnTools_Checked(object sender, RoutedEventArgs e) {
            // IsChecked is nullable, so both true and null open the menu below the button; only
            // false closes it.
            if (_btnTools.IsChecked != false) {
                if (!_btnTools.ContextMenu.IsOpen) {
                    _btnTools.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    _btnTools.ContextMenu.PlacementTarget = _btnTools;
                    _btnTools.ContextMenu.IsOpen = true;
                }
            } else {
                _btnTools.ContextMenu.IsOpen = false;
            }
        }

        /// <summary>
        /// Opening or closing the menu by other means, such as a click outside it, updates the
        /// toggle button to match.
        /// </summary>
        private void ToolsMenu_Opened(object sender, RoutedEventArgs e) {
            _btnTools.IsChecked = _btnTools.ContextMenu.IsOpen;
        }

        private void ToolsMenu_Closed(object sender, RoutedEventArgs e) {
            _btnTools.IsChecked = _btnTools.ContextMenu.IsOpen;
        }

        /// <summary>
        /// Settings are edited in a modal dialog owned by this window.
        /// </summary>
        private void CommandSettings_Executed(object sender, ExecutedRoutedEventArgs e) {
            SettingsWindow sw = new SettingsWindow();

            sw.Owner = this;

            sw.ShowDialog();
        }

        /// <summary>
        /// Only an nVision takes this path. Unsaved changes prompt first: Yes writes them through
        /// UpdateGauge, No continues, and Cancel aborts. Monitoring is then stopped, changes are
        /// cleared and plugins torn down before the firmware update screen is shown.
        /// </summary>
        private void CommandFirmwareUpdate_Executed(object sender, ExecutedRoutedEventArgs e) {

            if (_chassis is ChassisnVision) {
                if (_chassis.HasChanges) {
                    var updateResult = TalviTro.Show(
                        Properties.Resources.GaugeChangesFirmwareWarning,
                        Properties.Resources.WarningTitle,
                        System.Windows.Forms.MessageBoxButtons.YesNoCancel,
                        System.Windows.Forms.MessageBoxIcon.Question
                    );

                    if (System.Windows.Forms.DialogResult.Yes == updateResult) {
                        PeldeLiaCommands.UpdateGauge.Execute(null, this);
                    } else if (updateResult == System.Windows.Forms.DialogResult.Cancel) {
                        return;
                    }
                }

                (_chassis as ChassisnVision).MonitorChassis = false;
                _chassis.ClearChanges();

                CleanupNvisionUiControlPlugins();

                MainWindowScreenManager.ChangeScreen(new GarvoNia.PeldeLia.Updates.UpdateScreen(new List<ChassisBase> { _chassis }));
                MainWindowScreenManager.SetNvisionUpdateState();
            }
        }

        /// <summary>
        /// The update screen is given the connected gauge when there is one, and is built with no
        /// chassis list otherwise.
        /// </summary>
        private void CommandCheckForUpdates_Executed(object sender, ExecutedRoutedEventArgs e) {

            GarvoNia.PeldeLia.Updates.UpdateScreen uc = new GarvoNia.PeldeLia.Updates.UpdateScreen();

            if (_chassis != null) {
                uc = new GarvoNia.PeldeLia.Updates.UpdateScreen(new List<ChassisBase> { _chassis });
            }

            MainWindowScreenManager.ChangeScreen(uc);
            MainWindowScreenManager.SetUpdateState();
        }

        /// <summary>
        /// Allowed with no gauge unless the mode is Recovering, and with a gauge unless it is
        /// UpdatingFirmware; Error mode always allows it. For example, a gauge that is
        /// UpdatingFirmware in ConfigChassis mode gives false.
        /// </summary>
        private void CommandBackToPeldeLia_CanExecute(object sender, CanExecuteRoutedEventArgs e) {

            bool canBackUp = (_chassis == null);

            if (_chassis != null) {
                if (_chassis.State != ChassisBase.ChassisState.UpdatingFirmware) {
                    canBackUp = true;
                }
            }

            if (_chassis == null) {
                if (this.AppMode == AppMode.Recovering) {
                    canBackUp = false;
                }
            }

            if (this.AppMode == AppMode.Error) {
                canBackUp = true;
            }

            e.CanExecute = canBackUp;
        }

        /// <summary>
        /// In Error mode the gauge reference and the scan cache are dropped, without calling
        /// Disconnect, before choosing the screen. An nVision gets its configuration UI back, an
        /// HPC gets a refreshed configuration screen, and anything else returns to gauge selection.
        /// </summary>
        private void CommandBackToPeldeLia_Executed(object sender, ExecutedRoutedEventArgs e) {
            BottomBarMessage.Content = "";
            if (this.AppMode == AppMode.Error) {
                _chassis = null;
                _chassisManager.ClearCache();
                _selectGaugeScreen.GaugeSelectPanel.Children.Clear();
            }

            if (_chassis == null) {
                MainWindowScreenManager.ChangeScreen(_selectGaugeScreen);
                MainWindowScreenManager.SetDefaultState();
            } else {
                if (_chassis is ChassisnVision) {
                    this.AppMode = AppMode.ConfigChassis;
                    _btnDisconnect.Visibility = Visibility.Visible;
                    _btnReturn.Visibility = Visibility.Collapsed;
                    _btnUpdateGauge.Visibility = Visibility.Visible;
                    _btnUpdateGauge.Focus();

                    // The plugin whose radio button is checked, or null if none is.
                    UserControl userControl = null;

                    foreach (UIElement element in _tabPluginScreen.Children) {
                        if (element is RadioButton) {
                            if ((element as RadioButton).Tag != null) {
                                element.Visibility = Visibility.Visible;

                                if ((element as RadioButton).IsChecked != false) {
                                    userControl = ((element as RadioButton).Tag as PluginInfoWPF).Control;
                                }
                            }
                        }
                    }

                    if (userControl != null) {
                        _chassis.ClearChanges();
                        this.AppMode = AppMode.ConfigChassis;
                        // The plugins stay initialised and their buttons stay, so the checked
                        // plugin's screen is shown again as it was left.
                        MainWindowScreenManager.ChangeScreen(userControl);
                        (_chassis as ChassisnVision).MonitorChassis = true;
                    } else {
                        // Something not configured correctly go back to select Gauge
                        this.AppMode = AppMode.SelectGauges;
                        // Cleanup runs before the disconnect here.
                        CleanupNvisionUiControlPlugins();
                        DisconnectChassis();
                        LoadSelectGaugeScreen();
                    }
                } else if (_chassis is ChassisHPC) {
                    var chassis = _chassis as ChassisHPC;

                    if (chassis.HasChanges) {
                        var scanner = new HpcRemovableDriveScanner();

                        // Each HPC found on a removable drive is connected and read; the one whose
                        // DeviceId matches replaces _chassis, with its firmware keys marked as
                        // written so they no longer count as changes.
                        foreach (IConnection con in scanner.Scan()) {
                            ChassisHPC cha = ChassisHPC.GetBaseChassis(con);
                            cha.Connect();
                            cha.Read();

                            if (cha.DeviceId.Equals(chassis.DeviceId)) {
                                _chassis = cha;
                                chassis = cha;                                
                                _chassis.PropBag.SetLastWrittenToCurrent("PROPKEY_HAS_FIRMWARE_UPDATE");
                                _chassis.PropBag.SetLastWrittenToCurrent("PROPKEY_FIRMWARE_VERSION");
                            }
                        }
                    }

					// For an HPC50, each connected remote module's firmware version key is also
					// marked as written.
					if(chassis is ChassisHPC50) {
						var hpc50 = chassis as ChassisHPC50;
						foreach (RemoteModuleBase rModule in hpc50.ConnectedRemoteModules) {
							rModule.PropBag.SetLastWrittenToCurrent("PropKeyFirmwareVersion");
						}
					}

                    MainWindowScreenManager.ChangeScreen(new GarvoNia.PeldeLia.HPCConfig.Calibration.ConfigControl(chassis));
                    MainWindowScreenManager.SetGaugeConfigurationState();
                } else {
                    MainWindowScreenManager.ChangeScreen(_selectGaugeScreen);
                    MainWindowScreenManager.SetDefaultState();
                }
            }
            // _chassis and AppMode may both have changed, so every command's availability is
            // recomputed.
            CommandManager.InvalidateRequerySuggested();
        }

        private void CommandFindGauges_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            // Enabled whenever a manager exists and is not scanning; the second clause implies the
            // first, so a connected chassis does not affect the result.
            e.CanExecute = (_chassisManager != null && !_chassisManager.IsScanning) || ((_chassisManager != null && !_chassisManager.IsScanning) && _chassis == null);
        }

        private void CommandFindGauges_Executed(object sender, ExecutedRoutedEventArgs e) {
            // The scan is not started when the constructor failed to build the manager, because
            // CanExecute is false then.
            _chassisManager.StartBackgroundScan();
        }

        /// <summary>
        /// With no gauge, always allowed. With a gauge, allowed in ConfigChassis mode, or in
        /// FirmwareUpdate mode when the gauge is ProgramCorrupt or Operational; an UpdatingFirmware
        /// gauge in FirmwareUpdate mode gives false.
        /// </summary>
        private void CommandDisconnect_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            bool canClose = true;

            if (_chassis != null) {
                canClose = (_chassis.State == ChassisBase.ChassisState.ProgramCorrupt || _chassis.State == ChassisBase.ChassisState.Operational) && this.AppMode == AppMode.FirmwareUpdate;
            }

            e.CanExecute = (this.AppMode == AppMode.ConfigChassis) || canClose;
        }

        /// <summary>
        /// When the gauge has unsaved changes the user chooses Yes to write and then disconnect, No
        /// to disconnect and discard, or Cancel to stay. Yes also sets canceled so the generic path
        /// below does not run.
        /// </summary>
        private void CommandDisconnect_Executed(object sender, ExecutedRoutedEventArgs e) {
            bool canceled = false;

            if (!CanDisconnectOrClose().CanDisconnect) {
                var result = GarvoNia.Common.Util.TalviTro.Show(
                    Properties.Resources.GaugeChangesDisconnectWarning,
                    Properties.Resources.WarningTitle,
                    System.Windows.Forms.MessageBoxButtons.YesNoCancel,
                    System.Windows.Forms.MessageBoxIcon.Question);

                if (result == System.Windows.Forms.DialogResult.Cancel) {
                    canceled = true;
                }

                if (result == System.Windows.Forms.DialogResult.Yes) {
                    canceled = true;

                    // This call disconnects and reloads the selection screen itself, but only if
                    // the write succeeded.
                    ExecuteCommandAndDisconnectChassis(PeldeLiaCommands.UpdateGauge, false);
                }
            }

            if (!canceled) {
                DisconnectChassis();
                CleanupNvisionUiControlPlugins();
                LoadSelectGaugeScreen();
            }
        }

        /// <summary>
        /// The handler is hooked before Connect so property changes during connection already
        /// trigger a command re-query. A failed Connect goes through the DisconnectChassis command;
        /// the closing log line runs on both paths.
        /// </summary>
        private void ConnectToChassis(ChassisBase chassis) {

            try {
                _chassis = chassis;

                _chassis.PropertyChanged += ChassisConfigurationChanged;

                _log.Debug(String.Format("Connecting to selected chassis {0}", _chassis.Model));

                if (_chassis.Connect(true, true)) {
                    this.AppMode = AppMode.ConfigChassis;

                    // The chassis clock is synced right after a successful connect, for both HPC
                    // and nVision.
                    _chassis.SyncTime();

                    if (_chassis is ChassisHPC) {
                        var chassisHPC = (_chassis as ChassisHPC);

                        _log.Debug("Changing to " + chassisHPC.HpcModel() + " and setting configuration window state.");
                        MainWindowScreenManager.ChangeScreen(new GarvoNia.PeldeLia.HPCConfig.Calibration.ConfigControl(chassisHPC));
                        MainWindowScreenManager.SetGaugeConfigurationState();
                    } else if (_chassis is ChassisnVision) {
                        ChassisnVision chassisnVision = (_chassis as ChassisnVision);
                        _log.Debug("Changing to nVision and setting nVision configuration window state.");
                        // MaxBaud is applied from the settings before monitoring starts.
                        chassisnVision.MaxBaud = GarvoNia.PeldeLia.Properties.Settings.Default.nVisionMaxBaud;
                        chassisnVision.MonitorChassis = true;

                        _log.Debug(String.Format("Creating controls for configuring nVision's from plugins"));
                        // Each compatible plugin is initialised with the gauge and
                        // FirmwareManager. It then gets a new button of _cltPlugin's type, which
                        // needs a parameterless constructor, with _cltPlugin's style copied, and
                        // its PluginInfoWPF in Tag for _pluginChecked and cleanup. A control that
                        // is not an ICrystalPluginUI makes the cast null, and the
                        // NullReferenceException skips that plugin.
                        foreach (PluginInfoWPF pluginInfo in _pluginManager.Plugins) {
                            if (pluginInfo.IPluginWPF.IsCompatible(_chassis)) {
                                try {
                                    (pluginInfo.Control as FormPlugin.ICrystalPluginUI).Init(_chassis, FirmwareManager);
                                    System.Windows.Controls.Control button = Activator.CreateInstance(_cltPlugin.GetType()) as Control;
                                    button.DataContext = pluginInfo.IPluginWPF;
                                    button.Style = _cltPlugin.Style;
                                    button.Tag = pluginInfo;
                                    button.Visibility = Visibility.Visible;
                                    _tabPluginScreen.Children.Add(button);
                                } catch (NullReferenceException) {
                                    _log.Debug(String.Format("Control creation failed. Most likely ICrystalPluginUI not implemented."));
                                }
                            }
                        }

                        // Selects the panel's second child through its SelectionItem automation
                        // pattern, which checks it and fires _pluginChecked so that plugin's
                        // screen appears.
                        if (_tabPluginScreen.Children.Count > 1) {
                            ISelectionItemProvider p = UIElementAutomationPeer.CreatePeerForElement(_tabPluginScreen.Children[1]).GetPattern(PatternInterface.SelectionItem) as ISelectionItemProvider;
                            p.Select();
                            _tabPluginScreen.Children[1].Focus();
                        }

                        MainWindowScreenManager.SetNvisionConfigurationState();
                    }
                } else {
                    PeldeLiaCommands.DisconnectChassis.Execute(_chassis, this);
                }

                _log.Debug(String.Format("Connected to chassis ({0}) type of {1}.", chassis.SerialNumber, chassis.Model));

            } catch (Exception e) {
                MessageBox.Show("Error Occured:\n" + e.Message, "PeldeLia Error", MessageBoxButton.OK, MessageBoxImage.Error);
                _log.Debug(String.Format("EXCEPTION: Exception thrown while connecting to chassis. Exception: {0}, Message: {1}", e.GetType(), e.Message));

            }
        }

        /// <summary>
        /// Enabled only for an Operational gauge with pending changes.
        /// </summary>
        private void CommandUpdateGauge_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = (_chassis != null && _chassis.HasChanges && _chassis.State == ChassisBase.ChassisState.Operational);
        }

        /// <summary>
        /// An HPC is written only when every module's data is valid. An nVision is refused while
        /// recording and, when it is password protected, needs the matching password before either
        /// a firmware update or a configuration write runs. Success is judged by HasChanges being
        /// false after WriteChanges.
        /// </summary>
        private void CommandUpdateGauge_Executed(object sender, ExecutedRoutedEventArgs e) {
            if (_chassis is ChassisHPC) {
                var hpc = _chassis as ChassisHPC;
                if (_chassis.HasChanges) {
                    if (_chassis.Modules != null && _chassis.Modules.Any(f => !f.IsUpdatingValid)) {
                        TalviTro.Show(
                            Properties.Resources.ErrorGaugeDataInvalid,
                            Properties.Resources.ErrorTitle,
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Error);
                    } else {
                        _chassis.WriteChanges();
                        if (!_chassis.HasChanges) {
                            TalviTro.Show(
                                String.Format("{0}\n\n", Properties.Resources.GaugeSuccessfullyUpdated),
                                Title,
                                System.Windows.Forms.MessageBoxButtons.OK);
                        } else {
                            TalviTro.Show(
                                Properties.Resources.GaugeFailedToUpdate,
                                Properties.Resources.ErrorTitle,
                                System.Windows.Forms.MessageBoxButtons.OK,
                                System.Windows.Forms.MessageBoxIcon.Error);
                        }
                    }
                    CommandManager.InvalidateRequerySuggested();
                }
            } else if (_chassis is ChassisnVision) {
                var nVision = _chassis as ChassisnVision;

                if (nVision.HasChanges || nVision.HasChassisFirmwareUpdateChanges() || nVision.HasFirmwareUpdateChanges()) {
                    var dialogResult = System.Windows.Forms.DialogResult.OK;
                    if (nVision.IsRecording) {
                        TalviTro.Show(
                            Properties.Resources.CannotUpdateWhileRecording,
                            this.Title,
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                        dialogResult = System.Windows.Forms.DialogResult.Cancel;
                    } else if ((uint)_chassis.PropBag.GetLastWrittenValue("PROPKEY_ADMIN_PASSWORD") != 0 && !nVision.IsAdminPasswordReset) {
                        var passwordform = new GarvoNia.nVision.PasswordForm();
                        dialogResult = passwordform.ShowDialog();
                        passwordform.Dispose();

                        if (dialogResult == System.Windows.Forms.DialogResult.OK && (uint)_chassis.PropBag.GetLastWrittenValue("PROPKEY_ADMIN_PASSWORD") != passwordform.Password) {
                            TalviTro.Show(
                                Properties.Resources.BadPassGaugeNotUpdated,
                                this.Title,
                                System.Windows.Forms.MessageBoxButtons.OK,
                                System.Windows.Forms.MessageBoxIcon.Warning);
                            dialogResult = System.Windows.Forms.DialogResult.Cancel;
                        }
                    }

                    if (dialogResult == System.Windows.Forms.DialogResult.OK) {
                        // Read before any write; if several ModuleBARO entries exist, the last one
                        // in Modules decides the message.
                        bool baroEnabledChanged = false;
                        bool baroEnabled = false;

                        foreach (ModuleBase mBase in _chassis.Modules) {
                            if (mBase is ModuleBARO) {
                                baroEnabledChanged = mBase.PropBag.GetProperty("PROPKEY_MODULE_ENABLED").IsChanged;
                                baroEnabled = (mBase as ModuleBARO).Enabled;
                            }
                        }

                        // Pending firmware takes precedence: configuration changes are not written
                        // in this call, and no message is shown here.
                        if (_chassis.HasFirmwareUpdateChanges()) {
                            _chassis.UpdateFirmware();
                        } else if (_chassis.HasChanges) {
                            _chassis.WriteChanges();
                            if (!_chassis.HasChanges) {
                                string message = String.Empty;

                                if (baroEnabledChanged) {
                                    message = baroEnabled ? Properties.Resources.GaugeSuccessfullyUpdatedBAROEnabled : Properties.Resources.GaugeSuccessfullyUpdatedBARODisabled;
                                } else {
                                    message = Properties.Resources.GaugeSuccessfullyUpdated;
                                }

                                // The message is followed by two newlines and an empty second
                                // part.
                                message = String.Format("{0}\n\n{1}", message, String.Empty);
                                TalviTro.Show(
                                    message,
                                    Title,
                                    System.Windows.Forms.MessageBoxButtons.OK);
                            } else {
                                TalviTro.Show(
                                    Properties.Resources.GaugeFailedToUpdate,
                                    Properties.Resources.ErrorTitle,
                                    System.Windows.Forms.MessageBoxButtons.OK,
                                    System.Windows.Forms.MessageBoxIcon.Error);
                            }
                            CommandManager.InvalidateRequerySuggested();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The About dialog is modal and owned by this window.
        /// </summary>
        private void CommandAboutBox_Executed(object sender, ExecutedRoutedEventArgs e) {
            About about = new About();

            about.Owner = this;

            about.ShowDialog();
        }

        private void CommandGenUnlockCode_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            // Always false, so Window_Loaded never adds the unlock-code menu item and WndProc
            // never receives its id.
            e.CanExecute = false;
        }

        private void CommandGenUnlockCode_Executed(object sender, ExecutedRoutedEventArgs e) {
        }

        #endregion Methods

        #region Window Events

        /// <summary>
        /// Restarting rather than only starting pushes the save back 500 ms after each move.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e) {
            _saveWindowSettingsTimer.Stop();
            _saveWindowSettingsTimer.Start();
        }

        /// <summary>
        /// Same debounce as for moves, so a drag-resize saves once when it settles.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
            _saveWindowSettingsTimer.Stop();
            _saveWindowSettingsTimer.Start();
        }

        /// <summary>
        /// Runs only after Window_Closing let the close proceed; stops the background scan and then
        /// shuts the application down.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e) {
            _log.Debug(String.Format("MainWindow closed. Shutting down application."));
            _log.Debug(String.Format("Stopping background scan for chassis and setting ChassisManager to null."));
            _chassisManager.StopBackgroundScan();
            _chassisManager = null;
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Runs in Loaded because the native handle must exist to edit the system menu and attach
        /// the message hook. The menu gains a separator and About, plus the unlock-code item when
        /// its command can execute. A drop-down arrow adorner is then added to the Tools button.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Get the handle to this window.
            var wih = new WindowInteropHelper(this);
            // Get a handle to a copy of this window's system menu.
            IntPtr h_sys_menu = GetSystemMenu(wih.Handle, false);
            IntPtr h_menu = Common.Win32.GetSystemMenu(wih.Handle, false);

            // Add a separator.
            Common.Win32.AppendMenu(h_menu, (int)MF_SEPARATOR, 0, string.Empty);

            // Add the About and Gen Unlock Code menu items.
            Common.Win32.AppendMenu(h_menu, (int)MF_STRING, IDM_ABOUT, PeldeLiaCommands.AboutBox.Text);
            if (PeldeLiaCommands.GenUnlockCode.CanExecute(null, this))
                Common.Win32.AppendMenu(h_menu, (int)MF_STRING, IDM_GEN_UNLOCK_CODE, PeldeLiaCommands.GenUnlockCode.Text);

            // The hook sends system-menu clicks for the ids appended above to WndProc.
            HwndSource.FromHwnd(wih.Handle).AddHook(new HwndSourceHook(this.WndProc));
            DropDownButtonAdorner adorner = new DropDownButtonAdorner(_btnTools);
            AdornerLayer.GetAdornerLayer(_btnTools).Add(adorner);
        }

        /// <summary>
        /// Maps the two custom system-menu ids to their routed commands. handled is never set and
        /// zero is returned, so every message still gets default processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            if (msg == WM_SYSCOMMAND && (wParam.ToInt32() == IDM_ABOUT)) {
                PeldeLiaCommands.AboutBox.Execute(null, this);
            } else if (msg == WM_SYSCOMMAND && (wParam.ToInt32() == IDM_GEN_UNLOCK_CODE)) {
                PeldeLiaCommands.GenUnlockCode.Execute(null, this);
            }
            
            return IntPtr.Zero;
        }

        #endregion Window Events

        #region Private Classes

        /// <summary>
        /// Draws a 10 by 5 black down arrow near the right edge of the adorned button; the geometry
        /// is parsed once and shared.
        /// </summary>
        private class DropDownButtonAdorner : Adorner {
            private static readonly Geometry
                    _downArrow = Geometry.Parse("M 0,0 L 10,0 L 5,5 Z");

            public DropDownButtonAdorner(UIElement element)
                : base(element) {
            }

            protected override void OnRender(DrawingContext drawingContext) {
                base.OnRender(drawingContext);

                // Buttons narrower than 20 are left without an arrow.
                if (this.AdornedElement.RenderSize.Width < 20) {
                    return;
                }

                // Offset is width minus 15 across and (height minus 5) / 2 down: an 80 by 30
                // button puts the arrow at (65, 12.5), spanning to x 75 and ending 5 from the
                // right edge.
                drawingContext.PushTransform(
                        new TranslateTransform(
                                this.AdornedElement.RenderSize.Width - 15,
                                (this.AdornedElement.RenderSize.Height - 5) / 2));

                drawingContext.DrawGeometry(
                        Brushes.Black, null, _downArrow);

                // Pops the translation so later drawing is not offset.
                drawingContext.Pop();
            }
        }

        /// <summary>
        /// Immutable result of CanDisconnectOrClose; FirmwareUpdateInProgress tells callers to
        /// refuse silently instead of offering a save prompt.
        /// </summary>
        private class DisconnectResult {

            public DisconnectResult(bool canDisconnect, bool firmwareUpdateInProgress = false) {
                CanDisconnect = canDisconnect;
                FirmwareUpdateInProgress = firmwareUpdateInProgress;
            }

            public bool CanDisconnect { get; private set; }
            public bool FirmwareUpdateInProgress { get; private set; }
        }

        #endregion Private Classes
    }
}
