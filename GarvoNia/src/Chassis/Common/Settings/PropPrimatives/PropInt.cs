/*
 * Holds an int. Boxed long or short values are refused, since only an int passes Validator. With
 * initial 3, sets of 4 and then 3 leave IsChanged false, because the comparison is by value.
 */
namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropInt : PropObject
    {
        public PropInt() { }
        public PropInt(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is int))
            {
                throw new PropValidatorException(typeof(int), value.GetType(), this.Name);
            }
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((int)InitialValue == (int)CurrentValue) ? false : true;
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((int)LastWrittenValue == (int)CurrentValue) ? false : true;
            }
        }
    }
}
