/*
 * Keeps one MainWindow in a static field and switches it between UI modes. Each Set*State method
 * sets button, menu and scan-status visibility, and most also set the window's AppMode and the
 * chassis manager's firmware-update flag. ChangeScreen swaps what the screen panel shows.
 * CreateManager must run before any other method, since every other method dereferences the stored
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using GarvoNia;


namespace GarvoNia.PeldeLia
{
    public static class MainWindowScreenManager
    {

        /// <summary>
        /// Null until CreateManager runs, then fixed to the first window passed in.
        /// </summary>
        private static MainWindow window;

        /// <summary>
        /// Clearing first leaves the passed control as the panel's only child, so screens never
        /// stack.
        /// </summary>
        public static void ChangeScreen(UserControl screen)
        {
            window.ScreenPanel.Children.Clear();
            window.ScreenPanel.Children.Add(screen);
        }

        public static void CreateManager(MainWindow parentWindow)
        {
            // Later calls are ignored, so a second window passed in never replaces the first.
            if (window == null)
            {
                window = parentWindow;
            }
        }

        /// <summary>
        /// Returns to the gauge search screen and sets the scan status to a fixed width of 177. It
        /// does not touch the Tools or update-available buttons, so they keep whatever a prior
        /// state set, such as Hidden after SetErrorInstructionState.
        /// </summary>
        public static void SetDefaultState()
        {
            window._btnFindGauges.Visibility = Visibility.Visible;
            window._btnDisconnect.Visibility = Visibility.Collapsed;
            window._btnReturn.Visibility = Visibility.Collapsed;
            window._btnUpdateGauge.Visibility = Visibility.Collapsed;
            window.ApplicationUpdateMenuItem.Visibility = Visibility.Visible;
            window.FirmwareUpdateMenuItem.Visibility = Visibility.Collapsed;
            window.GaugeScanStatus.Visibility = Visibility.Visible;
            window.GaugeScanStatus.Width = 177;
            window._btnFindGauges.Focus();
            window.AppMode = AppMode.SelectGauges;
            window._chassisManager.IsFirmwareUpdateState = false;
        }

        /// <summary>
        /// Hides every toolbar button including Tools, but leaves AppMode and the firmware-update
        /// flag unchanged. Hidden keeps the scan status's layout space, unlike Collapsed.
        /// </summary>
        public static void SetErrorInstructionState()
        {
            window._btnReturn.Visibility = Visibility.Collapsed;
            window._btnDisconnect.Visibility = Visibility.Collapsed;
            window._btnUpdateGauge.Visibility = Visibility.Collapsed;
            window._btnFindGauges.Visibility = Visibility.Collapsed;
            window._btnTools.Visibility = Visibility.Collapsed;
            window.GaugeScanStatus.Visibility = Visibility.Hidden;
            window.UpdateAvailableButton.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows Disconnect and Update Gauge for a connected chassis, with the application-update
        /// menu visible and the firmware menu collapsed.
        /// </summary>
        public static void SetGaugeConfigurationState()
        {
            window._btnDisconnect.Visibility = Visibility.Visible;
            window._btnUpdateGauge.Visibility = Visibility.Visible;
            window._btnReturn.Visibility = Visibility.Collapsed;
            window._btnFindGauges.Visibility = Visibility.Collapsed;
            window.ApplicationUpdateMenuItem.Visibility = Visibility.Visible;
            window.FirmwareUpdateMenuItem.Visibility = Visibility.Collapsed;
            window.GaugeScanStatus.Visibility = Visibility.Collapsed;
            window.AppMode = AppMode.ConfigChassis;
            window._chassisManager.IsFirmwareUpdateState = false;
        }

        /// <summary>
        /// AppMode is set before delegating, and SetUpdateState never writes AppMode, so Recovering
        /// stays in effect.
        /// </summary>
        public static void SetGaugeRecoveryState()
        {
            window.AppMode = AppMode.Recovering;
            SetUpdateState();
        }

        /// <summary>
        /// Ends with the same settings as SetGaugeRecoveryState: the update-state visibilities,
        /// AppMode Recovering and the firmware-update flag set.
        /// </summary>
        public static void SetNvisionChassisRecoveryState()
        {
            window._btnReturn.Visibility = Visibility.Visible;
            window._btnDisconnect.Visibility = Visibility.Collapsed;
            window._btnUpdateGauge.Visibility = Visibility.Collapsed;
            window._btnFindGauges.Visibility = Visibility.Collapsed;
            window.ApplicationUpdateMenuItem.Visibility = Visibility.Collapsed;
            window.FirmwareUpdateMenuItem.Visibility = Visibility.Collapsed;
            window.GaugeScanStatus.Visibility = Visibility.Hidden;
            window.UpdateAvailableButton.Visibility = Visibility.Hidden;
            window.AppMode = AppMode.Recovering;
            window._chassisManager.IsFirmwareUpdateState = true;
        }

        /// <summary>
        /// Differs from SetGaugeConfigurationState only in the menus: the firmware-update item is
        /// shown and the application-update item collapsed.
        /// </summary>
        public static void SetNvisionConfigurationState()
        {
            window._btnDisconnect.Visibility = Visibility.Visible;
            window._btnUpdateGauge.Visibility = Visibility.Visible;
            window._btnReturn.Visibility = Visibility.Collapsed;
            window._btnFindGauges.Visibility = Visibility.Collapsed;
            window.ApplicationUpdateMenuItem.Visibility = Visibility.Collapsed;
            window.FirmwareUpdateMenuItem.Visibility = Visibility.Visible;
            window.GaugeScanStatus.Visibility = Visibility.Collapsed;
            window.AppMode = AppMode.ConfigChassis;
            window._chassisManager.IsFirmwareUpdateState = false;
        }

        /// <summary>
        /// Unlike SetUpdateState, this keeps Update Gauge visible and sets AppMode to
        /// FirmwareUpdate.
        /// </summary>
        public static void SetNvisionUpdateState()
        {
            window._btnReturn.Visibility = Visibility.Visible;
            window._btnDisconnect.Visibility = Visibility.Collapsed;
            window._btnUpdateGauge.Visibility = Visibility.Visible;
            window._btnFindGauges.Visibility = Visibility.Collapsed;
            window.ApplicationUpdateMenuItem.Visibility = Visibility.Collapsed;
            window.FirmwareUpdateMenuItem.Visibility = Visibility.Collapsed;
            window.GaugeScanStatus.Visibility = Visibility.Hidden;
            window.UpdateAvailableButton.Visibility = Visibility.Hidden;
            window.AppMode = AppMode.FirmwareUpdate;
            window._chassisManager.IsFirmwareUpdateState = true;
        }

        /// <summary>
        /// Sets no AppMode, so callers choose the mode, as SetGaugeRecoveryState does before
        /// calling this.
        /// </summary>
        public static void SetUpdateState()
        {
            window._btnReturn.Visibility = Visibility.Visible;
            window._btnDisconnect.Visibility = Visibility.Collapsed;
            window._btnUpdateGauge.Visibility = Visibility.Collapsed;
            window._btnFindGauges.Visibility = Visibility.Collapsed;
            window.ApplicationUpdateMenuItem.Visibility = Visibility.Collapsed;
            window.FirmwareUpdateMenuItem.Visibility = Visibility.Collapsed;
            window.GaugeScanStatus.Visibility = Visibility.Hidden;
            window.UpdateAvailableButton.Visibility = Visibility.Hidden;
            window._chassisManager.IsFirmwareUpdateState = true;
        }

    }
}
