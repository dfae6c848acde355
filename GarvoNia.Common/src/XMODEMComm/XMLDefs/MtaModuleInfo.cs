/*
 * Parses an XML string into an MtaModuleInfo with XmlSerializer; a malformed or mismatched
 * document throws from Deserialize to the caller.
 */
using System.IO;
using System.Xml.Serialization;
using GarvoNia.Common.XMODEMComm;

namespace GarvoNia.Common.XMODEMComm.XMLDefs
{
    public class MtaModuleInfo : ModuleInfo
    {        
        public static MtaModuleInfo XmlDeserializeFromString(string xml)
        {
            XmlSerializer ser = new XmlSerializer(typeof(MtaModuleInfo));
            using (TextReader reader = new StringReader(xml))
            {
                return (MtaModuleInfo)ser.Deserialize(reader);
            }
        }
    }
}
