/*
 * Holds a LeadType value, brought in by the static using.
 */
using static GarvoNia.Modules.nVisionModules.ModuleRTD100;
using System;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropLeadType : PropObject
    {
        public PropLeadType() { }
        public PropLeadType(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            // A failure here throws a plain PropException, not PropValidatorException, so handlers
            // catching only the validator type miss it.
            if (!(value is LeadType))
            {
                throw new PropException(typeof(String), value.GetType(), this.Name);
            }
        }
        /// <summary>
        /// Both change checks call Equals on the boxed values.
        /// </summary>
        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return !InitialValue.Equals(CurrentValue);
            }
        }
        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return !LastWrittenValue.Equals(CurrentValue);
            }
        }
    }
}
