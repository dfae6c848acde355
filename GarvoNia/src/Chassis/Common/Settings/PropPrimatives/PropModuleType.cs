/*
 * Holds a ModuleBase.ModuleTypes value and accepts nothing else. Both change checks cast the
 * stored objects back to ModuleBase.ModuleTypes and compare them with ==, so separately boxed
 * equal values count as unchanged.
 */
using GarvoNia.Modules;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropModuleType : PropObject
    {
        public PropModuleType() { }
        public PropModuleType(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is ModuleBase.ModuleTypes))
            {
                throw new PropValidatorException(typeof(ModuleBase.ModuleTypes), value.GetType(), this.Name);
            }
        }

        public override bool IsChanged
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((ModuleBase.ModuleTypes)InitialValue == (ModuleBase.ModuleTypes)CurrentValue) ? false : true;
            }
        }

        public override bool IsChangedFromLastWritten
        {
            get
            {
                if (!IsInitialized) { return false; }
                return ((ModuleBase.ModuleTypes)LastWrittenValue == (ModuleBase.ModuleTypes)CurrentValue) ? false : true;
            }
        }
    }
}
