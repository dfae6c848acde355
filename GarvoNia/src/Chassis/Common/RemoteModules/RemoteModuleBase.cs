/*
 * Base for remote modules whose settings live in an XML file. LoadModule deserializes the file,
 * picks the subclass from the model prefix, and copies the shared values into PropBag-backed
 * properties. It also records the file's directory. After edits, HasChanges and ClearChanges use
 * the bag's list of values changed since last written. WriteChanges turns each changed value into
 * an element through the overridable GetElementFromProp and saves them to a randomly named file in
 * that same directory. Subclasses add their own keys by overriding GetElementFromProp and falling
 * back to this one.
 */
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Common;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace GarvoNia.Chassis.Common.RemoteModules
{
    public abstract class RemoteModuleBase
    {
        #region Constants
        public const string PropKeyBaseUnit = "PropKeyBaseUnit";
        public const string PropKeyBaseUnitPrecision = "PropKeyBaseUnitPrecision";
        public const string PropKeyCalDate = "PropKeyCalDate";
        public const string PropKeyCalDueDate = "PropKeyCalDueDate";
        public const string PropKeyCalWarning = "PropKeyCalWarning";
        public const string PropKeyFirmwareVersion = "PropKeyFirmwareVersion";
        public const string PropKeyMaxDisplayResolution = "PropKeyMaxDisplayResolution";
        public const string PropKeyModelAndPosition = "PropKeyModelNameAndPosition";
        public const string PropKeyOffset = "PropKeyOffset";
        public const string PropKeySerialNumber = "PropKeySerialNumber";
        public const string PropKeySpan = "PropKeySpan";
        #endregion Constants

        #region Public Properties
        public abstract Image Image { get; }
        public abstract string Model { get; }
        #endregion Public Properties

        #region Public Static Methods
        /// <summary>
        /// Returns null instead of throwing: for an unknown model, a missing or malformed file, or
        /// any parse failure such as a non-numeric user-unit Resolution. Each case is logged.
        /// </summary>
        public static RemoteModuleBase LoadModule(FileInfo xmlFile)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(RemoteModule));
            try
            {
                RemoteModuleBase retVal = null;
                RemoteModule remoteModule;
                using (XmlReader reader = XmlReader.Create(xmlFile.FullName))
                {
                    remoteModule = (RemoteModule)serializer.Deserialize(reader);
                }
                // The model is tested by prefix because it may carry a trailing position digit,
                // for example "APMi3".
                if (remoteModule.Model.StartsWith("APMi"))
                {
                    int val;
                    retVal = new RemoteModuleAPMi()
                    {
                        OverPressureCount = (int.TryParse(remoteModule.OverpressureCount, out val)) ? val : 0
                    };
                    // The XML's AvailableUnits string becomes the typed EnabledUnits list; tokens
                    // that fail to parse are dropped by ParseEnabledUnits.
                    if (remoteModule.AvailableUnits != null)
                        ((RemoteModuleAPMi)retVal).EnabledUnits = ParseEnabledUnits(remoteModule.AvailableUnits);
                    // The loaded user unit always gets the PSI bitmask and base unit and an empty
                    // name; only slope, offset and resolution come from the file.
                    if (remoteModule.UserDefinedUnit != null)
                        ((RemoteModuleAPMi)retVal).UserUnit = new UserUnit((uint)Unit.Bitmask.PSI, "", Unit.Units.PSI, (float)remoteModule.UserDefinedUnit.Slope,
                            (float)remoteModule.UserDefinedUnit.Offset, byte.Parse(remoteModule.UserDefinedUnit.Resolution));
                }
                else if (remoteModule.Model.StartsWith("ATMi"))
                {
                    retVal = new RemoteModuleATMi();
                }
                else
                {
                    Log.Error("Tried to parse module with unsupported type " + remoteModule.Model);
                    return null;
                }
                // These shared values are set after the subclass-specific ones, on whichever
                // subclass was created.
                retVal.BaseUnit = remoteModule.BaseUnit;
                retVal.BaseUnitPrecision = (int.TryParse(remoteModule.BaseUnitPrecision, out int intVal)) ? intVal : 0;
                retVal.CalDate = remoteModule.CalibrationDate;
                retVal.CalDueDate = remoteModule.CalibrationDue;
                retVal.CalWarning = (int.TryParse(remoteModule.CalibrationWarningDays, out intVal)) ? intVal : 0;
                retVal.FirmwareVersion = remoteModule.FirmwareVersion;
                retVal.ModelNameAndPosition = remoteModule.Model;
                // Position is the model's last character read as a digit: "APMi2" gives 2, while
                // "APMi" gives 'i', which fails to parse and yields 0.
                retVal.Position = (int.TryParse(remoteModule.Model.LastOrDefault().ToString(), out intVal)) ? intVal : 0;
                retVal.Offset = (double)remoteModule.Offset;
                retVal.SerialNumber = remoteModule.SerialNumber;
                retVal.Span = (double)remoteModule.Span;
                // WriteChanges saves into this directory; without it, CreateTempModuleName returns
                // null and nothing is written.
                retVal.RemoteModuleDirectoryInfo = xmlFile.Directory;
                return retVal;
            }
            catch (Exception ex)
            {
                // This handler catches every exception from the code above, including
                // deserialization and byte.Parse errors.
                Log.Error("Unable to read from file " + xmlFile.FullName + "\nException occured: " + ex.Message);
                return null;
            }
        }
        #endregion Public Static Methods

        #region Public Methods
        /// <summary>
        /// True when PropBag lists at least one property as changed since it was last written.
        /// </summary>
        public bool HasChanges()
        {
            return PropBag.ChangedPropObjFromLastWritten.Count > 0;
        }

        /// <summary>
        /// Rolls each changed PropObject back to its last-written value; entries in the list that
        /// are not PropObject are left as they are.
        /// </summary>
        public void ClearChanges()
        {
            foreach (PropBase propBase in PropBag.ChangedPropObjFromLastWritten)
            {
                if (propBase is Settings.PropObject propObj)
                    propObj.CurrentValue = propObj.LastWrittenValue;
            }
        }

        /// <summary>
        /// Writes only changed values that GetElementFromProp maps to an element. If none map, it
        /// still saves an empty RemoteModule root. It returns the bare file name, not the full
        /// path, or null when there is no directory to write to.
        /// </summary>
        public string WriteChanges()
        {
            XElement root = new XElement("RemoteModule");

            foreach (PropBase propBase in PropBag.ChangedPropObjFromLastWritten)
            {
                XElement element = GetElementFromProp(propBase.Name);
                if (element != null)
                    root.Add(element);
            }

            FileInfo xmlFile = CreateTempModuleName();
            if (xmlFile != null)
                root.Save(xmlFile.FullName);
            return xmlFile?.Name;
        }

        /// <summary>
        /// Maps a PropBag key to its XML element. Keys not listed, such as BaseUnit, SerialNumber
        /// or FirmwareVersion, return null and are skipped by WriteChanges. Overrides should call
        /// this for keys they do not handle.
        /// </summary>
        protected virtual XElement GetElementFromProp(string propName)
        {
            // en-US makes numbers use '.' as the decimal separator, matching what LoadModule
            // parses back.
            CultureInfo ci = CultureInfo.CreateSpecificCulture("en-US");

            switch (propName)
            {
                case PropKeyCalDate:
                    return new XElement("CalibrationDate", this.CalDate);
                case PropKeyCalDueDate:
                    return new XElement("CalibrationDue", this.CalDueDate);
                case PropKeyCalWarning:
                    return new XElement("CalibrationWarningDays", this.CalWarning.ToString(ci));
                case PropKeyOffset:
                    return new XElement("Offset", this.Offset.ToString(ci));
                case PropKeySpan:
                    return new XElement("Span", this.Span.ToString(ci));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds a fresh name in the module directory from Path.GetRandomFileName, capped at 45
        /// characters before ".xml" is appended; for example "k2p4qz1m.wfx" becomes
        /// "k2p4qz1m.wfx.xml".
        /// </summary>
        private FileInfo CreateTempModuleName()
        {
            if (this.RemoteModuleDirectoryInfo != null)
            {
                var name = Path.GetRandomFileName();
                if (name.Length > 45) name = name.Substring(0, 45);
                return new FileInfo(Path.Combine(RemoteModuleDirectoryInfo.FullName, name + ".xml"));
            }
            return null;
        }
        #endregion Public Methods

        #region Protected Methods
        /// <summary>
        /// Null or empty input returns an empty list. Otherwise each comma-separated token goes to
        /// Unit.FromString untrimmed. A token that throws, such as the empty one left by a trailing
        /// comma or one with a leading space, is logged and skipped, so the result may be shorter
        /// than the token count.
        /// </summary>
        protected static List<Unit> ParseEnabledUnits(string enabled)
        {
            List<Unit> unitList = new List<Unit>();
            if (string.IsNullOrEmpty(enabled))
                return unitList;

            string[] units = enabled.Split(',');
            foreach (string unit in units)
            {
                try
                {
                    var unitType = Unit.FromString(unit);
                    var newUnit = new Unit(unitType);
                    unitList.Add(newUnit);
                }
                catch (Exception) { Log.Warn("Unable to parse unit from string [" + unit + "]"); }
            }
            return unitList;
        }

        /// <summary>
        /// Reverse of ParseEnabledUnits, joining HPC40ConfigName values with commas; an empty list
        /// gives "". A null list makes Select throw ArgumentNullException.
        /// </summary>
        protected static string EncodeEnabledUnits(List<Unit> units)
        {
            return string.Join(",", units.Select(u => u.HPC40ConfigName));
        }
        #endregion Protected Methods

        #region Public Properties
        /// <summary>
        /// String values are read through GetProperty and a PropString cast. Other properties use
        /// GetCurrentValue. An absent key yields string.Empty.
        /// </summary>
        public string BaseUnit
        {
            get
            {
                if (PropBag.Contains(PropKeyBaseUnit))
                    return (string)((PropString)PropBag.GetProperty(PropKeyBaseUnit)).CurrentValue;
                return string.Empty;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropString), PropKeyBaseUnit, false, value); }
        }

        public int BaseUnitPrecision
        {
            get
            {
                if (PropBag.Contains(PropKeyBaseUnitPrecision))
                    return (int)PropBag.GetCurrentValue(PropKeyBaseUnitPrecision);
                return 0;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropInt), PropKeyBaseUnitPrecision, false, value); }
        }

        /// <summary>
        /// With no stored value this returns DateTime.Now, so two reads of an unset date can
        /// differ.
        /// </summary>
        public DateTime CalDate
        {
            get
            {
                if (PropBag.Contains(PropKeyCalDate))
                    return (DateTime)PropBag.GetCurrentValue(PropKeyCalDate);
                return DateTime.Now;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropDateTime), PropKeyCalDate, false, value); }
        }

        public DateTime CalDueDate
        {
            get
            {
                if (PropBag.Contains(PropKeyCalDueDate))
                    return (DateTime)PropBag.GetCurrentValue(PropKeyCalDueDate);
                return DateTime.Now;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropDateTime), PropKeyCalDueDate, false, value); }
        }

        public int CalWarning
        {
            get
            {
                if (PropBag.Contains(PropKeyCalWarning))
                    return (int)PropBag.GetCurrentValue(PropKeyCalWarning);
                return 0;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropInt), PropKeyCalWarning, false, value); }
        }

        public string FirmwareVersion
        {
            get
            {
                if (PropBag.Contains(PropKeyFirmwareVersion))
                    return (string)((PropString)PropBag.GetProperty(PropKeyFirmwareVersion)).CurrentValue;
                return string.Empty;
            }
            // FirmwareVersion, ModelNameAndPosition and SerialNumber pass true as the third
            // argument where the other setters pass false.
            set { PropBag.CreatePropertyOrSetValue(typeof(PropString), PropKeyFirmwareVersion, true, value); }
        }

        public int MaxDisplayResolution
        {
            get
            {
                if (PropBag.Contains(PropKeyMaxDisplayResolution))
                    return (int)PropBag.GetCurrentValue(PropKeyMaxDisplayResolution);
                return 0;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropInt), PropKeyMaxDisplayResolution, false, value); }
        }

        public string ModelNameAndPosition
        {
            get
            {
                if (PropBag.Contains(PropKeyModelAndPosition))
                    return (string)((PropString)PropBag.GetProperty(PropKeyModelAndPosition)).CurrentValue;
                return string.Empty;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropString), PropKeyModelAndPosition, true, value); }
        }

        public double Offset
        {
            get
            {
                if (PropBag.Contains(PropKeyOffset))
                    return (double)PropBag.GetCurrentValue(PropKeyOffset);
                return 0.0;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropDouble), PropKeyOffset, false, value); }
        }

        /// <summary>
        /// Plain auto-property outside PropBag, so it is neither change-tracked nor written; only
        /// LoadModule can set it.
        /// </summary>
        public int Position { get; private set; }

        public string SerialNumber
        {
            get
            {
                if (PropBag.Contains(PropKeySerialNumber))
                    return (string)((PropString)PropBag.GetProperty(PropKeySerialNumber)).CurrentValue;
                return string.Empty;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropString), PropKeySerialNumber, true, value); }
        }

        public double Span
        {
            get
            {
                if (PropBag.Contains(PropKeySpan))
                    return (double)PropBag.GetCurrentValue(PropKeySpan);
                return 0.0;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropDouble), PropKeySpan, false, value); }
        }

        /// <summary>
        /// Each module owns its own bag; every PropKey-backed property above reads and writes it.
        /// </summary>
        public PropBag PropBag { get; } = new PropBag(null);
        #endregion Public Properties

        #region Private Members
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        #endregion Private Members

        #region Protected Members
        /// <summary>
        /// Set only by LoadModule here; it stays null for modules created any other way, which
        /// disables WriteChanges output.
        /// </summary>
        protected DirectoryInfo RemoteModuleDirectoryInfo;
        #endregion Protected Members
    }
}
