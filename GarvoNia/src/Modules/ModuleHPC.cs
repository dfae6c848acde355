/*
 * Describes an HPC40-series module whose values are assigned through public properties;
 * ReadSummary, ReadDetails and WriteChanges do nothing and report success. The user-defined unit
 * is one UserUnit entry in the bag, and the slope, offset, resolution and name properties each
 * rebuild and store a whole new UserUnit. FilterTime, MaximumDisplayResolution and ZeroLimit keep
 * their value in a field and mirror it into the bag. SetupAvailableUnits picks the unit list from
 * ModuleType and must run before SetEnabledUnits, because EnabledUnits checks every unit against
 * that list.
 */
using GarvoNia.Common;
using GarvoNia.Chassis.Common.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Chassis.Common;

namespace GarvoNia.Modules
{
    public class ModuleHPC
        : ModuleBase
    {
        public const string PROPKEY_FILTER_TIME = "PROPKEY_FILTER_TIME";
        public const string PROPKEY_MAXIMUM_DISPLAY_RESOLUTION = "PROPKEY_MAXIMUM_DISPLAY_RESOLUTION";
        public const string PROPKEY_USER_UNIT = "PROPKEY_USER_UNIT";
        public const string PROPKEY_ZERO_LIMIT = "PROPKEY_ZERO_LIMIT";


        /// <summary>
        /// These fields are what the getters return; the setters also copy each value into the bag,
        /// so ClearChanges rolls back only the bag copy and leaves these fields as they were.
        /// </summary>
        private double _filterTime;
        private double _zeroLimit;
        private int _maximumDisplayResolution;

        public ModuleHPC(ModuleTypes type)
            : base(type)
        {


        }
        /// <summary>
        /// Returns null, so the base constructor builds this module's PropBag from a null key.
        /// </summary>
        public override string GetPropBagKey
        {
            get { return null; }
        }

        /// <summary>
        /// With a limit of 0, the base Model setter accepts only an empty string.
        /// </summary>
        protected override byte MaxModel
        {
            get { return 0; }
        }

        /// <summary>
        /// Serial numbers of up to 7 characters pass the base SerialNumber check.
        /// </summary>
        protected override byte MaxSerialNumber
        {
            get { return 7; }
        }
        /// <summary>
        /// Free string that drives SetupAvailableUnits; unlike Type it is not kept in the bag.
        /// </summary>
        public string ModuleType { get; set; }

        public string PartNumber { get; set; }
        public string DeviceLabel { get; set; }
        public string BaseUnit { get; set; }
        public int BaseUnitPrecision { get; set; }
        public int OverPressureCount { get; set; }

        public override ProductIDs ProductID
        {
            get { return ProductIDs.HPC40Series; }
        }

        /// <summary>
        /// When nothing is stored, each read builds a new default PSI-based UserUnit with slope 1.0
        /// and offset 0.0; it is not saved until something assigns UserUnit.
        /// </summary>
        public UserUnit UserUnit
        {
            get
            {
                if (PropBag.Contains(PROPKEY_USER_UNIT))
                {
                    return ((UserUnit)PropBag.GetCurrentValue(PROPKEY_USER_UNIT));
                }
                return new UserUnit(0x80000000, "User unit 1", Unit.Units.PSI, 1.0f, 0.0f, 1);
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropUserUnit), PROPKEY_USER_UNIT, false, value);
            }
        }

        public float UserUnitSlope
        {
            get
            {
                return this.UserUnit.Slope;
            }
            set
            {

                // Copies every other field from the current UserUnit into a new one and stores it.
                // When none was stored yet the default's fields are copied, so this first
                // assignment also saves that default.
                UserUnit = new GarvoNia.Common.UserUnit(UserUnit.BitmaskValue, UserUnit.Name, UserUnit.BaseUnit, value, UserUnit.Offset, UserUnit.Resolution, UserUnit.Absolute);
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.UserUnit1Slope, value));
            }
        }

        public float UserUnitOffset
        {
            get
            {
                return this.UserUnit.Offset;
            }
            set
            {
                // Same rebuild as UserUnitSlope, with the offset replaced and Prop.UserUnit1Offset
                // raised.
                UserUnit = UserUnit = new GarvoNia.Common.UserUnit(UserUnit.BitmaskValue, UserUnit.Name, UserUnit.BaseUnit, UserUnit.Slope, value, UserUnit.Resolution, UserUnit.Absolute);
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.UserUnit1Offset, value));
            }
        }

        public byte UserUnitResolution
        {
            get
            {
                return UserUnit.Resolution;
            }
            set
            {
                // Same rebuild with the byte resolution replaced; each of these setters reads
                // UserUnit again for every copied field.
                UserUnit = new GarvoNia.Common.UserUnit(UserUnit.BitmaskValue, UserUnit.Name, UserUnit.BaseUnit, UserUnit.Slope, UserUnit.Offset, value, UserUnit.Absolute);
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.UserUnit1Resolution, value));
            }
        }

        public string UserUnitName
        {
            get
            {
                return UserUnit.Name;
            }
            set
            {
                UserUnit = new GarvoNia.Common.UserUnit(UserUnit.BitmaskValue, value, UserUnit.BaseUnit, UserUnit.Slope, UserUnit.Offset, UserUnit.Resolution, UserUnit.Absolute);
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.UserUnit1Name, value));
            }
        }

        public override string ModelNameAndPosition
        {
            get
            {
                // Returns DeviceLabel alone, ignoring SlotNumber and Model, so no "Lower: " or
                // "Upper: " prefix appears.
                return DeviceLabel;
            }
        }

        public override System.Drawing.Image Image
        {
            get
            {
                return Chassis.Common.Properties.Resources.EmptyModule_48;
            }

        }
        public override bool HasChanges
        {
            get
            {
                return this.PropBag.ChangedPropObjFromLastWritten.Count > 0;
            }
        }

        public FileInfo UserCalibrationData { get; set; }

        public double FilterTime
        {
            get
            {
                return _filterTime;
            }
            set
            {
                // Writes the field first and then the bag as a PropDouble; the getter never reads
                // the bag.
                _filterTime = value;
                this.PropBag.CreatePropertyOrSetValue(typeof(PropDouble), PROPKEY_FILTER_TIME,
                    false, value);
            }
        }

        public int MaximumDisplayResolution
        {
            get
            {
                return _maximumDisplayResolution;
            }
            set
            {
                // Stored in the bag as a PropInt32, alongside the field the getter returns.
                _maximumDisplayResolution = value;
                this.PropBag.CreatePropertyOrSetValue(typeof(PropInt32), PROPKEY_MAXIMUM_DISPLAY_RESOLUTION,
                    false, value);
            }
        }

        public double ZeroLimit
        {
            get
            {
                return _zeroLimit;
            }
            set
            {
                _zeroLimit = value;
                this.PropBag.CreatePropertyOrSetValue(typeof(PropDouble), PROPKEY_ZERO_LIMIT,
                    false, value);
            }
        }
        public override bool ReadDetails()
        {
            //nothing further to read
            return true;
        }

        public override bool ReadSummary()
        {
            //nothing further to read
            return true;
        }

        public override bool WriteChanges()
        {
            //nothing to write
            return true;
        }
       

        /// <summary>
        /// Parses a comma-separated list such as "PSI,BAR" into Unit objects, without trimming
        /// spaces around each piece. Any piece that makes Unit.FromString or the Unit constructor
        /// throw is skipped silently, and null or empty input yields an empty list. The list is
        /// then assigned through EnabledUnits, which drops it whole unless every unit is in
        /// AvailableUnits.
        /// </summary>
        public virtual void SetEnabledUnits(string enabled)
        {
            List<Unit> units = new List<Unit>();
            if (!String.IsNullOrEmpty(enabled))
            {
                string[] enabledUnits = enabled.Split(new char[] { ',' });
                foreach (string s in enabledUnits)
                {
                    try
                    {
                        Unit.Units un = Unit.FromString(s);
                        Unit unitObj = new Unit(un);
                        units.Add(unitObj);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            this.EnabledUnits = units;
        }



        public virtual void SetupAvailableUnits()
        {

            // The string switch is exact and case-sensitive. A null or unlisted ModuleType leaves
            // _availableUnits unchanged, which is empty unless set earlier. Each match replaces
            // the list with a new one, so a read-only view taken before this call keeps showing
            // the old list.
            switch (this.ModuleType)
            {
                case "P1":
                case "P2":
                case "BARO":
                    this._availableUnits = Unit.GetAllUnitsOfTypeForHPC40(Unit.TYPE.PRESSURE);
                    break;
                case "RTD":
                    this._availableUnits = Unit.GetAllUnitsOfTypeForHPC40(Unit.TYPE.TEMP);
                    break;
                case "Voltage":
                case "VoltSense":
                    _availableUnits = Unit.GetAllUnitsOfTypeForHPC40(Unit.TYPE.VOLT);
                    break;
                // ATMi1 and ATMi2 get temperature units, the same as RTD.
                case "ATMi1":
                case "ATMi2":
                    _availableUnits = Unit.GetAllUnitsOfTypeForHPC40(Unit.TYPE.TEMP);
                    break;
                // These module types offer pressure units, the same as P1, P2 and BARO.
                case "APMi1":
                case "APMi2":
                    _availableUnits = Unit.GetAllUnitsOfTypeForHPC40(Unit.TYPE.PRESSURE);
                    break;
                case "CurrentSense":
                case "CurrentSource":
                    this._availableUnits = Unit.GetAllUnitsOfTypeForHPC40(Unit.TYPE.AMPS);
                    break;
            }
        }
    }

}
