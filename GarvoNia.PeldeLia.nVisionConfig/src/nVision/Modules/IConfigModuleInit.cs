/*
 * Contract for initializing something from a single module and a firmware manager, reporting the
 * outcome as a bool.
 */
using GarvoNia.Modules.nVisionModules;

using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.Util;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules {
  interface IConfigModuleInit {
    bool Init(ModulenVision module, GarvoNia.Chassis.Common.Util.FirmwareManager firmwareManager);
  }
}
