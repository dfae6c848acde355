/*
 * Holds a float property value. The validator accepts only boxed float, which keeps the unboxing
 * casts in the change checks valid. Both checks return false before initialization and compare
 * with float inequality, so 0f and -0f count as unchanged while NaN against NaN counts as changed.
 */
namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropSingle : PropObject
    {
        public PropSingle()
        {
        }

        public PropSingle(string name, bool readOnly)
            : base(name, readOnly)
        {
        }

        protected override void Validator(object value)
        {
            if (!(value is float))
                throw new PropException(typeof(float), value.GetType(), this.Name);
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                float value = (float)InitialValue;
                return value != (float)CurrentValue;
            }
        }

        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                float value = (float)LastWrittenValue;
                return value != (float)CurrentValue;
            }
        }
    }
}
