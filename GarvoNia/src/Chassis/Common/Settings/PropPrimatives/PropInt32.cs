/*
 * Holds an Int32, the same type as int, so it accepts exactly what an int property accepts. The
 * change checks unbox both sides and compare by value.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropInt32 : PropObject
    {
        public PropInt32() { }
        public PropInt32(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is Int32))
                throw new PropValidatorException(typeof(int), value.GetType(), this.Name);
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((Int32)InitialValue == (Int32)CurrentValue) ? false : true;
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((Int32)LastWrittenValue == (Int32)CurrentValue) ? false : true;
            }
        }
    }
}
