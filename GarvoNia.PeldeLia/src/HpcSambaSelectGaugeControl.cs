/*
 * Selection tile for a chassis that couldn't be identified: it shows a placeholder image and an
 * "Unknown" serial, clears the sensor and module labels, and relabels the button "Recover".
 * Pressing the button switches the main window to a recovery screen for that chassis.
 */
using GarvoNia.Chassis;
using GarvoNia.PeldeLia.Updates;
using GarvoNia.Updates;
using System.Windows;
using System.Windows.Input;
using Properties = GarvoNia.PeldeLia.Properties;

namespace GarvoNia.PeldeLia
{
    public class HpcSambaSelectGaugeControl : SelectGaugeControl
    {
        readonly IChassis _chassis;
        readonly MainWindow _host;

        /// <summary>
        /// Overrides the base tile's content with placeholder values, since no gauge details are
        /// available for this chassis.
        /// </summary>
        public HpcSambaSelectGaugeControl(IChassis chassis, MainWindow host)
        {
            this._chassis = chassis;
            this._host = host;
            this.ConnectChassisImage.Source = Properties.Resources.UnknownHPC40.ToBitMapImage();
            this.ChassisSerialNumber.Content = "Unknown";
            this.FirstSensorLabel.Content = string.Empty;
            this.UpperModuleModel.Content = string.Empty;
            this.SecondSensorLabel.Content = string.Empty;
            this.LowerModuleModel.Content = string.Empty;
            this.SelectGaugeButton.Content = "Recover";
            this.SelectGaugeButton.FontWeight = FontWeights.Bold;
        }

        /// <summary>
        /// Sets the update state before changing screens, then hands the stored chassis and host
        /// window to the recovery screen.
        /// </summary>
        protected override void SelectGauge(object sender, ExecutedRoutedEventArgs e)
        {
            MainWindowScreenManager.SetUpdateState();
            MainWindowScreenManager.ChangeScreen(new RecoveryScreen(this._chassis, _host));
        }
    }
}
