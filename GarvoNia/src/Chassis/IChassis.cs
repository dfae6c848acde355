/*
 * Declares a chassis with connection state, firmware version and id, connect and disconnect, and
 * command-based Read and Write.
 */
using System;

namespace GarvoNia.Chassis
{
    public interface IChassis
    {
        #region Properties

        bool Connected { get; }

        Version FirmwareVersion { get; }

        string Id { get; }

        #endregion

        #region Methods

        void Connect();

        void Disconnect();

        IChassisResponse Read(IChassisCommand command);
        void Write(IChassisCommand command);

        #endregion
    }
}
