/*
 * Wraps the module-info record stored in a device's memory for two module kinds, each reading it
 * through XMODEMComm and exposing it as a typed ModuleInfo. With readMemory set, the constructor
 * lets XMODEMComm query the memory layout and scan for the module-info record, then takes the
 * cached bytes, checks their CRC and deserializes them; any later failure leaves ModuleInfo null.
 * GetSNCoeffsBytes runs the reverse path, serializing ModuleInfo and appending a CRC. The two
 * classes differ only in their info type.
 */
using System;
using GarvoNia.Common.Communication;
using GarvoNia.Common.XMODEMComm.XMLDefs;
using GarvoNia.Common.XMODEMComm;

namespace GarvoNia.Common.XMODEMComm.XMLDefs
{
    public class XMLMSA : XMLModuleBase
    {
        public MSAModuleInfo ModuleInfo;

        public XMLMSA(CommBase comm, bool readMemory)
            : base(comm)
        {
            _comm = comm;
            // XMODEMComm's constructor throws when the memory layout can't be determined, and that
            // exception leaves this constructor; only the later read steps are guarded. With
            // readMemory false, ModuleInfo stays null and Version stays 0.
            XMODEMComm x = new XMODEMComm(_comm, readMemory);
            if (readMemory)
            {
                Version = (UInt32)x.FirstBlockDataType;
                // Read the sn coeff data
                if (!x.IsBlank)
                {
                    try
                    {
                        // Passing false returns the bytes XMODEMComm already cached while
                        // constructing, so memory isn't scanned a second time.
                        byte[] xmlbytes = x.ReadModuleInfo(false);
                        ModuleInfo = this.GetModuleInfo(xmlbytes);
                    }
                    catch (Exception)
                    {
                        ModuleInfo = null;
                    }
                }
            }
        }

        private MSAModuleInfo GetModuleInfo(byte[] moduleInfoBytes)
        {
            MSAModuleInfo m = null;
            try
            {
                string modulestr = this.GetStringFromBytes(moduleInfoBytes);
                if (!String.IsNullOrWhiteSpace(modulestr))
                {
                    m = MSAModuleInfo.XmlDeserializeFromString(modulestr);
                }
            }
            catch (Exception)
            {
                m = null;
            }
            return m;
        }

        public override byte[] GetSNCoeffsBytes()
        {
            byte[] retArra = null;
            try
            {
                // A null ModuleInfo makes serialization throw, which is swallowed here, so the
                // method returns null.
                string xml = SerializeToString(ModuleInfo);
                retArra = GetBytesWithCRC(xml);
            }
            catch (Exception)
            {
            }
            return retArra;
        }
    }

    public class XMLAnalogModule : XMLModuleBase
    {
        public AnalogModuleInfo ModuleInfo;

        public XMLAnalogModule(CommBase comm, bool readMemory)
            : base(comm)
        {
            _comm = comm;
            XMODEMComm x = new XMODEMComm(_comm, readMemory);
            if (readMemory)
            {
                Version = (UInt32)x.FirstBlockDataType;
                // Read the sn coeff data
                if (!x.IsBlank)
                {
                    try
                    {
                        byte[] xmlbytes = x.ReadModuleInfo(false);
                        ModuleInfo = this.GetModuleInfo(xmlbytes);
                    }
                    catch (Exception)
                    {
                        ModuleInfo = null;
                    }
                }
            }
        }

        private AnalogModuleInfo GetModuleInfo(byte[] moduleInfoBytes)
        {
            AnalogModuleInfo m = null;
            try
            {
                string modulestr = this.GetStringFromBytes(moduleInfoBytes);
                if (!String.IsNullOrWhiteSpace(modulestr))
                {
                    m = AnalogModuleInfo.XmlDeserializeFromString(modulestr);
                }
            }
            catch (Exception)
            {
                m = null;
            }
            return m;
        }

        public override byte[] GetSNCoeffsBytes()
        {
            byte[] retArra = null;
            try
            {
                string xml = SerializeToString(ModuleInfo);
                retArra = GetBytesWithCRC(xml);
            }
            catch (Exception)
            {
            }
            return retArra;
        }
    }
}
