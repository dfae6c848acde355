/*
 * Holds a byte and accepts only a boxed byte, so an int literal such as 10 fails until cast. The
 * checks compare by value: initial 10, then sets of 20 and 10, reports IsChanged false.
 */
namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropByte : PropObject
    {
        public PropByte() { }
        public PropByte(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is byte))
            {
                throw new PropValidatorException(typeof(byte), value.GetType(), this.Name);
            }
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((byte)InitialValue == (byte)CurrentValue) ? false : true;
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((byte)LastWrittenValue == (byte)CurrentValue) ? false : true;
            }
        }
    }
}
