/*
 * Holds a string property value, validated to be a string and reported with PropValidatorException
 * otherwise. Both change checks return false before initialization and then compare with string
 * inequality, which is ordinal and case-sensitive: "abc" against "ABC" is a change, and two nulls
 * are not.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    [Serializable]
    public class PropString : PropObject
    {
        public PropString()
        {
        }

        public PropString(string name, bool readOnly)
            : base(name, readOnly)
        {
        }

        protected override void Validator(object value)
        {
            if (!(value is string))
                throw new PropValidatorException(typeof(string), value.GetType(), this.Name);
        }

        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                string value = (string)InitialValue;
                return value != (string)CurrentValue;
            }
        }

        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                string value = (string)LastWrittenValue;
                return value != (string)CurrentValue;
            }
        }
    }
}
