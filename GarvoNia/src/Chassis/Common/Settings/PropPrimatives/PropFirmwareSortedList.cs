/*
 * Holds a SortedList keyed by int with FirmwareManager.FirmwareFileInfo values. The change checks
 * call Equals on the lists, and SortedList does not override it, so only setting a different list
 * instance counts as a change; edits to the stored list do not.
 */
using System;
using System.Collections.Generic;
using GarvoNia.Chassis.Common.Util;

namespace GarvoNia.Chassis.Common.Settings.PropPrimatives
{
    public class PropFirmwareSortedList : PropObject
    {
        public PropFirmwareSortedList() { }
        public PropFirmwareSortedList(string name, bool readOnly) : base(name, readOnly) { }

        protected override void Validator(object value)
        {
            if (!(value is SortedList<int, GarvoNia.Chassis.Common.Util.FirmwareManager.FirmwareFileInfo>))
            {
                throw new PropValidatorException(typeof(SortedList<int, FirmwareManager.FirmwareFileInfo>), value.GetType(), this.Name);
            }
        }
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
