/*
 * Declares the contract for a modular chassis connection: change and connection events, identity
 * queries, firmware update, connecting and time sync, slot-addressed command sending, typed reads
 * that each take a message string and a default value, and slot- and offset-addressed reads and
 * writes of module EE data. Only signatures are declared, so behaviour such as when events fire is
 * left to implementers.
 */
using GarvoNia.Common;
using System.Threading;

namespace GarvoNia.Chassis.Common
{
    public interface IChassisModular
    {
        #region Events

        event LANMEREX_PropertyChangedEventHandler LANMEREX_PropertyChanged;

        event ConnectionChangedEventHandler ConnectionChanged;

        #endregion

        #region Properties

        bool HasChanges { get; }

        #endregion

        #region Methods

        string GetPortName();
        string ReadSerialNumber();
        string ReadModel();
        string ReadFirmwareVersion();

        bool WriteChanges();
        bool HasFirmwareUpdateChanges();
        /// <summary>
        /// Returns a Thread rather than a result, so callers observe completion through that
        /// thread.
        /// </summary>
        Thread UpdateFirmware();

        /// <summary>
        /// Two flags choose whether summary and detail information is read while connecting.
        /// </summary>
        bool Connect(bool bReadSummary, bool bReadDetails);
        void SyncTime();
        void Disconnect();

        /// <summary>
        /// Both overloads address a module by byte slot number and hand back reply text through
        /// response; this one adds a leading flush flag.
        /// </summary>
        bool Send(bool flush, byte slotNumber, string command, out string response);
        bool Send(byte slotNumber, string command, out string response);
        bool WriteString(string strWrite);
        float ReadSingle(string strWrite, float fDefault);
        float ReadFloat(string strWrite, float fDefault);
        double ReadDouble(string strWrite, double fDefault);
        byte ReadByte(string strMessage, byte nDefaultValue);
        short ReadInt16(string strMessage, short nDefaultValue);
        int ReadInt32(string strMessage, int nDefaultValue);
        string ReadString(string strMessage, string strDefaultValue);
        string[] ReadStrings(string[] aCommands);
        /// <summary>
        /// Overloaded by out-parameter type, so the caller's variable type picks the overload; the
        /// string form also takes an explicit byte length.
        /// </summary>
        bool ReadModuleEE(byte slotNumber, ushort offset, out byte val);
        bool ReadModuleEE(byte slotNumber, ushort offset, out ushort val);
        bool ReadModuleEE(byte slotNumber, ushort offset, out short val);
        bool ReadModuleEE(byte slotNumber, ushort offset, out int val);
        bool ReadModuleEE(byte slotNumber, ushort offset, out float val);
        bool ReadModuleEE(byte slotNumber, ushort offset, out double val);
        bool ReadModuleEE(byte slotNumber, ushort offset, out string val, byte length);

        /// <summary>
        /// The writes cover fewer types than the reads, with no ushort or int form.
        /// </summary>
        bool WriteModuleEE(byte slotNumber, ushort offset, byte val);
        bool WriteModuleEE(byte slotNumber, ushort offset, short val);
        bool WriteModuleEE(byte slotNumber, ushort offset, float val);
        bool WriteModuleEE(byte slotNumber, ushort offset, double val);
        bool WriteModuleEE(byte slotNumber, ushort offset, string val, byte length);

        bool VerifyResponse(string responseText, out int responseCode,out string responseData);

        #endregion
    }
}
