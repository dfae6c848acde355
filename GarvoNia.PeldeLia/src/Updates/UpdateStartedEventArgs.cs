/*
 * Carries the update and the chassis to UpdateStarted handlers; Chassis is null for PeldeLia
 * updates started without one.
 */
using System;
using GarvoNia.Chassis;

namespace GarvoNia.PeldeLia.Updates
{
    public class UpdateStartedEventArgs : EventArgs
    {
        public UpdateStartedEventArgs(Update update, ChassisBase chassis)
        {
            Update = update;
            Chassis = chassis;
        }

        public ChassisBase Chassis { get; private set; }
        public Update Update { get; private set; }
    }
}
