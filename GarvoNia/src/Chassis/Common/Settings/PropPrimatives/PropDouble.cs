/*
 * Holds a double. Only a boxed Double passes Validator, so an int 5 is refused and 5.0 is
 * accepted. The checks use double ==, under which NaN never equals itself, so a NaN current value
 * always reports changed.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropDouble : PropObject
    {
        public PropDouble() { }
        public PropDouble(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is Double))
            {
                throw new PropValidatorException(typeof(Double), value.GetType(), this.Name);
            }
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((double)InitialValue == (double)CurrentValue) ? false : true;
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((double)LastWrittenValue == (double)CurrentValue) ? false : true;
            }
        }
    }
}
