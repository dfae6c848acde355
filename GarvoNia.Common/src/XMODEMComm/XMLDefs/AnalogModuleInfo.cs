/*
 * Parses an XML string into an AnalogModuleInfo with XmlSerializer; the root element must match
 * the class, and malformed XML makes Deserialize throw InvalidOperationException.
 */
using System.IO;
using System.Xml.Serialization;

namespace GarvoNia.Common.XMODEMComm.XMLDefs
{
    public class AnalogModuleInfo : ModuleInfo
    {
        public static AnalogModuleInfo XmlDeserializeFromString(string xml)
        {
            XmlSerializer ser = new XmlSerializer(typeof(AnalogModuleInfo));
            AnalogModuleInfo info;
            using (TextReader reader = new StringReader(xml))
            {
                info = (AnalogModuleInfo)ser.Deserialize(reader);
            }
            return info;
        }
    }
}
