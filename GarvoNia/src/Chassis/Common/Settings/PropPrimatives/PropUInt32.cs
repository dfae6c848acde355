/*
 * Holds a uint. An int 7 is refused and 7u accepted, because Validator tests the exact boxed type.
 * The change checks unbox to uint and compare by value.
 */
namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropUInt32 : PropObject
    {
        public PropUInt32() { }
        public PropUInt32(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is uint))
                throw new PropValidatorException(typeof(int), value.GetType(), this.Name);
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((uint)InitialValue == (uint)CurrentValue) ? false : true;
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((uint)LastWrittenValue == (uint)CurrentValue) ? false : true;
            }
        }
    }
}
