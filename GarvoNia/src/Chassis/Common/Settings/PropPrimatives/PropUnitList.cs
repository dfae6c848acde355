/*
 * Holds a List<Unit> property value, such as RemoteModuleAPMi.EnabledUnits. The validator accepts
 * only List<Unit>. The change checks return false before initialization and then compare the lists
 * by count and by position with Unit.Equals.
 */
using GarvoNia.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropUnitList : PropObject
    {
        public PropUnitList()
        {
        }

        public PropUnitList(string name, bool readOnly)
            : base(name, readOnly)
        {
        }

        protected override void Validator(object value)
        {
            if (!(value is List<Unit>))
                throw new PropValidatorException(typeof(List<Unit>), value.GetType(), this.Name);
        }

        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) return false;
                // status starts as "equal" and is cleared on a count mismatch or the first unequal
                // pair; the result is its negation. Order matters: [A, B] against [B, A] reports a
                // change even though the same units are present.
                bool status = true;
                if (((List<Unit>)InitialValue).Count == ((List<Unit>)CurrentValue).Count)
                {
                    for (int i = 0; i < ((List<Unit>)InitialValue).Count; i++)
                    {
                        if (!(((List<Unit>)CurrentValue)[i].Equals(((List<Unit>)InitialValue)[i])))
                        {
                            status = false;
                            break;
                        }
                    }
                }
                else
                    status = false;
                return !status;
            }
        }

        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) return false;
                bool status = true;
                if (((List<Unit>)LastWrittenValue).Count == ((List<Unit>)CurrentValue).Count)
                {
                    for (int i = 0; i < ((List<Unit>)LastWrittenValue).Count; i++)
                    {
                        if (!(((List<Unit>)LastWrittenValue)[i].Equals(((List<Unit>)CurrentValue)[i])))
                        {
                            status = false;
                            break;
                        }
                    }
                }
                else
                    status = false;
                return !status;
            }
        }
    }
}
