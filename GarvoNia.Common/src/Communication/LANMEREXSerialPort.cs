/*
 * Serial port whose Open and Close hide the base methods: Open suppresses finalization of the
 * underlying stream, and Close re-registers it before closing and discards any exception.
 */
using System;
using System.IO.Ports;

namespace GarvoNia.Common.Communication
{
    public class LANMEREXSerialPort : SerialPort
    {
        public new void Open()
        {
            base.Open();
            GC.SuppressFinalize(this.BaseStream);     // stop the finilizer...
        }

        public new void Close()
        {
            try
            {
                GC.ReRegisterForFinalize(this.BaseStream);    // restart finalizer queue..
                base.Close();
            }
            catch (Exception)
            {

            }
        }
    }
}
