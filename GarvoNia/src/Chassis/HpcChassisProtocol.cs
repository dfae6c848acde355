/*
 * Enumerates command identifiers for the chassis, its HID channel, the P1 and P2 modules and Samba
 * mode.
 */
namespace GarvoNia.Chassis
{
    public enum HpcChassisCommandStructure
    {
        /// <summary>
        /// These members count from 0, so their values overlap those of the P1, P2 and Samba enums;
        /// only the enum type tells them apart.
        /// </summary>
        SetAutoOffTimeout,
        SetMessageStore,
    }

    public enum HpcHidCommandStructure
    {
        GetDeviceId = 0x02,

        SetTime = 0x03,

        GetScreenCapture = 0x04,

        Reset = 0x05,

        UpdateActiveConfig = 0x06,

        UpdateUserCalData = 0x07,

        GetValues = 0x0A,

        /// <summary>
        /// The members after FactoryUnlock count on from it, giving 0x03E9 to 0x03EC.
        /// </summary>
        FactoryUnlock = 0x03E8,

        SetCurrentConfiguration,

        SetFactoryDefault,

        SetSambaMode,

        UpdateRemoteModuleFile,

        RemoteModuleFirmwareUpgrade,
    }

    /// <summary>
    /// P1 and P2 have identical members and values.
    /// </summary>
    public enum HpcP1CommandStructure
    {
        SetAvailableUnits,

        SetUserDefinedUnit,

        SetUserCalibrationData,
    }

    public enum HpcP2CommandStructure
    {
        SetAvailableUnits,

        SetUserDefinedUnit,

        SetUserCalibrationData,
    }

    public enum HpcSambaCommandStructure
    {
        Summarize,

        ReadId,

        ResetSambaChassis,

        SetBootFromFlash,

        UpdateFirmware,
    }
}
