/*
 * Plain settable property containers for Hpc configuration: a device-level record holding an
 * auto-off timeout, a message store, calibration dates and warning settings; a per-sensor record
 * holding calibration, filtering, display resolution and zero-limit values; and a user-defined
 * unit with name, slope, offset and resolution that the sensor record references.
 */
using System;

namespace GarvoNia.Chassis.Common.Chassis.Configuration
{
    public class HpcConfiguration
    {
        public Int32 AutoOffTimeout { get; set; }
        public String MessageStore { get; set; }
        public DateTime CalibrationDate { get; set; }
        public DateTime CalibrationDueDate { get; set; }
        public Int32 CalibrationWarning { get; set; }
        public Int32 CalibrationWarningType { get; set; }
    }

    public class HpcSensorConfiguration
    {
        public String AvailableUnits { get; set; }
        public DateTime CalibrationDate { get; set; }
        public DateTime CalibrationDueDate { get; set; }
        public Double CalibrationOffset { get; set; }
        public Double CalibrationUserspan { get; set; }
        public Double FilterTime { get; set; }
        public Int32 MaximumDisplayResolution { get; set; }
        /// <summary>
        /// Holds a reference to a separate UserDefinedUnit object, which stays null until assigned
        /// because nothing here creates one.
        /// </summary>
        public UserDefinedUnit UserDefinedUnit { get; set; }
        public Double ZeroLimit { get; set; }
    }

    public class UserDefinedUnit
    {
        public String Name { get; set; }
        public Double Offset { get; set; }
        public Int32 Resolution { get; set; }
        public Double Slope { get; set; }
    }
}
