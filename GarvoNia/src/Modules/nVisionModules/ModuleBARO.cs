/*
 * Represents a barometric pressure module built on ModulePressure. Identify recognises it on two
 * chassis types. On ChassisnVision it reads the slot's module-type byte through the ModulePressure
 * command strings; on ChassisCalFixture it compares a trimmed reply with a fixed string. The
 * constructor trims the inherited unit list and makes hPa the default. EnabledUnits, precision and
 * settings are then specialised for this module, with precision looked up in a static table that
 * every instance shares.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using ReflectX = System.Reflection;
using GarvoNia.Modules.nVisionModules.Settings;


namespace GarvoNia.Modules.nVisionModules
{
    public class ModuleBARO : ModulePressure
    {
        public static bool Identify(byte slotNumber, IChassisModular chassis)
        {
            bool    bIdentify   =   false;
            ModuleTypes   moduleTypeActual    =   ModuleTypes.Empty;

            if (chassis.GetType() == typeof(ChassisnVision))
            {
                // The raw byte for this slot is cast straight to ModuleTypes, so any byte other
                // than the BARO value leaves bIdentify false.
                moduleTypeActual = (ModuleTypes)chassis.ReadByte(ModulePressure.kstrModuleCommand + string.Format(ModulePressure.kstrReadModuleTypeFormat, slotNumber), 0);
            }
            else if (chassis.GetType() == typeof(ChassisCalFixture))
            {
                string sss = chassis.ReadString(ModulePressure.kstrCalFixtureReadModuleType, "");
                if (sss.Trim() == "$d@")
                {
                    moduleTypeActual = ModuleTypes.BARO;
                }
            }
            if (ModuleTypes.BARO == moduleTypeActual)
            {
                bIdentify = true;
            }
            return bIdentify;
        }

        /// <summary>
        /// Backing list for EnabledUnits, filled lazily on first read.
        /// </summary>
        private List<Unit> _baroEnabledUnits = new List<Unit>();
        public ModuleBARO(byte slotNumber, ChassisBase chassis)
            : base(slotNumber, chassis)
        {
            _type = ModuleTypes.BARO;
            // Walks backwards so that RemoveAt does not shift an unvisited element into the
            // current index, and every mBar entry is removed, not just the first.
            for (int i = _availableUnits.Count - 1; i >= 0; i--)
            {
                if (_availableUnits[i].Value == Unit.Units.mBar)
                {
                    _availableUnits.RemoveAt(i);
                }
            }
            _defaultUnit = new Unit(Unit.Units.hPa, 1024);

        }
        public override List<Unit> EnabledUnits
        {
            get
            {
                // An empty list is refilled with the same four units. The getter hands out this
                // same list, so a caller that clears it sees it refilled on the next read, and the
                // setter ignores any assigned list.
                if (_baroEnabledUnits.Count == 0)
                {
                    _baroEnabledUnits.Add(new Unit(Unit.Units.mmHg));
                    _baroEnabledUnits.Add(new Unit(Unit.Units.hPa));
                    _baroEnabledUnits.Add(new Unit(Unit.Units.PSIA));
                    _baroEnabledUnits.Add(new Unit(Unit.Units.InHgA));
                }
                return _baroEnabledUnits;
            }
            set
            {
            }
        }
        public static new string AsString()
        {
            return "BARO Module";
        }
        public override bool WriteChanges()
        {
            base.WriteChanges();
            // Each changed property is only logged as unknown here and nothing module-specific is
            // sent. The result reports whether the base write left any change pending.
            foreach (PropObject propObj in PropBag.ChangedPropObjFromLastWritten)
            {
                try
                {
                    var sss = propObj.Name;

                    Trace.TraceWarning(ReflectX.MethodBase.GetCurrentMethod().Name + "-Unknown changed property type");
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ReflectX.MethodBase.GetCurrentMethod().Name + "-" + ex.Message);
                }
            }
            return !HasChanges;
        }
        public override ProductIDs ProductID
        {
            get { return ProductIDs.BAROModule; }
        }
        public override System.Drawing.Image Image
        {
            get
            {
                return GarvoNia.Chassis.Common.Properties.Resources.BARO_48;
            }
        }
        public override bool Enabled
        {
            get
            {
                return base.Enabled;
            }
            set
            {

                // Updates the field and raises the change notification. Unlike the MA20 and MSA
                // modules, assignment is accepted rather than thrown on.
                _enabled = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.ModuleEnabled, value));

            }
        }
        /// <summary>
        /// Static, so the table is built once and shared by all BARO modules. GetPrecision reads it
        /// but does not build it.
        /// </summary>
        private static Hashtable s_htBAROPrecision = null;
        protected override void InitPrecision()
        {
            if (s_htBAROPrecision == null)
            {
                s_htBAROPrecision = new Hashtable();
                s_htBAROPrecision.Add(Unit.Units.mmHg, 3);
                s_htBAROPrecision.Add(Unit.Units.mmHgA, 4);
                s_htBAROPrecision.Add(Unit.Units.PSIA, 3);
                s_htBAROPrecision.Add(Unit.Units.PSIG, 2);
                s_htBAROPrecision.Add(Unit.Units.mBarA, 2);
                s_htBAROPrecision.Add(Unit.Units.PA, 2);
                s_htBAROPrecision.Add(Unit.Units.InHgA, 2);
                s_htBAROPrecision.Add(Unit.Units.InHg, 0);
                s_htBAROPrecision.Add(Unit.Units.InWC, 2);
                s_htBAROPrecision.Add(Unit.Units.kPa, 4);
                s_htBAROPrecision.Add(Unit.Units.hPa, 1);
                s_htBAROPrecision.Add(Unit.Units.Torr, 0);
            }
        }

        /// <summary>
        /// Relies on InitPrecision having filled the table and on unit being one of its twelve
        /// keys; for example hPa gives 1 and kPa gives 4. A unit missing from the table, such as
        /// mBar, makes the unboxing cast throw NullReferenceException. Any model other than BARO,
        /// compared case-insensitively through ToUpper, gets 0.
        /// </summary>
        public override int GetPrecision(Unit.Units unit)
        {
            int precision = 0;
            string sModel = this.Model.ToUpper();
            if (sModel == "BARO")
            {
                precision = (int)s_htBAROPrecision[unit];
            }
            return precision;
        }


        public override ModuleSettings GetModuleSettings()
        {
            // Starts from the base settings and adds the absolute-mode flag taken from
            // UserUnitAbsolute.
            BAROSettings settings = new BAROSettings(base.GetModuleSettings())
            {
                EnableAbsoluteMode = this.UserUnitAbsolute
            };

            return settings;
        }
    }
}
