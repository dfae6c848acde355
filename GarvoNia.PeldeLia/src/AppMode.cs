namespace GarvoNia.PeldeLia
{
    /// <summary>
    /// The state the application is in.
    /// </summary>
    internal enum AppMode
    {
        /// <summary>
        /// States the application can be in.
        /// </summary>
        SelectGauges,
        ConfigChassis,
        FirmwareUpdate,
        Initializing,
        Recovering,
        Error
    }
}
