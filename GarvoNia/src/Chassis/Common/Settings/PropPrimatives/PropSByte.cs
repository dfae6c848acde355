/*
 * Holds an sbyte, from -128 to 127. A byte or an int is refused even when its value fits.
 * IsChanged unboxes and compares by value.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropSByte : PropObject
    {
        public PropSByte() { }
        public PropSByte(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is SByte))
            {
                throw new PropValidatorException(typeof(SByte), value.GetType(), this.Name);
            }
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((SByte)InitialValue == (SByte)CurrentValue) ? false : true;
            }
        }
    }
}
