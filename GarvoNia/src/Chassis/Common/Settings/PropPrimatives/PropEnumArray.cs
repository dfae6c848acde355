/*
 * Holds an Enum[] array object. A MyEnum[] is not an Enum[] because array covariance skips
 * value-type elements.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropEnumArray : PropObject
    {
        public PropEnumArray() { }
        public PropEnumArray(string name, bool isReadOnly) : base(name, isReadOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is Enum[]))
            {
                throw new PropValidatorException(typeof(Enum[]), value.GetType(), this.Name);
            }
        }

        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                // True while the arrays look equal: initial {A,B} against current {A,C} fails at
                // index 1, setting it false, and the return inverts it to report changed; a
                // different length also reports changed.
                bool result = true;
                if ((InitialValue as Enum[]).Length == (CurrentValue as Enum[]).Length)
                {
                    for (int i = 0; i < (InitialValue as Enum[]).Length; i++)
                    {
                        if (!(InitialValue as Enum[])[i].Equals((CurrentValue as Enum[])[i]))
                        {
                            result = false;
                            break;
                        }
                    }
                }
                else
                {
                    result = false;
                }
                return (result == true) ? false : true;
            }
        }
    }
}
