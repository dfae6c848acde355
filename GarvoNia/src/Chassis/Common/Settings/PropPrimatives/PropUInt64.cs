/*
 * Holds a ulong. An int or a long is refused even when positive; it must be boxed as ulong, such
 * as 7UL. The change checks unbox to ulong and compare by value.
 */
namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropUInt64 : PropObject
    {
        public PropUInt64() { }
        public PropUInt64(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is ulong))
                throw new PropValidatorException(typeof(int), value.GetType(), this.Name);
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((ulong)InitialValue == (ulong)CurrentValue) ? false : true;
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((ulong)LastWrittenValue == (ulong)CurrentValue) ? false : true;
            }
        }
    }
}
