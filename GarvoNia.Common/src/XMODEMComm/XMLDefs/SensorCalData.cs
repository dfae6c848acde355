/*
 * Defines XML-serializable calibration and coefficient records for a module's sensors;
 * SensorCalData is the root, holding one CalSensors entry per sensor, each with its CalData.
 * CalData keeps its numbers and dates as typed members and serializes them only through string
 * proxy properties, so the getters fix the text formats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using GarvoNia.Common.XMODEMComm;

namespace GarvoNia.Common.XMODEMComm.XMLDefs
{
    public class CalData
    {
        [XmlIgnore]
        public double UserOffset;
        [XmlIgnore]
        public double Userspan;

        [XmlIgnore]
        public DateTime CalDue { get; set; }

        [XmlElement("CalOn")]
        public String CalOnString
        {
            // The round-trip "o" format keeps full precision and the DateTime kind; the setter
            // parses it back with DateTime.Parse.
            get { return this.CalOn.ToString("o"); }
            set { this.CalOn = DateTime.Parse(value); }
        }
        [XmlElement("CalDue")]
        public String CalDueString
        {
            get { return this.CalDue.ToString("o"); }
            set { this.CalDue = DateTime.Parse(value); }
        }
        [XmlIgnore]
        public DateTime CalOn { get; set; }
        [XmlElement("Userspan")]
        public String UserspanString
        {
            // "e16" writes 17 significant digits, enough for a double to round-trip; 1.5 becomes
            // 1.5000000000000000e+000, and double.Parse reads it back.
            get { return Userspan.ToString("e16"); }
            set { Userspan = double.Parse(value); }
        }
        [XmlElement("UserOffset")]
        public String UserOffsetString
        {
            get { return UserOffset.ToString("e16"); }
            set { UserOffset = double.Parse(value); }
        }

    }

    public class CalSensors
    {
        public CalData Data;
        public string SensorType;
    }

    [XmlRoot("Coeffs")]
    public class CoeffsBase
    {
        public string CoeffXML { get; set; }
    }

    public class SensorType
    {
        /// <summary>
        /// Holds raw coefficient XML as a node, so its content isn't bound to any typed class.
        /// </summary>
        public XmlNode CoeffsXML = null;

        public SensorType() { }
        public SensorType(string name, XmlNode coeffxml)
        {
            SensorTypeName = name;
            CoeffsXML = coeffxml;
        }

        public string SensorTypeName { get; set; }
    }

    public class SensorCalData
    {
        public static SensorCalData XmlDeserializeFromString(string xml)
        {
            XmlSerializer ser = new XmlSerializer(typeof(SensorCalData));
            SensorCalData info;
            using (TextReader reader = new StringReader(xml))
            {
                info = (SensorCalData)ser.Deserialize(reader);
            }
            return info;
        }
        public List<CalSensors> Sensors = new List<CalSensors>();
    }
}
