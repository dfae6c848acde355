using System.Windows.Controls;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using System.Windows;
using System.Windows.Markup;
using GarvoNia.Modules;

namespace GarvoNia.PeldeLia
{
    /// <summary>
    /// Which type of gauge we can configure.
    /// </summary>
    public enum GaugeType
    {
        /// <summary>
        /// Gauge families the tool can configure.
        /// </summary>
        Hpc40,
        Nvision,
        Hpc50
    }
}
