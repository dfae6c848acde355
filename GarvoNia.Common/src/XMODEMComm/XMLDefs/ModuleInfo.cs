/*
 * Defines the XML shape shared by the module-specific info classes; Sensors becomes a SensorDatas
 * element of SensorData items, and RunNumber keeps Int32.MinValue when its element is absent.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GarvoNia.Common.XMODEMComm.XMLDefs
{
    public class ModuleInfo
    {
        public int RunNumber = Int32.MinValue;

        public string CrystalPartNumber;
        public string Lot;
        public string MfgPartNumber;
        public string MfgSerialNumber;
        [XmlArray("SensorDatas"), XmlArrayItem("SensorData")]
        public List<SensorData> Sensors;
        public string SerialNumber;
    }
}
