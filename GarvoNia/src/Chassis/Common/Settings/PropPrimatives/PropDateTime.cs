/*
 * Holds a DateTime and accepts only that type. The change checks use DateTime ==, which compares
 * ticks alone, so two values with the same ticks but different Kind count as unchanged.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropDateTime : PropObject
    {
        public PropDateTime() { }
        public PropDateTime(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is DateTime))
            {
                throw new PropValidatorException(typeof(DateTime), value.GetType(), this.Name);
            }
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((DateTime)InitialValue == (DateTime)CurrentValue) ? false : true;
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((DateTime)LastWrittenValue == (DateTime)CurrentValue) ? false : true;
            }
        }
    }
}
