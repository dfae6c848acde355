/*
 * Thrown by UpdateFirmware when no SAM-BA mode port is found.
 */
using System;

namespace GarvoNia.Chassis
{
    public class HpcSambaChassisNotFoundException : Exception
    {
        public HpcSambaChassisNotFoundException(string message)
            : base(message)
        {
        }
    }
}
