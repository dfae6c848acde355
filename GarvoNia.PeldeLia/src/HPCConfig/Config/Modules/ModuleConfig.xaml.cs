/*
 * Hosts the configuration view for one HPC module, keeping a reference to it and stretching to
 * fill the space its parent gives it.
 */
using System.Windows;
using System.Windows.Controls;
using GarvoNia.Chassis;
using GarvoNia.Modules;

namespace GarvoNia.PeldeLia.HPCConfig.Config.Modules
{
    public partial class ModuleConfig : UserControl
    {
        private readonly ModuleHPC _module;

        public ModuleConfig(ModuleHPC module)
        {
            _module = module;
            InitializeComponent();
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
        }
    }
}
