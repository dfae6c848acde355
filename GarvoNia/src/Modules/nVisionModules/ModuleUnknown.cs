/*
 * Represents a slot whose module type is Unknown and identifies the module through the slot's
 * bootloader rather than its firmware. On a ChassisnVision only, ReadSummary routes the sensor to
 * the PC, starts the bootloader and reads fixed memory blocks. From these it works out the
 * product, a matching broken-module image, the model and the serial number, and its finally block
 * always hands the sensor back to the chassis. The property getters mask these values while the
 * chassis is powered off or its program is corrupt. They report the firmware as corrupt while
 * FirmwareState is Corrupt or NoCode.
 */
using System;
using System.Drawing;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Common;
using NLog;

namespace GarvoNia.Modules.nVisionModules
{
    public class ModuleUnknown : ModulenVision
    {
        #region --- Construction/Destruction/Factory ---

        /// <summary>
        /// Starts as "Scanning..." with the firmware marked Corrupt. ReadSummary later replaces the
        /// model and, for some program-code layouts, sets the state to NoCode.
        /// </summary>
        public ModuleUnknown(byte slotNumber, ChassisBase chassis)
            : base(slotNumber, ModuleTypes.Unknown, chassis)
        {
            _Model = "Scanning...";
            FirmwareState = ModuleFirmwareState.Corrupt;
        }

        #endregion --- Construction/Destruction/Factory ---

        #region --- Variables ---
        /// <summary>
        /// ReadSummary reads memory blocks only after SetPassword accepts this 32-byte value.
        /// </summary>
        byte[] _defaultPassword = new byte[]{0xff, 0xff, 0xff, 0xff,
                                             0xff, 0xff, 0xff, 0xff,
                                             0xff, 0xff, 0xff, 0xff,
                                             0xff, 0xff, 0xff, 0xff,
                                             0xff, 0xff, 0xff, 0xff,
                                             0xff, 0xff, 0xff, 0xff,
                                             0xff, 0xff, 0xff, 0xff,
                                             0xff, 0xff, 0xff, 0xff};
        /// <summary>
        /// These are start values; ReadSummary and the Type setter overwrite them as identification
        /// progresses.
        /// </summary>
        ProductIDs _productID = ProductIDs.UnknownModule;
        Image _image = GarvoNia.Chassis.Common.Properties.Resources.UnknownModule_48;
        #endregion --- Variables ---

        #region --- Public Methods ---

