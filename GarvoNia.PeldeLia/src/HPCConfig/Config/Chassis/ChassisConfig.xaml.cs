using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarvoNia.Chassis;
using GarvoNia.PeldeLia.HPCConfig.Calibration;

namespace GarvoNia.PeldeLia.HPCConfig.Config.Chassis
{
    /// <summary>
    /// The chassis panel of the HPC screen, shown first: identity, message store and automatic
    /// shutoff, and on an HPC50 the chassis calibration dates (HPC40 dates are kept per module).
    /// </summary>
    public partial class ChassisConfig : UserControl
    {
        private readonly ChassisHPC _chassis;

        public ChassisConfig(ChassisHPC chassis)
        {
            _chassis = chassis;
            InitializeComponent();
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;

            ChassisImage.Source = _chassis.Image?.ToBitMapImage();
            _lblModel.Content = _chassis.Model;
            _lblSerialNumber.Content = _chassis.SerialNumber;
            _lblFirmware.Content = _chassis.FirmwareVersion;

            // Set before the control is loaded, so the change handlers do not write these back.
            MessageStoreTextBox.Text = _chassis.MessageStore;
            AutoShutoffTextBox.Text = ((int)_chassis.AutoshutoffTimeout.TotalMinutes).ToString(CultureInfo.CurrentCulture);

            if (_chassis is ChassisHPC50)
            {
                CalibrationDatesPanel.Children.Add(new CalibrationDatesData(_chassis));
            }
        }

        private void MessageStoreChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded)
            {
                _chassis.MessageStore = MessageStoreTextBox.Text;
            }
        }

        /// <summary>
        /// Whole minutes, 0 or more; other input turns the field red and is not applied.
        /// </summary>
        private void AutoShutoffChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded)
            {
                if (int.TryParse(AutoShutoffTextBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var minutes) && minutes >= 0)
                {
                    AutoShutoffLabel.Foreground = Brushes.Black;
                    AutoShutoffTextBox.Foreground = Brushes.Black;
                    _chassis.AutoshutoffTimeout = TimeSpan.FromMinutes(minutes);
                }
                else
                {
                    AutoShutoffLabel.Foreground = Brushes.Red;
                    AutoShutoffTextBox.Foreground = Brushes.Red;
                }
            }
        }
    }
}
