/*
 * Holds a ushort, from 0 to 65535. An int literal must be cast to ushort to pass Validator. The
 * change checks unbox to ushort and compare by value.
 */
namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropUInt16 : PropObject
    {
        public PropUInt16() { }
        public PropUInt16(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is ushort))
                throw new PropValidatorException(typeof(int), value.GetType(), this.Name);
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((ushort)InitialValue == (ushort)CurrentValue) ? false : true;
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((ushort)LastWrittenValue == (ushort)CurrentValue) ? false : true;
            }
        }
    }
}
