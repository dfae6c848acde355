/*
 * Builds the configuration screen for an HPC chassis: the chassis panel is shown first in
 * _configHost, and a selector is added for each local ModuleHPC, plus one for each connected
 * remote module on an HPC50 chassis. Each selector is a new instance of PlatformSelection's
 * runtime type, with its DataContext set to the module and its Tag holding the panel to show.
 * _btnConfig_Checked moves the sender's Tag panel into _configHost. Modules that are not ModuleHPC
 * get no selector.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.RemoteModules;
using GarvoNia.PeldeLia.HPCConfig.Config.Chassis;
using GarvoNia.PeldeLia.HPCConfig.Config.Modules;
using GarvoNia.PeldeLia.HPCConfig.Config.RemoteModules;
using GarvoNia.Modules;

namespace GarvoNia.PeldeLia.HPCConfig.Calibration
{
    /// <summary>
    /// Interaction logic for ConfigControl.xaml
    /// </summary>
    public partial class ConfigControl : UserControl
    {
        private readonly ChassisHPC _chassis;

        public ConfigControl(ChassisHPC chassis)
        {
            // UI Init
            InitializeComponent();

            _chassis = chassis;

            // Chassis
            var chassisConfig = new ChassisConfig(_chassis);
            // The chassis selector binds to the chassis and carries its panel in Tag, the same
            // pattern the module selectors copy.
            PlatformSelection.DataContext = _chassis;
            PlatformSelection.Tag = chassisConfig;

            _configHost.Children.Clear();
            _configHost.Children.Add(chassisConfig);

            // The header text is changed only for an empty module list.
            if (_chassis.Modules.Count == 0)
            {
                _lblModulesHeader.Content = @"No Modules";
            }
            else
            {
                _chassis.Modules.ForEach(module =>
                {
                    if (module is ModuleHPC moduleHPC)
                    {
                        var moduleConfig = new ModuleConfig(moduleHPC);
                        // Each module panel collects ID, general settings, optional enabled units,
                        // calibration and, on HPC40, calibration dates.
                        moduleConfig.ModuleIDPanel.Children.Add(new ModuleIDControl(moduleHPC));
                        moduleConfig.GeneralSettings.Children.Add(new GeneralSettings(_chassis, moduleHPC));

                        var calibration = new CalibrationData(moduleHPC);
                        // The enabled-units panel is added only for pressure modules.
                        if (moduleHPC.Type.Equals(ModuleBase.ModuleTypes.Pressure))
                        {
                            moduleConfig.EnabledUnitsPanel.Children.Add(new EnabledUnits(moduleHPC));
                        }
                        moduleConfig.CalibrationDataPanel.Children.Add(calibration);

                        //add dates text box
                        if (_chassis is ChassisHPC40)
                            moduleConfig.CalibrationDataPanel.Children.Add(new CalibrationDatesData(moduleHPC));

                        // Creating by runtime type needs a public parameterless constructor; if
                        // the instance is not a Control, the module is silently left out.
                        if (Activator.CreateInstance(PlatformSelection.GetType()) is Control c)
                        {
                            c.DataContext = module;
                            c.Style = (Style)Resources["ModuleLook"];
                            c.Tag = moduleConfig;

                            ModuleStack.Children.Add(c);
                        }
                    }
                });
            }

            // Other chassis leave the external module header and stack as the XAML defines them.
            if (_chassis is ChassisHPC50 chassis50)
            {
                UpdateRemoteModules(chassis50);
            }

            DockPanel.SetDock(chassisConfig, Dock.Left);
        }

        private void UpdateRemoteModules(ChassisHPC50 chassis)
        {
            // Hidden keeps the header's layout space even when there are no remote modules.
            _lblExternalModuleHeader.Visibility = chassis.ConnectedRemoteModules.Count > 0 ? Visibility.Visible : Visibility.Hidden;

            // Clearing first makes a repeated call replace the selectors instead of appending
            // duplicates.
            ExternalModuleStack.Children.Clear();
            foreach (RemoteModuleBase moduleRemote in chassis.ConnectedRemoteModules)
            {
                var c = Activator.CreateInstance(PlatformSelection.GetType()) as Control;
                if (c != null)
                {
                    c.DataContext = moduleRemote;
                    // Unlike local modules, each remote panel is a single RemoteModuleConfig built
                    // from the chassis and module.
                    c.Tag = new RemoteModuleConfig(chassis, moduleRemote);
                    c.Style = (Style)Resources["ModuleLook"];

                    ExternalModuleStack.Children.Add(c);
                }
            }
        }

        /// <summary>
        /// Shows the panel carried in the sender's Tag; any sender without a UIElement Tag is
        /// ignored and the current panel stays.
        /// </summary>
        private void _btnConfig_Checked(object sender, RoutedEventArgs e)
        {
            var c = sender as Control;
            if (c != null)
            {
                if (c.Tag != null && c.Tag is UIElement)
                {
                    _configHost.Children.Clear();
                    _configHost.Children.Add(c.Tag as UIElement);
                }
            }
        }
    }
}