        public override bool ReadSummary()
        {
            // retVal is never set to false, so the method either returns true or lets an exception
            // from the chassis calls propagate after the finally block runs.
            bool retVal = true;
                if (Type != ModuleTypes.Empty)
                {
                    // A fresh property bag and a "?" model are set for every non-empty slot on any
                    // chassis type. The probing below runs only on ChassisnVision.
                    _propBag = new PropBag(GetPropBagKey);
                    _Model = "?";

                    if (be.GetType() == typeof(ChassisnVision))
                    {
                        ChassisnVision chassis = (ChassisnVision)be;
                        bool bslInvoked = false;
                        try
                        {
                            // The sensor is switched to the PC before the bootloader is started.
                            // If the first invoke fails, the slot is reset, given 50 ms and tried
                            // once more.
                            chassis.SensorToPC(SlotNumber);
                            bslInvoked = chassis.InvokeBSL(SlotNumber);
                            if (!bslInvoked)
                            {
                                // Our first attempt at calling the BSL failed.  Reset slot and try again...
                                chassis.ResetBSL(SlotNumber);
                                System.Threading.Thread.Sleep(50);
                                bslInvoked = chassis.InvokeBSL(SlotNumber);
                            }

                            // Nothing is read unless the bootloader started and SetPassword
                            // accepted the value.
                            if (bslInvoked && chassis.SetPassword(SlotNumber, _defaultPassword))
                            {
                                byte[] rx = new byte[128];

                                chassis.TxDataBlock(SlotNumber, 0xf600, ref rx);

                                byte[] tag = new byte[2];

                                // When this two-byte read succeeds, the second byte selects the
                                // product: 0x31 PM, 0x32 RTD, 0x33 MA20 and 0x34 BARO. Any other
                                // byte leaves UnknownModule. When the read fails, _productID keeps
                                // the value it already held.
                                if (chassis.TxDataBlock(SlotNumber, 0xf658, ref tag))
                                {
                                    _productID = ProductIDs.UnknownModule;
                                    switch (tag[1])
                                    {
                                        case 0x31:
                                            _productID = ProductIDs.PMModule;
                                            break;
                                        case 0x32:
                                            _productID = ProductIDs.RTDModule;
                                            break;
                                        case 0x33:
                                            _productID = ProductIDs.MA20Module;
                                            break;
                                        case 0x34:
                                            _productID = ProductIDs.BAROModule;
                                            break;
                                    }
                                }
                                // This fallback reads a program-code header. Bytes 0 and 1 form a
                                // UInt16 code size in machine byte order, byte 2 is an info byte
                                // count, and byte 3 is used only when that count is 5.
                                if (_productID == ProductIDs.UnknownModule)
                                {
                                    // Firmware may be corrupt...  We need to look at the program code to try and identify the module...
                                    tag = new byte[4];
                                    if (chassis.TxDataBlock(SlotNumber, 0xf402, ref tag))
                                    {
                                        UInt16 codeSize = BitConverter.ToUInt16(tag, 0);
                                        byte infoByteCount = tag[2];
                                        // With a count of 4 the size decides. For example, 0x0020
                                        // gives RTD, 0x0100 gives PM, and 0x0200 or more marks the
                                        // slot as having no code.
                                        if (infoByteCount == 0x04)
                                        {
                                            if (codeSize < 0x0030)
                                            {
                                                _productID = ProductIDs.RTDModule;
                                            }
                                            else if (codeSize < 0x0200)
                                            {
                                                _productID = ProductIDs.PMModule;
                                            }
                                            else
                                            {
                                                // Returning here still runs the finally block, so
                                                // the bootloader is reset and the sensor returned to
                                                // the chassis. The image, model block and serial are
                                                // not read.
                                                FirmwareState = ModuleFirmwareState.NoCode;
                                                _productID = ProductIDs.UnknownModule;
                                                _Model = "???";
                                                return retVal;
                                            }
                                        }
                                        else if (infoByteCount == 0x05)
                                        {
                                            // With a count of 5, byte 3 names the product
                                            // directly: 0 PM, 1 RTD, 2 MA20. Other values are
                                            // treated like missing code.
                                            switch (tag[3])
                                            {
                                                case 0x00:
                                                    _productID = ProductIDs.PMModule;
                                                    break;
                                                case 0x01:
                                                    _productID = ProductIDs.RTDModule;
                                                    break;
                                                case 0x02:
                                                    _productID = ProductIDs.MA20Module;
                                                    break;
                                                default:
                                                    FirmwareState = ModuleFirmwareState.NoCode;
                                                    _productID = ProductIDs.UnknownModule;
                                                    _Model = "???";
                                                    return retVal;
                                            }
                                        }
                                        else if (infoByteCount == 0x02 &&
                                                 codeSize == 0x0158)
                                        {
                                            // A count of 2 is accepted only with the exact size
                                            // 0x0158. Any other combination leaves UnknownModule.
                                            _productID = ProductIDs.MA20Module;
                                        }
                                    }
                                }
                                // Identified modules get the broken variant of their image, while
                                // UnknownModule keeps the image it already had.
                                switch (_productID)
                                {
                                    case ProductIDs.RTDModule:
                                        _image = GarvoNia.Chassis.Common.Properties.Resources.RTD100_48_Broken;
                                        break;
                                    case ProductIDs.PMModule:
                                        _image = GarvoNia.Chassis.Common.Properties.Resources.Pressure_48_Broken;
                                        break;
                                    case ProductIDs.MA20Module:
                                        _image = GarvoNia.Chassis.Common.Properties.Resources.MA20_48_Broken;
                                        break;
                                    case ProductIDs.BAROModule:
                                        _image = GarvoNia.Chassis.Common.Properties.Resources.BARO_48_Broken;
                                        break;
                                }

                                // Read serial number and model from bootloader code...
                                if (_productID != ProductIDs.Empty &&
                                    _productID != ProductIDs.UnknownModule &&
                                    _productID != ProductIDs.Invalid)
                                {
                                    // Model and serial come from a 64-byte block: bytes 0 to 19
                                    // for the model and 53 to 62 for the serial. Each is trimmed
                                    // of spaces, line feeds, carriage returns and NULs.
                                    byte[] txbuf = new byte[64];
                                    if (chassis.TxDataBlock(SlotNumber, 0xF60A, ref txbuf))
                                    {
                                        char[] cleanChars = new char[] { '\x20', '\x0A', '\x0D', '\x00' };
                                        _Model = System.Text.Encoding.ASCII.GetString(txbuf, 0, 20).Trim(cleanChars);
                                        _serialNumber = System.Text.Encoding.ASCII.GetString(txbuf, 53, 10).Trim(cleanChars);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Runs on every exit, including the early returns and exceptions. The
                            // bootloader is reset only if it was started, and the sensor always
                            // goes back to the chassis.
                            if (bslInvoked) chassis.ResetBSL(SlotNumber);
                            chassis.SensorToChassis(SlotNumber);
                        }
                    }
                }
            return retVal;
        }
     #endregion --- Public Methods ---

        #region --- Public Properties ---

        /// <summary>
        /// Gets/sets the serial number 
        /// </summary>
        /// <remarks>
        /// This cannot be read without a valid firmware but we need to be able to set it
        /// </remarks>
        public override string SerialNumber
        {
            get
            {
                // Reports "Unknown" while the chassis is powered off or its program is corrupt,
                // and the stored value otherwise.
                if (be.State == ChassisBase.ChassisState.PowerOff ||
                    be.State == ChassisBase.ChassisState.ProgramCorrupt)
                {
                    return "Unknown";
                }
                else
                {
                    return base.SerialNumber;
                }
            }
            internal set
            {
                base.SerialNumber = value;
            }
        }


        /// <summary>
        /// Gets/sets the model name 
        /// </summary>
        /// <remarks>
        /// This cannot be read so we need to be able to set it
        /// </remarks>
        public override string Model
        {
            get
            {
                // Uses the same masking as SerialNumber, so the model found by ReadSummary shows
                // only once the chassis is on and its program intact.
                if (be.State == ChassisBase.ChassisState.PowerOff ||
                    be.State == ChassisBase.ChassisState.ProgramCorrupt)
                {
                    return "Unknown";
                }
                else
                {
                    return base.Model;
                }
            }
            protected set
            {
                base.Model = value;
            }
        }

        /// <summary>
        /// Gets/sets the firmware version
        /// </summary>
        /// <remarks>
        /// This cannot be read without a valid firmware but we need to be able to set it
        /// </remarks>
        public override string FirmwareVersion
        {
            get
            {
                // The chassis state is read once and checked first, so a powered-off chassis shows
                // an empty version rather than "Firmware corrupt". Because the constructor sets
                // Corrupt, the base version appears only after FirmwareState is set to some other
                // value.
                ChassisBase.ChassisState chassisState = be.State;
                if (chassisState == ChassisBase.ChassisState.PowerOff ||
                    chassisState == ChassisBase.ChassisState.ProgramCorrupt)
                {
                    return string.Empty;
                }
                else if (FirmwareState == ModuleFirmwareState.Corrupt ||
                         FirmwareState == ModuleFirmwareState.NoCode)
                {
                    return "Firmware corrupt";
                }
                else
                {
                    return base.FirmwareVersion;
                }
            }
            protected set
            {
                base.FirmwareVersion = value;
            }
        }

        /// <summary>
        /// Reports success without talking to the module.
        /// </summary>
        public override bool ReadDetails()
        {
            return true;
        }

        public override ProductIDs ProductID
        {
            get { return _productID; }
        }
        
        /// <summary>
        /// Gets the module image
        /// </summary>
        public override Image Image
        {
            get
            {
                return _image;
            }
        }

        /// <summary>
        /// Gets/sets the actual module type (internal only)
        /// </summary>
        public override ModuleTypes Type
        {
            get
            {
                return base.Type;
            }
            internal set
            {
                // Setting Empty relabels the slot as "Empty" with the empty-slot image. The
                // product ID is left as it was.
                base.Type = value;
                // If this slot has node module in it then we need to reset all the variables that could have been set during the identification process 
                if (value == ModuleTypes.Empty)
                {
                    _Model = "Empty";
                    _image = GarvoNia.Chassis.Common.Properties.Resources.EmptyModule_48;
                }

            }
        }

        public override bool Enabled
        {
            get { return base.Enabled; }
            set { throw new System.NotSupportedException("ModuleUnknown does not support disabling a module"); }
        }
        #endregion --- Public Properties ---


        /// <summary>
        /// This method and GetZeroOffsetTolerance always throw NotSupportedException.
        /// </summary>
        public override int GetPrecision(Unit.Units unit)
        {
            throw new NotSupportedException("ModuleUnknown does not support a precision");
        }

        public override double GetZeroOffsetTolerance()
        {
            throw new NotSupportedException("ModuleUnknown does not support a zero offset tolerance");
        }
    }
}
