/*
 * Shows a module's model and serial number, built either from a chassis module or from a remote
 * module. For barometric chassis modules the model label and its caption are hidden but still take
 * layout space, since Hidden keeps their size. Remote modules always show the model.
 */
using System.Windows;
using System.Windows.Controls;
using GarvoNia.Chassis.Common.RemoteModules;
using GarvoNia.Modules;

namespace GarvoNia.PeldeLia.HPCConfig.Config.Modules
{
    public partial class ModuleIDControl : UserControl
    {
        public ModuleIDControl(ModuleHPC module)
        {
            InitializeComponent();

            if (module.Type == ModuleBase.ModuleTypes.BARO)
            {
                _lblModuleLabel.Visibility = Visibility.Hidden;
                _lblModel.Visibility = Visibility.Hidden;
            }
            else
            {
                _lblModel.Content = module.Model;
            }

            _lblSerialNumber.Content = module.SerialNumber;
        }

        public ModuleIDControl(RemoteModuleBase remoteModule)
        {
            InitializeComponent();

            _lblModel.Content = remoteModule.Model;
            _lblSerialNumber.Content = remoteModule.SerialNumber;
        }
    }
}
