/*
 * Holds a float. Only a boxed float passes, so a double 1.0 is refused until written as 1.0f. The
 * checks compare with float ==, an exact comparison with no tolerance, after unboxing.
 */
namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropFloat : PropObject
    {
        public PropFloat() { }
        public PropFloat(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is float))
            {
                throw new PropValidatorException(typeof(float), value.GetType(), this.Name);
            }
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((float)InitialValue == (float)CurrentValue) ? false : true;
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((float)LastWrittenValue == (float)CurrentValue) ? false : true;
            }
        }
    }
}
