/*
 * Parses an XML string into an MPAModuleInfo with XmlSerializer; an error in the XML surfaces as
 * an exception from Deserialize to the caller.
 */
using System.IO;
using System.Xml.Serialization;

namespace GarvoNia.Common.XMODEMComm.XMLDefs
{
    public class MPAModuleInfo : ModuleInfo
    {
        public static MPAModuleInfo XmlDeserializeFromString(string xml)
        {
            XmlSerializer ser = new XmlSerializer(typeof(MPAModuleInfo));
            MPAModuleInfo info;
            using (TextReader reader = new StringReader(xml))
            {
                info = (MPAModuleInfo)ser.Deserialize(reader);
            }
            return info;
        }
    }
}
