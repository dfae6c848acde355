/*
 * Describes the MA20 plus module as an MA20 variant with one extra measurement unit, VDC4.
 * Identification asks the shared nVision check for the slot's module type. The constructor adds
 * VDC4 to the inherited unit list, and the bitmask decoder and precision override handle VDC4
 * alongside the base units.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
 

using GarvoNia;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Properties;
using GarvoNia.Common;
 
namespace GarvoNia.Modules.nVisionModules
{
    public class ModuleMA20Plus : ModuleMA20
    {
        #region STATIC
 
        public static new bool Identify(byte slotNumber, IChassisModular chassis)
        {
            ModuleTypes modType;
            bool retVal = false;
            // Delegates slot probing to the shared nVision identification; a failed probe or any
            // other reported type leaves the result false.
            if (ModulenVision.Identify(slotNumber, chassis, out modType))
            {
                // True only when the slot reports the MA20 plus module type.
                if (ModuleTypes.MA20Plus == modType) retVal = true;
            }
 
            return retVal;
 
 
        }
        #endregion //STATIC

       
 
        #region CONSTRUCTION

       

        public ModuleMA20Plus(Byte slotNumber, ChassisBase chassis)
           : base(slotNumber, ModuleTypes.MA20Plus, chassis)
        {
            // Add Vdc4

            int index = _availableUnits.IndexOf(new Unit(Unit.Units.VDC3, 2));

            _availableUnits.Insert(index + 1, new Unit(Unit.Units.VDC4, 16));

 
        }

        #endregion //CONSTRUCTION

        #region PROPERTIES
        public override Image Image
        {
            get
            {
                return Resources.MA20Plus_48;
            }
        }

        public static string AsString()
        {
            return "MA20+ Module";
        }
        #endregion //PROPERTIES

        #region INTERNAL METHODS

        /// <summary>
        /// Hides the base decoder; units come out in check order, not bit order, so mask 0x13
        /// yields vdc1, VDC3, VDC4.
        /// </summary>
        internal new static List<Unit> GetUnitList(uint dwUnitBitmask)
        {
            List<Unit> aMeasureUnits = new List<Unit>();
            // Some Bitmask Checking
            if ((dwUnitBitmask & 0x00000001) != 0)
            {
                aMeasureUnits.Add(new Unit(Unit.Units.vdc1, 1));
            }

            if ((dwUnitBitmask & 0x00000002) != 0)
            {
                aMeasureUnits.Add(new Unit(Unit.Units.VDC3, 2));
            }
            if ((dwUnitBitmask & 0x00000010) != 0)
            {
                aMeasureUnits.Add(new Unit(Unit.Units.VDC4, 16));
            }       
            if ((dwUnitBitmask & 0x00000004) != 0)
            {
                aMeasureUnits.Add(new Unit(Unit.Units.IDC5, 4));
            }
            if ((dwUnitBitmask & 0x00000008) != 0)
            {
                aMeasureUnits.Add(new Unit(Unit.Units.IDC6, 8));
            }            
            return aMeasureUnits;

        }
        public override int GetPrecision(Unit.Units unit)
        {
            int Ret = 0;

            // VDC4 always reports two decimal places; every other unit uses the base module's
            // precision.
            if (unit == Unit.Units.VDC4)  // special case
            {
                Ret = 2;
                return Ret;

            }
            Ret = base.GetPrecision(unit);

            return Ret;
        }
        #endregion
    }
}
