/*
 * Describes one sensor of a module as serialized in SensorDatas: span limits, a unit list,
 * unparsed coefficient XML and a sensor kind. The kind is held in code form in Sensor and written
 * as a descriptive name in the Sensor attribute; SensorFake translates between the two in both
 * directions.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace GarvoNia.Common.XMODEMComm.XMLDefs
{
    public class SensorData
    {
        [XmlElement("MinSpan")]
        public double MinSpan;
        [XmlElement("FullSpan")]
        public double FullSpan;
        [XmlArrayItem("Unit")]
        public List<string> Resolutions = new List<string>();

        [XmlElement("Coeffs")]
        public XmlNode CoeffsXML;

        [XmlIgnore]
        public string Sensor;
        [XmlAttribute("Sensor")]
        public string SensorFake
        {
            get
            {
                string str = string.Empty;
                // Unknown codes, including null, are written as an empty attribute; for example,
                // "4V" is written as V_MEAS.
                switch (Sensor)
                {
                    case "SM":
                        str = "MSA";
                        break;
                    case "4A":
                        str = "MA_MEAS";
                        break;
                    case "4I":
                        str = "MA_SRC";
                        break;
                    case "4O":
                        str = "OHM_MEAS";
                        break;
                    case "4V":
                        str = "V_MEAS";
                        break;
                    default:
                        break;
                }
                return str;
            }
            set
            {
                // An unrecognized name leaves Sensor unchanged, so a freshly deserialized object
                // keeps Sensor null; V_MEAS reads back as "4V".
                switch (value)
                {
                    case "MSA":
                        Sensor = "SM";
                        break;
                    case "MA_MEAS":
                        Sensor = "4A";
                        break;
                    case "MA_SRC":
                        Sensor = "4I";
                        break;
                    case "OHM_MEAS":
                        Sensor = "4O";
                        break;
                    case "V_MEAS":
                        Sensor = "4V";
                        break;
                    default:
                        break;
                }
            }
        }
        public static SensorData XmlDeserializeFromString(string xml)
        {
            XmlSerializer ser = new XmlSerializer(typeof(SensorData));
            SensorData info;
            using (TextReader reader = new StringReader(xml))
            {
                info = (SensorData)ser.Deserialize(reader);
            }
            return info;
        }
    }
}
