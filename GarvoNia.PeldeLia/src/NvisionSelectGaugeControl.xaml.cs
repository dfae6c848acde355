/*
 * Fills the gauge selection tile for an Nvision chassis. The two sensors are labelled Upper and
 * Lower, and when a baro sensor is installed the tile shows whether it is enabled or disabled.
 */
using AutoMapper;
using GarvoNia.Chassis;
using NLog;
using System.Windows.Controls;


namespace GarvoNia.PeldeLia
{
    public class NvisionSelectGaugeControl : SelectGaugeControl
    {
        public NvisionSelectGaugeControl(GaugeSelectViewModel viewModel) : base(viewModel)
        {
            FirstSensorLabel.Content = "Upper:";
            SecondSensorLabel.Content = "Lower:";
            if (viewModel.IsBaroInstalled)
            {
                ThirdSensorLabel.Content = "BARO:";
                IsBaroPresent.Content = viewModel.IsBaroEnabled ? "Enabled" : "Disabled";
            }
        }
    }
}
