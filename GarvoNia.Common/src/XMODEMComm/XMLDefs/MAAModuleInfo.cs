/*
 * Parses an XML string into an MAAModuleInfo with XmlSerializer; malformed or mismatched XML lets
 * the deserialization exception reach the caller.
 */
using System.IO;
using System.Xml.Serialization;

namespace GarvoNia.Common.XMODEMComm.XMLDefs
{
    public class MAAModuleInfo : ModuleInfo
    {
        public static MAAModuleInfo XmlDeserializeFromString(string xml)
        {
            XmlSerializer ser = new XmlSerializer(typeof(MAAModuleInfo));
            using (TextReader reader = new StringReader(xml))
            {
                return (MAAModuleInfo)ser.Deserialize(reader);
            }
        }
    }
}
