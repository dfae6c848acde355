/*
 * XML-serializable settings records for modules. ModuleSettings holds calibration dates, a message
 * store and the enabled unit names, and the PM, MA20 and BARO types extend it. Each type keeps a
 * parameterless constructor, which XmlSerializer needs. The derived copy constructors pass an
 * existing ModuleSettings to the base, which copies only the four common fields.
 */
using System;
using System.Xml.Serialization;
using GarvoNia.Chassis.Common.Settings;

namespace GarvoNia.Modules.nVisionModules.Settings
{
    [Serializable]
    public class PMSettings : ModuleSettings
    {
        public PMSettings(ModuleSettings mSettings) : base(mSettings) { }
        public PMSettings() { }
        /// <summary>
        /// With IsNullable set, an absent limit is written as an explicit nil element instead of
        /// being left out.
        /// </summary>
        [XmlElement(IsNullable = true)]
        public double? ZeroLimit { get;  set; }

        [XmlElement("UserDefinedUnit")]
        public UserDefinedUnitElement UserDefinedUnit { get; set; }
    }

    [Serializable]
    public class UserDefinedUnitElement
    {
        [XmlElement("UserFactor")]
        public double UserFactor { get; set; }
        [XmlElement("UserOffset")]
        public double UserOffset { get;  set; }
        [XmlElement("Name")]
        public String Name { get;  set; }
        [XmlElement("Resolution")]
        public double Resolution { get;  set; }
        [XmlElement("SourcePressure")]
        public String SourcePressure { get;  set; }
    }



    [Serializable]
    public class MA20Settings : ModuleSettings
    {
        public MA20Settings(ModuleSettings mSettings) : base(mSettings) { }
        public MA20Settings() { }
    }


    [Serializable]
    public class BAROSettings : ModuleSettings
    {
        [XmlElement("EnableAbsoluteMode")]
        public bool EnableAbsoluteMode { get; set; }
        public BAROSettings(ModuleSettings mSettings) : base(mSettings) { }
        public BAROSettings() { }
    }

    [Serializable]
    public class ModuleSettings
    {
        [XmlElement("CalibratedOnDate")]
        public DateTime CalibratedOnDate { get;  set; }

        [XmlElement("CalDueDate")]
        public DateTime CalDueDate { get;  set; }

        [XmlElement("MessageStore")]
        public string MessageStore { get;  set; }

        [XmlElement("EnabledUnits")]
        public String[] EnabledUnits { get; set; }

        public ModuleSettings(ModuleSettings mSettings)
        {
            // The copy is shallow: EnabledUnits shares the source array, so changing its elements
            // through either object shows in both. A null source throws NullReferenceException.
            this.CalibratedOnDate = mSettings.CalibratedOnDate;
            this.CalDueDate = mSettings.CalDueDate;
            this.MessageStore = mSettings.MessageStore;
            this.EnabledUnits = mSettings.EnabledUnits;

        }

        public ModuleSettings() { }
    }
}
