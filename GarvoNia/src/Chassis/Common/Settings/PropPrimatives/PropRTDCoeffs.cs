/*
 * Holds an RTD100 coefficient set as a tracked property value. The validator accepts only
 * ModuleRTD100.RTDCoeffs and throws PropException naming the expected and actual types otherwise.
 * Both change checks return false before initialization and then compare through the stored
 * object's Equals, so they follow whatever equality RTDCoeffs defines.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropRTDCoeffs : PropObject
    {
        public PropRTDCoeffs()
        {
        }

        public PropRTDCoeffs(string name, bool readOnly)
            : base(name, readOnly)
        {
        }

        protected override void Validator(object value)
        {
            if (!(value is Modules.nVisionModules.ModuleRTD100.RTDCoeffs))
                throw new PropException(typeof(Modules.nVisionModules.ModuleRTD100.RTDCoeffs), value.GetType(), this.Name);
        }

        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) return false;
                return !InitialValue.Equals(CurrentValue);
            }
        }

        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) return false;
                return !LastWrittenValue.Equals(CurrentValue);
            }
        }
    }
}
