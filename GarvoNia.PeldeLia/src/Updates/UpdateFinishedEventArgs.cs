/*
 * Carries the update and chassis to UpdateFinished handlers. The remote module constructor also
 * adds the module and a success flag. The chassis-only constructor leaves RemoteModule null and
 * Success false, so on that path Success is false whatever the outcome.
 */
using System;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.RemoteModules;

namespace GarvoNia.PeldeLia.Updates
{
    public class UpdateFinishedEventArgs : EventArgs
    {
        public UpdateFinishedEventArgs(Update update, ChassisBase chassis)
        {
            Update = update;
            Chassis = chassis;
        }

        public UpdateFinishedEventArgs(Update update, ChassisBase chassis, RemoteModuleBase remoteModule, bool success)
        {
            Update = update;
            Chassis = chassis;
            RemoteModule = remoteModule;
            Success = success;
        }

        public RemoteModuleBase RemoteModule { get; }
        public ChassisBase Chassis { get; private set; }
        public Update Update { get; private set; }
        public bool Success { get; }
    }
}
