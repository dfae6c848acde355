/*
 * Holds a string array property value and validates that the value is a string[]. Both change
 * checks return false before initialization and then share AreChanged, which compares the arrays
 * by content rather than by reference.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    [Serializable]
    public class PropStringArray : PropObject
    {
        public PropStringArray()
        {
        }

        public PropStringArray(string name, bool readOnly)
            : base(name, readOnly)
        {
        }

        protected override void Validator(object value)
        {
            if (!(value is string[]))
                throw new PropValidatorException(typeof(string[]), value.GetType(), this.Name);
        }

        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                string[] value1 = (string[])InitialValue;
                string[] value2 = (string[])CurrentValue;
                return AreChanged(value1, value2);
            }
        }

        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                string[] value1 = (string[])LastWrittenValue;
                string[] value2 = (string[])CurrentValue;
                return AreChanged(value1, value2);
            }
        }

        /// <summary>
        /// A length mismatch is a change straight away. Otherwise elements are compared in order
        /// with ordinal string inequality, and the loop stops at the first difference. For example,
        /// ["a","b"] against ["a","c"] is a change found at index 1, and ["a","b"] against a new
        /// ["a","b"] is not a change.
        /// </summary>
        private bool AreChanged(string[] array1, string[] array2)
        {
            bool retVal = false;
            if (!IsInitialized)
                retVal = false;
            else if (array1.Length != array2.Length)     
                retVal = true;
            else
                for (int i = 0; i < array1.Length; i++)
                {
                    if (array1[i] != array2[i])
                    {
                        retVal = true;
                        break;
                    }
                }
            return retVal;
        }
    }
}
