/*
 * Holds an enum value of any enum type. The change checks use Equals on the boxed values, which
 * requires both the same enum type and the same value, so members of two enum types with equal
 * numbers differ.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropEnum : PropObject
    {
        public PropEnum() { }
        public PropEnum(string name, bool isReadOnly) : base(name, isReadOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is Enum))
            {
                throw new PropValidatorException(typeof(Enum), value.GetType(), this.Name);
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
