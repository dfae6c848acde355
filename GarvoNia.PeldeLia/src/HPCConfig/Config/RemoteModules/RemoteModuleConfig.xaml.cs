/*
 * Builds the configuration page for one remote module. It picks a product image by module type and
 * adds the ID, calibration, calibration-date and general-settings panels, plus an enabled-units
 * panel where the data exists. It then starts a firmware update check through
 * FirmwareUpdateManager, using a locator rooted at App.FirmwarePath. The update button appears
 * only when that check reports a product, and pressing it opens the update screen for the parent
 * chassis.
 */
using System;
using System.Collections.Generic;
using NLog;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.RemoteModules;
using GarvoNia.PeldeLia.HPCConfig.Calibration;
using GarvoNia.PeldeLia.HPCConfig.Config.Modules;
using GarvoNia.PeldeLia.Updates;
using GarvoNia.Updates.Objects;

namespace GarvoNia.PeldeLia.HPCConfig.Config.RemoteModules
{
    /// <summary>
    /// Interaction logic for RemoteModuleConfig.xaml
    /// </summary>
    public partial class RemoteModuleConfig : UserControl
    {
        /// <summary>
        /// Used only when the user launches an update, as the single chassis passed to the update
        /// screen.
        /// </summary>
        private readonly ChassisBase _parentChassis;
        private readonly RemoteModuleBase _device;
        private readonly Logger _log = LogManager.GetCurrentClassLogger();


        public RemoteModuleConfig(ChassisBase parentChassis, RemoteModuleBase device)
        {
            _device = device;
            _parentChassis = parentChassis;
            InitializeComponent();
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            
            // Devices of neither type keep the image set in XAML.
            if (_device is RemoteModuleATMi)
            {

                RemoteModuleImage.Source =
                    new BitmapImage(new Uri("pack://application:,,,/HPCConfig/Resources/ATMi 330-25.png"));
            }
            else if (_device is RemoteModuleAPMi)
            {
                RemoteModuleImage.Source =
                    new BitmapImage(new Uri("pack://application:,,,/HPCConfig/Resources/APMi 400-25.png"));
            }

            UpdateLabels();

            CalibrationDataPanel.Children.Add(new CalibrationData(device));
            CalibrationDatesPanel.Children.Add(new CalibrationDatesData(_device));
            GeneralSettingsPanel.Children.Add(new GeneralSettings(_device));
            // The enabled-units panel is added only for APMi modules that report both enabled
            // units and a user unit.
            if (_device is RemoteModuleAPMi apmi && apmi.EnabledUnits != null && apmi.UserUnit != null)
            {
                EnabledUnitsPanel.Children.Add(new EnabledUnits(apmi));
            }

            // Returns right after starting the check; the button changes later, when the task
            // finishes.
            CheckForChassisFirmwareUpdates();
        }
        
        /// <summary>
        /// Besides setting the firmware label, this adds a new ID control, so a second call would
        /// add a second copy.
        /// </summary>
        private void UpdateLabels()
        {
            FirmwareLabel.Content = _device.FirmwareVersion;

            ModuleIdPanel.Children.Add(new ModuleIDControl(_device));
        }

        /// <summary>
        /// Builds an update request from the module's firmware version and model, with a fixed
        /// hardware version of 1.0.0, and asks for the newest update.
        /// </summary>
        private void CheckForChassisFirmwareUpdates()
        {
            try
            {
                // new Version throws for a firmware string it cannot parse, such as one with a
                // single part; the catch below logs it and the button keeps its XAML state.
                var updateInfo = new UpdateRequestInformation
                {
                    CurrentVersion = new Version(_device.FirmwareVersion),
                    HardwareVersion = new SimpleVersion() {Major = 1, Minor = 0, Patch = 0},
                    Locator = new AxMiFirmwareFileLocator(App.FirmwarePath,
                        new Version(_device.FirmwareVersion),
                        _device.Model),
                    Product = _device.Model
                };

                var fwManager = new FirmwareUpdateManager(updateInfo);
                // The continuation runs on the UI thread through the captured synchronization
                // context, which it needs in order to change the button; a blank ProductName
                // collapses the button.
                fwManager.GetNewestUpdateAsync()
                    .ContinueWith(t =>
                    {
                        FirmwareUpdateAvailableButton.Visibility =
                            string.IsNullOrWhiteSpace(t.Result.ProductName) ? Visibility.Collapsed : Visibility.Visible;
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                // Logs the model and serial number through null-conditional access, then logs the
                // exception itself.
                _log.Error($"Exception occured while searching for updates for remote module {_device?.Model} with sn {_device?.SerialNumber}");
                _log.Error(ex);
            }
        }

        /// <summary>
        /// Switches the main window to the update screen, with the parent chassis as its only
        /// entry, and sets the update state after the screen change.
        /// </summary>
        private void LaunchUpdateScreen(object sender, RoutedEventArgs e)
        {
            MainWindowScreenManager.ChangeScreen(new UpdateScreen(new List<ChassisBase> {_parentChassis}));
            MainWindowScreenManager.SetUpdateState();
        }
    }
}
