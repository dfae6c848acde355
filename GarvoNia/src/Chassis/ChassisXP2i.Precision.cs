/*
 * Maps each supported pressure unit to the EE byte that holds its display precision, and reads or
 * edits that byte in the in-memory EE working copy. A precision change therefore reaches the gauge
 * only when the pending EE edits are committed.
 */
using System;
using System.IO.Ports;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Common;
using GarvoNia.Common.Communication;
using static GarvoNia.Common.Unit;
using GarvoNia.Modules;

namespace GarvoNia.Chassis
{
    public partial class ChassisXP2i : ChassisBase
    {
        #region enum
        public enum Prop
        {
            EE,
            SerialNumber,
            Model
        }
        #endregion

        #region prop
        /// <summary>
        /// Reads from _eeChanged, so it returns a pending, uncommitted value if one was set. An
        /// unsupported unit makes GetPrecisionEEOffset throw before the try, so that exception
        /// reaches the caller.
        /// </summary>
        public virtual byte GetPrecision(Unit.Units unit)
        {
            byte result = 0;

            ushort offset = GetPrecisionEEOffset(unit);
            try
            {
                result = this._eeChanged[offset];
            }
            catch
            {
            }

            return result;
        }

        public virtual bool SetPrecision(Unit.Units unit, byte precision)
        {
            bool result = false;

            // Values 0 through 4 are accepted; anything above throws before any buffer is touched.
            if (precision > 4)
            {
                throw new Exception ("precision must be less than 4");
            }

            ushort offset = GetPrecisionEEOffset(unit);

            // Stores the byte in the working copy of slot 0 only; nothing is sent to the gauge
            // until WriteChanges.
            WriteModuleEE(0, offset, precision);
            result = true;

            // Returns true once the value was stored.
            return result;
        }

        private static ushort GetPrecisionEEOffset(Unit.Units unit)
        {
            ushort offset = 0xFFFF;

            switch (unit)
            {
                case Unit.Units.PSI:
                    offset = kEE_PSI_Offset;
                    break;
                // All three inH2O reference temperatures share one precision byte.
                case Unit.Units.inH2O_4C:
                case Unit.Units.inH2O_60F:
                case Unit.Units.inH2O_68F:
                    offset = kEE_inH2O_Offset;
                    break;
                case Unit.Units.inHg:
                    offset = kEE_inHg_Offset;
                    break;
                case Unit.Units.kPa:
                    offset = kEE_kPa_Offset;
                    break;
                case Unit.Units.mmHg:
                    offset = kEE_mmHg_Offset;
                    break;
                case Unit.Units.mmH2O_4C:
                    offset = kEE_mmH2O_Offset;
                    break;
                case Unit.Units.bar:
                    offset = kEE_bar_Offset;
                    break;
                case Unit.Units.mbar:
                    offset = kEE_mbar_Offset;
                    break;
                case Unit.Units.kgfcm2:
                    offset = kEE_kgcm2_Offset;
                    break;
                case Unit.Units.MPa:
                    offset = kEE_MPA_Offset;
                    break;
                // Every other unit throws, so the 0xFFFF start value is never returned.
                default:
                    throw new Exception(string.Format("Unsupported unit {0}", unit.ToString()));
            }

            return offset;
        }
        #endregion
    }
}
