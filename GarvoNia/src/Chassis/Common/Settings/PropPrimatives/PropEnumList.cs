/*
 * Holds a list of enum values, checked and compared element by element. Values are stored by
 * reference, so the first set makes initial and current the same list. Editing that list in place
 * is therefore not seen as a change; only setting another list instance is.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropEnumList : PropObject
    {
        public PropEnumList() { }
        public PropEnumList(string name, bool isReadOnly) : base(name, isReadOnly) { }

        protected override void Validator(object value)
        {
            // The element type comes from the generic IEnumerable<T> the value implements, so
            // List<MyEnum>, List<Enum> and MyEnum[] pass, while List<int> fails.
            if (!(value is IList) ||
                (!(value as IList).AsQueryable().ElementType.IsSubclassOf(typeof(Enum)) && (value as IList).AsQueryable().ElementType != typeof(Enum)))
            {
                throw new PropValidatorException(typeof(List<Enum>), value.GetType(), this.Name);
            }
        }

        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                bool result = true;
                // Equal counts lead to a per-index Equals, so a new list [A,B] against an initial
                // [A,B] reports unchanged; a count difference or any mismatch reports changed.
                if ((InitialValue as IList).Count == (CurrentValue as IList).Count)
                {
                    for (int i = 0; i < (InitialValue as IList).Count; i++)
                    {
                        if (!(InitialValue as IList)[i].Equals((CurrentValue as IList)[i]))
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

        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                bool result = true;
                // Same comparison as IsChanged, made against the snapshot taken by
                // SetLastWrittenToCurrent.
                if ((LastWrittenValue as IList).Count == (CurrentValue as IList).Count)
                {
                    for (int i = 0; i < (LastWrittenValue as IList).Count; i++)
                    {
                        if (!(LastWrittenValue as IList)[i].Equals((CurrentValue as IList)[i]))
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
