/*
 * Supplies the shared machinery for module wrappers: framing XML text as UTF-16 bytes followed by
 * a 4-byte CRC32, checking and stripping that frame on read, serializing objects to XML strings,
 * and fetching other XML records from device memory through XMODEMComm. Subclasses read their
 * module-info record and use GetStringFromBytes and GetBytesWithCRC as the inverse pair around it;
 * the subclasses also set Version.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using GarvoNia.Common.Communication;
using GarvoNia.Common.XMODEMComm;

namespace GarvoNia.Common.XMODEMComm.XMLDefs
{
    [XmlRoot("Root")]
    public abstract class XMLModuleBase
    {
        [XmlIgnore]
        public UInt32 Version = 0;

        [XmlIgnore]
        protected CommBase _comm;
        [XmlIgnore]
        protected XMODEM_FullDotNET _xModem;

        public XMLModuleBase(CommBase comm)
        {
            this._comm = comm;
        }

        /// <summary>
        /// Expects the last four bytes to hold the CRC of the rest, read in the machine's byte
        /// order by BitConverter; for a 10-byte input, bytes 0–5 decode as three UTF-16 characters
        /// and bytes 6–9 are the CRC. A CRC mismatch, a null array or an array shorter than four
        /// bytes yields an empty string, which callers treat as no data.
        /// </summary>
        protected string GetStringFromBytes(byte[] bytes)
        {
            string retStr = String.Empty;
            try
            {
                byte[] dataBytes = new byte[bytes.Length - 4];
                byte[] crcBytes = new byte[4];

                Buffer.BlockCopy(bytes, 0, dataBytes, 0, bytes.Length - 4);
                Buffer.BlockCopy(bytes, bytes.Length - 4, crcBytes, 0, 4);

                // Uses the same seed as GetBytesWithCRC, so a frame produced there passes this
                // check.
                UInt32 crcCalc = CRC32.crc32(0xFFFFFFFF, dataBytes);
                UInt32 crcInData = BitConverter.ToUInt32(crcBytes, 0);
                if (crcCalc != crcInData)
                {
                    retStr = String.Empty;
                }
                else
                {
                    retStr = Encoding.Unicode.GetString(dataBytes);
                }
            }
            catch (Exception)
            {
                retStr = String.Empty;
            }
            return retStr;
        }

        public string GetSensorCalXML()
        {
            string retXml = String.Empty;
            try
            {
                // Each call builds a new XMODEMComm with readMemory set, which repeats the
                // memory-layout query and module-info scan before this search; any failure gives
                // an empty string.
                XMODEMComm x = new XMODEMComm(_comm, true);
                byte[] xmlBytes = x.FindData(XMODEMComm.DataTypes.SensorCalData);
                retXml = GetStringFromBytes(xmlBytes);
            }
            catch (Exception)
            {
            }
            return retXml;
        }

        public string GetAssyConfigsXML()
        {
            string retXml = String.Empty;
            try
            {
                XMODEMComm x = new XMODEMComm(_comm, true);
                byte[] xmlBytes = x.FindData(XMODEMComm.DataTypes.AssyConfigs);
                retXml = GetStringFromBytes(xmlBytes);
            }
            catch (Exception)
            {
            }
            return retXml;
        }
        public bool WriteAssyConfigsXML(string xml)
        {
            return false;
        }
        public bool WriteSensorCalDataXML(string xml)
        {
            return false;
        }
        public abstract byte[] GetSNCoeffsBytes();

        /// <summary>
        /// Writes the data bytes and then the CRC; a 3-character string gives 6 data bytes plus 4
        /// CRC bytes, 10 in all. Returns null if encoding fails.
        /// </summary>
        protected virtual byte[] GetBytesWithCRC(string data)
        {
            byte[] retArra = null;
            try
            {
                byte[] dataBytes = Encoding.Unicode.GetBytes(data);
                byte[] crcBytes = BitConverter.GetBytes(CRC32.crc32(0xFFFFFFFF, dataBytes));
                retArra = new byte[dataBytes.Length + crcBytes.Length];
                Buffer.BlockCopy(dataBytes, 0, retArra, 0, dataBytes.Length);
                Buffer.BlockCopy(crcBytes, 0, retArra, dataBytes.Length, crcBytes.Length);
            }
            catch (Exception)
            {
            }
            return retArra;
        }

        /// <summary>
        /// Serializes an object to string
        /// </summary>
        /// <param name="value">Object to serialize</param>
        public static string SerializeToString(object value)
        {

            // Removes Namespace Declaration from XML Serialized data
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces(new XmlQualifiedName[] { XmlQualifiedName.Empty });

            XmlSerializer ser = new XmlSerializer(value.GetType());
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.OmitXmlDeclaration = false;
            settings.Encoding = Encoding.Unicode;
            // Because output goes to a StringWriter, the declaration names the writer's UTF-16
            // encoding and the Encoding in the settings has no effect; the text matches the
            // Encoding.Unicode bytes that GetBytesWithCRC produces.
            using (StringWriter writer = new StringWriter())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(writer, settings))
                {
                    ser.Serialize(xmlWriter, value, ns);
                    return writer.ToString();
                }
            }
        }
    }
}
