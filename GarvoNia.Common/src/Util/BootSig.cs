/*
 * Holds a bootloader and device description as plain settable properties, plus the enums that
 * label them; it has no logic, so each value is whatever the filling code assigns.
 */
using System.Timers;
using System.Windows;

namespace GarvoNia.Common.Util
{
    public class BootSig
    {
        public enum BootloaderType
        {
            eBootloader_UNKNOWN = 0,
            eBootloader_DTG_XP2 = 1,
            eBootloader_XP2iEnhanced = 2,
            eBootloader_M1 = 3,
            eBootloader_MSP430 = 4,
            eBootloader_XP2i_Plus = 5,
        }

        public enum ConnType
        {
            eConn_UNKNOWN = 0,
            eConn_Serial = 1,
            eConn_TCP = 2,
        }

        /// <summary>
        /// Numbers are set explicitly and no member has 4 or 5, so casting those integers gives an
        /// unnamed value whose ToString returns the digits.
        /// </summary>
        public enum DeviceType
        {
            eDevice_UNKNOWN = 0,
            eDevice_DTG = 1,
            eDevice_XP2 = 2,
            eDevice_USN = 3,
            eDevice_XP2_18LF = 6,
            eDevice_XP2i = 7,
            eDevice_XP2i_DD = 8,
            eDevice_M1 = 9,
            eDevice_XP2i_DD_MIL = 10,
            eDevice_PM = 11,
            eDevice_RTD100 = 12,
            eDevice_MA20 = 13,
            eDevice_BARO = 14,
            eDevice_XP2i_Plus = 15,
            eDevice_XP2i_Plus_MIL = 16,
        }

        public enum ExtendedBLInfo
        {
            eExtendedBLInfo_None = 0,
            eExtendedBLInfo_BLVersion = 1,
            eExtendedBLInfo_ProtocolAndBLVersionAndZero = 2,
        }

        /// <summary>
        /// Values run 0 to 20 with no gaps; eStatus_UNKNOWN is 0, the default of an unset field of
        /// this type.
        /// </summary>
        public enum StatusCode
        {
            eStatus_UNKNOWN = 0,
            eStatus_Initializing = 1,
            eStatus_Connecting = 2,
            eStatus_Syncing = 3,
            eStatus_UpdatingBootLoader = 4,
            eStatus_Updating = 5,
            eStatus_Pass = 6,
            eStatus_Fail = 7,
            eStatus_GettingPassword = 8,
            eStatus_StartingBSL = 9,
            eStatus_SettingPassword = 10,
            eStatus_GettingCalData = 11,
            eStatus_ErasingApp = 12,
            eStatus_ErasingChip = 13,
            eStatus_Retrying = 14,
            eStatus_NoUpdateNecessary = 15,
            eStatus_FailedToStopLogging = 16,
            eStatus_CannotUpdateWithData = 17,
            eStatus_FailedToClearErrorLog = 18,
            eStatus_FailedToClearData = 19,
            eStatus_CannotUpdateWhileLogging = 20,
        }

        /// <summary>
        /// ProductSig, Sig and UpgradePath start as null, the int properties start at 0, and each
        /// enum property starts at 0, its UNKNOWN or None member, until assigned.
        /// </summary>
        public string ProductSig { get; set; }
        public string Sig { get; set; }
        public int BLVersion { get; set; }
        public int BLProtocolID { get; set; }
        public DeviceType Device { get; set; }
        public BootloaderType Bootloader { get; set; }
        public ExtendedBLInfo ExtendedInfo { get; set; }
        public string UpgradePath { get; set; }
    }
}
