/*
 * Holds an int array compared element by element. Arrays are stored by reference, so in-place
 * edits to the stored array are not seen as changes; setting a different array is.
 */
namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropIntArray : PropObject
    {
        public PropIntArray() { }
        public PropIntArray(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is int[]))
            {
                throw new PropValidatorException(typeof(int[]), value.GetType(), this.Name);
            }
        }
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                // True while the arrays match: {1,2,3} against {1,2,4} differs at index 2, which
                // sets it false, and the return inverts that to changed; {1,2} against {1,2,3}
                // differs in length. Two empty arrays skip the loop and report unchanged.
                bool result = true;
                if ((InitialValue as int[]).Length == (CurrentValue as int[]).Length)
                {
                    for (int i = 0; i < (InitialValue as int[]).Length; i++)
                    {
                        if ((InitialValue as int[])[i] != (CurrentValue as int[])[i])
                        {
                            result = false;
                            break;
                        }
                    }
                }
                else
                {
                    result = false;
                }
                return (result == true) ? false : true;
            }
        }

        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                // Same walk against the snapshot taken by SetLastWrittenToCurrent.
                bool result = true;
                if ((LastWrittenValue as int[]).Length == (CurrentValue as int[]).Length)
                {
                    for (int i = 0; i < (LastWrittenValue as int[]).Length; i++)
                    {
                        if ((LastWrittenValue as int[])[i] != (CurrentValue as int[])[i])
                        {
                            result = false;
                            break;
                        }
                    }
                }
                else
                {
                    result = false;
                }
                return (result == true) ? false : true;
            }
        }
    }
}
