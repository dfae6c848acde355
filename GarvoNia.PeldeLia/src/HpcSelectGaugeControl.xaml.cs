/*
 * Fills the gauge selection tile for an HPC chassis. The first sensor is labelled P1. A P2 label
 * is added only when the part number contains HPC42 or HPC52, ignoring case; otherwise the lower
 * module model text is blanked. BARO shows as Installed when the view model reports it.
 */
using AutoMapper;
using GarvoNia.Chassis;
using NLog;
using System.Text.RegularExpressions;
using System.Windows.Controls;


namespace GarvoNia.PeldeLia
{
    public class HpcSelectGaugeControl : SelectGaugeControl
    {
        public HpcSelectGaugeControl(GaugeSelectViewModel viewModel) : base(viewModel)
        {
            FirstSensorLabel.Content = "P1:";
            var hpc42 = new Regex(@"HPC42|HPC52", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            // The cast assumes GaugeId is a ChassisHPC; any other chassis type throws
            // InvalidCastException here.
            if (hpc42.IsMatch(((ChassisHPC)viewModel.GaugeId).PartNumber))
            {
                SecondSensorLabel.Content = "P2:";
            }
            else
            {
                LowerModuleModel.Content = string.Empty;
            }

            if (viewModel.IsBaroInstalled)
            {
                ThirdSensorLabel.Content = "BARO:";
                IsBaroPresent.Content = "Installed";
            }
        }
    }
}
