/*
 * Holds a short. An int literal 5 is refused; it must be passed as (short)5, because Validator
 * tests for short and unboxing later needs that exact type.
 */
namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropInt16 : PropObject
    {
        public PropInt16() { }
        public PropInt16(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is short))
                throw new PropValidatorException(typeof(int), value.GetType(), this.Name);
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((short)InitialValue == (short)CurrentValue) ? false : true;
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((short)LastWrittenValue == (short)CurrentValue) ? false : true;
            }
        }
    }
}
