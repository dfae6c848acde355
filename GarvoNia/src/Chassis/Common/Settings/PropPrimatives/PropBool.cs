/*
 * Holds a bool value. Validator accepts only a boxed Boolean, even on the first set, since it
 * replaces the base check. The change checks unbox and compare by value, so setting true, then
 * false, then true again after an initial true reports no change.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropBool : PropObject
    {
        public PropBool() { }
        public PropBool(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is Boolean))
            {
                throw new PropValidatorException(typeof(Boolean), value.GetType(), this.Name);
            }
        }
        public override bool IsChanged
        {
            get
            {
                    if (!IsInitialized) { return false; }
                    return ((bool)InitialValue == (bool)CurrentValue) ? false : true;
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((bool)LastWrittenValue == (bool)CurrentValue) ? false : true;
            }
        }
    }
}
