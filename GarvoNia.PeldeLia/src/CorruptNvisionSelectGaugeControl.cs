/*
 * A selection tile for a corrupt nVision chassis: it shows only the chassis image and serial
 * number, blanks the sensor and module labels, and its "Recover" button opens the update screen
 * for that chassis and puts the main window into nVision recovery state.
 */
using System.Collections.Generic;
using System.Windows;

using GarvoNia.Chassis;
using GarvoNia.PeldeLia.Updates;

namespace GarvoNia.PeldeLia
{
    public class CorruptNvisionSelectGaugeControl : SelectGaugeControl
    {
        private readonly ChassisnVision _chassis;

        public CorruptNvisionSelectGaugeControl(ChassisnVision chassis)
        {
            _chassis = chassis;
            AssociatedChassis = chassis;

            ConnectChassisImage.Source = _chassis.ImageSource;
            ChassisSerialNumber.Content = _chassis.SerialNumber;
            FirstSensorLabel.Content = string.Empty;
            UpperModuleModel.Content = string.Empty;
            SecondSensorLabel.Content = string.Empty;
            LowerModuleModel.Content = string.Empty;
            SelectGaugeButton.Content = "Recover";
            SelectGaugeButton.FontWeight = FontWeights.Bold;
        }

        protected override void SelectGauge(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
           // The update screen receives a list that holds only this chassis.
           MainWindowScreenManager.ChangeScreen(new UpdateScreen(new List<ChassisBase> { _chassis }));
           MainWindowScreenManager.SetNvisionChassisRecoveryState();
    
        }
    }
}
