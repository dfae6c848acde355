/*
 * Event data holding one read-only chassis reference, set once in the constructor; the gauge
 * screen forwards it unchanged when a gauge is selected.
 */
namespace GarvoNia.PeldeLia
{
    using System;

    using GarvoNia.Chassis;

    public class SelectGaugeEventArgs : EventArgs
    {
        private readonly ChassisBase _chassis;

        public SelectGaugeEventArgs(ChassisBase chassis)
        {
            _chassis = chassis;
        }

        public ChassisBase Chassis
        {
            get
            {
                return _chassis;
            }
        }
    }
}
