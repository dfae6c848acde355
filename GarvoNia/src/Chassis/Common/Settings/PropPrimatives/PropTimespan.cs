/*
 * Holds a TimeSpan property value, validated by type. The change checks return false before
 * initialization and then compare TimeSpans by duration. For example, 90 seconds against 1.5
 * minutes is the same duration and reports no change.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropTimespan : PropObject
    {
        public PropTimespan()
        {
        }

        public PropTimespan(string name, bool readOnly)
            : base(name, readOnly)
        {
        }

        protected override void Validator(object value)
        {
            if (!(value is System.TimeSpan))
                throw new PropValidatorException(typeof(System.TimeSpan), value.GetType(), this.Name);
        }

        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((System.TimeSpan)InitialValue) != ((System.TimeSpan)CurrentValue);
            }
        }

        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((System.TimeSpan)LastWrittenValue) != ((System.TimeSpan)CurrentValue);
            }
        }
    }
}
