/*
 * Supplies the ATMi module's image and model name; everything else is inherited from
 * RemoteModuleBase.
 */
using System.Drawing;

namespace GarvoNia.Chassis.Common.RemoteModules
{
    public class RemoteModuleATMi : RemoteModuleBase
    {
        public override Image Image
        {
            get { return Properties.Resources.ATMi; }
        }

        public override string Model
        {
            get { return "ATMi"; }
        }
    }
}
