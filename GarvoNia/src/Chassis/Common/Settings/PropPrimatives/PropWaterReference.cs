/*
 * Holds a WaterReference property value and rejects any other type with PropValidatorException.
 * Both change checks return false until initialized and then compare the initial or last-written
 * value with the current one through WaterReference's Equals.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropWaterReference : PropObject
    {
        public PropWaterReference()
        {
        }

        public PropWaterReference(string name, bool readOnly)
            : base(name, readOnly)
        {
        }

        protected override void Validator(object value)
        {
            if (!(value is GarvoNia.Common.WaterReference))
                throw new PropValidatorException(typeof(GarvoNia.Common.WaterReference), value.GetType(), this.Name);
        }

        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) return false;
                return !InitialValue.Equals(CurrentValue);
            }
        }

        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) return false;
                return !LastWrittenValue.Equals(CurrentValue);
            }
        }
    }
}
