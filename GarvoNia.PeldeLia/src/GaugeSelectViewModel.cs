/*
 * Plain property bag describing one gauge in a selection list; it has no change notification, so
 * later property changes aren't announced to bindings.
 */
using GarvoNia.Chassis;
using Humanizer;
using System.Windows.Media.Imaging;

namespace GarvoNia.PeldeLia
{
    public class GaugeSelectViewModel
    {
        /// <summary>
        /// Holds the chassis object itself, not a numeric identifier.
        /// </summary>
        public ChassisBase GaugeId { get; set; }

        public BitmapImage GaugeImage { get; set; }

        public GaugeType GaugeType { get; set; }

        public string GaugeLabel { get; set; }

        public bool IsBaroEnabled { get; set; }

        public bool IsBaroInstalled { get; set; }

        public string LowerModuleModel { get; set; }

        public string SerialNumber { get; set; }

        public string UpperModuleModel { get; set; }
    }
}
