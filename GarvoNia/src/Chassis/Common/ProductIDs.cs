/*
 * Numbers products and modules; implicit values run on from Empty at -2, so Invalid is -1, Model30
 * is 0 and HPC50Series is 16.
 */
namespace GarvoNia.Chassis.Common
{
    public enum ProductIDs
    {
        Empty = -2,
        Invalid,
        Model30,
        DTG,
        XP2,
        XP2I_DD,
        XP2I,
        M1,
        XP2I_DD_MIL,
        nVCalFixture,
        nVChassis,
        PMModule,
        RTDModule,
        MA20Module,
        BAROModule,
        APMFixture,
        Atmel_EmbeddedInASC,
        HPC40Series,
        HPC50Series,
        /// <summary>
        /// These explicit values are listed out of numeric order, with 996 placed after 997.
        /// </summary>
        APMZalmerioFixture = 997,
        ZalmerioASC400 = 996,
        /// <summary>
        /// UnknownModule takes this value plus one, so changing 998 shifts UnknownModule and every
        /// member derived from it.
        /// </summary>
        APMZalmerioModule = 998,
        /// <summary>
        /// UnknownModule is 999, the last firmware identifier; PeldeLia is 1000 and
        /// LastSoftware 1999.
        /// </summary>
        UnknownModule,
        LastFirmware = UnknownModule,

        PeldeLia = LastFirmware + 1,
        LastSoftware = LastFirmware + 1000
    }
}
