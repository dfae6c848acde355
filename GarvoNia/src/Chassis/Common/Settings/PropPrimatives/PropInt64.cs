/*
 * Holds a long. An int 5 is refused and 5L accepted, since Validator tests for Int64 and the
 * change checks unbox to that exact type before comparing.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropInt64 : PropObject
    {
        public PropInt64() { }
        public PropInt64(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is Int64))
                throw new PropValidatorException(typeof(int), value.GetType(), this.Name);
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((Int64)InitialValue == (Int64)CurrentValue) ? false : true;
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((Int64)LastWrittenValue == (Int64)CurrentValue) ? false : true;
            }
        }
    }
}
