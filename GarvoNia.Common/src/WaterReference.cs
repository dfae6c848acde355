namespace GarvoNia.Common
{
    /// <summary>
    /// The water temperature a pressure unit in height of water refers to. The values are the
    /// pressure module's own codes for it (ModulePressure EEWaterRef_68F, _60F and _4C).
    /// </summary>
    public enum WaterReference : byte
    {
        Water68F = 0x01,
        Water60F = 0x02,
        Water4C = 0x04
    }
}
