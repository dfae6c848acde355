/*
 * Holds a UserUnit property value and validates that the value is a UserUnit. RemoteModuleAPMi's
 * setters store a new UserUnit on every edit, so whether these checks report a change depends on
 * UserUnit.Equals. Before initialization both checks return false.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropUserUnit : PropObject
    {
        public PropUserUnit()
        {
        }

        public PropUserUnit(string name, bool readOnly)
            : base(name, readOnly)
        {
        }

        protected override void Validator(object value)
        {
            if (!(value is GarvoNia.Common.UserUnit))
                throw new PropValidatorException(typeof(GarvoNia.Common.UserUnit), value.GetType(), this.Name);
        }

        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return !(InitialValue.Equals(CurrentValue));
            }
        }

        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return !(LastWrittenValue.Equals(CurrentValue));
            }
        }
    }
}
