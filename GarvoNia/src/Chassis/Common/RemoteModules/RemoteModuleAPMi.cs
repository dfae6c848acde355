/*
 * Loads and edits the settings of an APMi pressure module. The APMi-only values (filter time,
 * overpressure count, zero limit, enabled units and a user-defined unit) are stored in the PropBag
 * inherited from RemoteModuleBase under this class's PropKey constants, so they share its change
 * tracking. RemoteModuleBase.LoadModule creates this class and fills OverPressureCount,
 * EnabledUnits and UserUnit from the file. GetElementFromProp extends the base serializer so that
 * WriteChanges can also write changed enabled units and the user unit. The UserUnit* properties
 * edit one field of the user unit by replacing the whole object.
 */
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Common;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace GarvoNia.Chassis.Common.RemoteModules
{
    public class RemoteModuleAPMi : RemoteModuleBase
    {
        #region Constants
        public const string PropKeyFilterTime = "PropKeyFilterTime";
        public const string PropKeyOverPressureCount = "PropKeyOverPressureCount";
        public const string PropKeyZeroLimit = "PropKeyZeroLimit";
        public const string PropKeyEnabledUnits = "PropKeyEnabledUnits";
        public const string PropKeyUserUnit = "PropKeyUserUnit";
        #endregion Constants

        #region Public Properties
        public override Image Image
        {
            get { return Properties.Resources.APMi; }
        }

        public override string Model
        {
            get { return "APMi"; }
        }

        /// <summary>
        /// Returns 0.0 until a value has been stored under PropKeyFilterTime. The setter passes the
        /// value to PropBag as a PropDouble. GetElementFromProp has no case for this key, so a
        /// changed filter time is left out of WriteChanges output.
        /// </summary>
        public double FilterTime
        {
            get
            {
                if (PropBag.Contains(PropKeyFilterTime))
                    return (double)PropBag.GetCurrentValue(PropKeyFilterTime);
                return 0.0;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropDouble), PropKeyFilterTime, false, value); }
        }

        /// <summary>
        /// LoadModule sets this from the file's OverpressureCount text and uses 0 when that text is
        /// not an integer. For example, "12" gives 12 and "abc" gives 0.
        /// </summary>
        public int OverPressureCount
        {
            get
            {
                if (PropBag.Contains(PropKeyOverPressureCount))
                    return (int)PropBag.GetCurrentValue(PropKeyOverPressureCount);
                return 0;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropInt), PropKeyOverPressureCount, false, value); }
        }

        public double ZeroLimit
        {
            get
            {
                if (PropBag.Contains(PropKeyZeroLimit))
                    return (double)PropBag.GetCurrentValue(PropKeyZeroLimit);
                return 0.0;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropDouble), PropKeyZeroLimit, false, value); }
        }

        /// <summary>
        /// Returns null, not an empty list, while the key is absent. LoadModule sets it only when
        /// the file has an AvailableUnits value, so callers must handle null.
        /// </summary>
        public List<Unit> EnabledUnits
        {
            get
            {
                if (PropBag.Contains(PropKeyEnabledUnits) == true)
                    return (List<Unit>)PropBag.GetCurrentValue(PropKeyEnabledUnits);
                return null;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropUnitList), PropKeyEnabledUnits, false, value); }
        }

        /// <summary>
        /// Built from Unit.GetAllUnitsOfTypeForHPC40 on every read. It is not stored in PropBag, so
        /// it is never tracked or written; it is the choice set, and EnabledUnits holds the
        /// selection.
        /// </summary>
        public List<Unit> AvailableUnits
        {
            get { return Unit.GetAllUnitsOfTypeForHPC40(Unit.TYPE.PRESSURE); }
        }

        /// <summary>
        /// Null until set. LoadModule sets it only when the file contains a UserDefinedUnit
        /// element, so the UserUnit* members below throw on modules that have none.
        /// </summary>
        public UserUnit UserUnit
        {
            get
            {
                if (PropBag.Contains(PropKeyUserUnit) == true)
                    return (UserUnit)PropBag.GetCurrentValue(PropKeyUserUnit);
                return null;
            }
            set { PropBag.CreatePropertyOrSetValue(typeof(PropUserUnit), PropKeyUserUnit, false, value); }
        }
        #endregion Public Properties

        #region Protected Methods
        /// <summary>
        /// Builds the UserDefinedUnit element that WriteChanges writes for a changed user unit.
        /// UserUnit must be non-null. Slope and Offset are formatted with en-US so the decimal
        /// separator is always '.', whatever the current culture; for example, a slope of 1.5 is
        /// written as "1.5", not "1,5".
        /// </summary>
        protected XElement GetElementForUserUnit()
        {
            CultureInfo ci = CultureInfo.CreateSpecificCulture("en-US");

            XElement retVal = new XElement("UserDefinedUnit");
            retVal.Add(new XElement("Slope", UserUnit.Slope.ToString(ci)));
            retVal.Add(new XElement("Offset", UserUnit.Offset.ToString(ci)));
            retVal.Add(new XElement("Resolution", UserUnit.Resolution));
            return retVal;
        }

        /// <summary>
        /// Adds the APMi keys to the base mapping; every other key, including the base ones, is
        /// handled by the base class.
        /// </summary>
        protected override XElement GetElementFromProp(string propName)
        {
            switch (propName)
            {

                // Writes the element as AvailableUnits, the same name LoadModule reads back into
                // EnabledUnits, holding the comma-joined HPC40 config names.
                case PropKeyEnabledUnits:
                    return new XElement("AvailableUnits", EncodeEnabledUnits(EnabledUnits));
                case PropKeyUserUnit:
                    return GetElementForUserUnit();
                default:
                    return base.GetElementFromProp(propName);
            }
        }
        #endregion Protected Methods

        #region User Defined Unit Properties
        /// <summary>
        /// Every UserUnit* setter requires UserUnit to be set. It copies the other six fields into
        /// a new UserUnit and assigns it through UserUnit, so PropBag sees a whole-object
        /// replacement, and PropUserUnit decides whether that counts as a change.
        /// </summary>
        public float UserUnitSlope
        {
            get { return UserUnit.Slope; }
            set { UserUnit = new UserUnit(UserUnit.BitmaskValue, UserUnit.Name, UserUnit.BaseUnit, value, UserUnit.Offset, UserUnit.Resolution, UserUnit.Absolute); }
        }

        public float UserUnitOffset
        {
            get { return UserUnit.Offset; }
            set { UserUnit = UserUnit = new UserUnit(UserUnit.BitmaskValue, UserUnit.Name, UserUnit.BaseUnit, UserUnit.Slope, value, UserUnit.Resolution, UserUnit.Absolute); }
        }

        public byte UserUnitResolution
        {
            get { return UserUnit.Resolution; }
            set { UserUnit = new UserUnit(UserUnit.BitmaskValue, UserUnit.Name, UserUnit.BaseUnit, UserUnit.Slope, UserUnit.Offset, value, UserUnit.Absolute); }
        }

        public string UserUnitName
        {
            get { return UserUnit.Name; }
            set { UserUnit = new UserUnit(UserUnit.BitmaskValue, value, UserUnit.BaseUnit, UserUnit.Slope, UserUnit.Offset, UserUnit.Resolution, UserUnit.Absolute); }
        }
        #endregion User Defined Unit Properties
    }
}
