/*
 * Holds a Firmware object. The change checks use Firmware.Equals, which compares the full stored
 * version strings, so two separate Firmware objects built from the same string count as unchanged.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropFirmware : PropObject
    {
        public PropFirmware() { }
        public PropFirmware(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is Firmware))
            {
                throw new PropValidatorException(typeof(String), value.GetType(), this.Name);
            }
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return !InitialValue.Equals(CurrentValue);
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return !LastWrittenValue.Equals(CurrentValue);
            }
        }
    }
}
