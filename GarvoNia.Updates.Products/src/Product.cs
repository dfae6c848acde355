/*
 * Holds a fixed set of product name strings as static read-only properties, so callers use one
 * member for each name.
 */
namespace GarvoNia.Updates.Products
{
    /// <summary>
    /// The static class has no instances or state, and each getter returns the same literal on
    /// every read.
    /// </summary>
    public static class Product
    {
        public static string ApmChassis => "APM Chassis";
        public static string AFM => "AFM";
        public static string APMi => "APMi";
        public static string AQM => "AQM";
        public static string ATMi => "ATMi";
        public static string PeldeLia => "PeldeLia";
        /// <summary>
        /// Values can differ from member names in spacing and case, as "HPC40 Series Baro Module"
        /// here.
        /// </summary>
        public static string Hpc40SeriesBaroModule => "HPC40 Series Baro Module";
        public static string Hpc40SeriesChassis => "HPC40 Series Chassis";
        public static string Hpc50SeriesChassis => "HPC50 Series Chassis";
        public static string NvisionBaroModule => "nVision Baro Module";
        public static string NvisionChassis => "nVision Chassis";
        public static string NvisionMa20Module => "nVision MA20 Module";
        public static string NvisionPressureModule => "nVision Pressure Module";
        public static string NvisionRtd100Module => "nVision RTD100 Module";
        public static string TCM => "TCM";
    }
}
