/*
 * Holds a single Unit property value and validates that the value is a Unit. Both change checks
 * return false before initialization and then rely on Unit.Equals, comparing the initial or
 * last-written value with the current one.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropUnit : PropObject
    {
        public PropUnit()
        {
        }

        public PropUnit(string name, bool readOnly)
            : base(name, readOnly)
        {
        }

        protected override void Validator(object value)
        {
            if (!(value is GarvoNia.Common.Unit))
                throw new PropValidatorException(typeof(GarvoNia.Common.Unit), value.GetType(), this.Name);
        }

        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return !(InitialValue.Equals(CurrentValue));
            }
        }

        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return !(LastWrittenValue.Equals(CurrentValue));
            }
        }
    }
}
