/*
 * Parses an XML string into an MSAModuleInfo with XmlSerializer; XMLMSA calls it after CRC
 * checking and catches any deserialization exception itself.
 */
using System.IO;
using System.Xml.Serialization;

namespace GarvoNia.Common.XMODEMComm.XMLDefs
{
    public class MSAModuleInfo : ModuleInfo
    {
        public static MSAModuleInfo XmlDeserializeFromString(string xml)
        {
            XmlSerializer ser = new XmlSerializer(typeof(MSAModuleInfo));
            MSAModuleInfo info;
            using (TextReader reader = new StringReader(xml))
            {
                info = (MSAModuleInfo)ser.Deserialize(reader);
            }
            return info;
        }
    }
}
