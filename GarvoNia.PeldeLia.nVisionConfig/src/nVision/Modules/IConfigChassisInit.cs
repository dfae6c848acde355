/*
 * Contract for initializing something from a chassis and a firmware manager, reporting the outcome
 * as a bool.
 */
using GarvoNia.Chassis;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules
{
    interface IConfigChassisInit
    {
        bool Init(GarvoNia.Chassis.ChassisnVision chassis, GarvoNia.Chassis.Common.Util.FirmwareManager firmwareManager);
    }
}
