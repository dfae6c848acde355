/*
 * Drives an M1 gauge over a serial text protocol. Each query ends in CR LF, and the gauge answers
 * with a reply line, where "N,0" marks an unrecognised command. Identify probes a port that is
 * already open. Connect sets 9600 baud 8N1, opens the port and can read the serial number, model
 * and firmware version into the cached fields. WriteString and ReadString run inside
 * BeginTransaction and EndTransaction and flush before writing, so a stale line is not taken as
 * the answer. Firmware, module and time operations throw NotSupportedException.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO.Ports;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using GarvoNia.Chassis.Common;
using GarvoNia.Common.Communication;

namespace GarvoNia.Chassis
{
    /// <summary>
    /// Members of the Chassis interface that are specific to the M1 chassis protocol
    /// </summary>
    public class ChassisM1 : ChassisBase
    {
        //Protocol Constants
        protected const int kdefaultBaudRate = 9600;
        protected const string kTerminator = "\r\n";
        protected const string kVerQuery = "?VER" + kTerminator;
        protected const string kModQuery = "?MOD" + kTerminator;
        protected const string kSNQuery = "?SN#" + kTerminator;

        /// <summary>
        /// Used for detecting if an interface is supported
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        public static bool Identify(CommBase comm)
        {
            bool bRetVal = false;
            // When BeginTransaction fails, the port is not touched and false is returned.
            if (comm.BeginTransaction())
            {
                try
                {
                    if (!comm.IsOpen)
                    {
                        // This throw happens inside the try, so the general catch below traces it
                        // and Identify returns false instead of throwing.
                        throw new InvalidOperationException("Communications interface must be open before calling Identify");
                    }

                    comm.BaudRate = kdefaultBaudRate;
                    comm.ReadTimeout = 350; // 3.5 characters @ 9600 baud is 3.6ms
                    comm.Flush();
                    // A bare terminator is an empty command, and the probe expects "N,0" back
                    // before it asks for the version and then the model.
                    comm.Write(kTerminator);
                    string response = comm.Read();
                    if (response.Trim().Equals("N,0"))
                    {
                        comm.Write(kVerQuery);
                        string version = comm.Read();
                        // The version reply must contain R followed by four digits, and the model
                        // reply must contain "M1-"; if either check fails, the result stays false.
                        if (Regex.Match(version, @"R\d\d\d\d").Success)
                        {
                            comm.Write(kModQuery);
                            string mod = comm.Read();
                            bRetVal = Regex.Match(mod, @"M1-").Success;
                        }
                    }
                }
                catch (System.IO.IOException e)
                {
                    Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                    Trace.TraceError(e.Message);
                }
                catch (Exception e)
                {
                    Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                    Trace.TraceError(e.Message);
                }
                finally
                {
                    // The transaction is ended in every case, including after a caught exception.
                    comm.EndTransaction();
                }
            }

            return bRetVal;
        }

        //Constructors
        public ChassisM1(ref CommBase comm)
            : base(ref comm)
        { }

        //Public Members
        #region IChassis
        public override bool Connect(bool bReadSummary, bool bReadDetails)
        {
            bool bRetVal = false;
            // Summary and details are read inside this transaction because ReadSummary does not
            // start one itself.
            if (BeginTransaction())
            {
                try
                {
                    _comm.BaudRate = kdefaultBaudRate;
                    _comm.ReadTimeout = 350; // 3.5 characters @ 9600 baud is 3.6ms
                    _comm.WriteTimeout = 350;// 3.5 characters @ 9600 baud is 3.6ms
                    _comm.DataBits = 8;
                    _comm.Parity = Parity.None;
                    _comm.StopBits = StopBits.One;
                    // The result is whether the port opened. Failures in the reads below do not
                    // change it, because ReadSummary catches its own exceptions and ReadDetails
                    // does nothing.
                    bRetVal = _comm.Open();
                    if (bRetVal)
                    {
                        Connected = true;
                        // Asking for details also reads the summary first.
                        if (bReadSummary || bReadDetails)
                        {
                            ReadSummary();
                        }
                        if (bReadDetails)
                        {
                            ReadDetails();
                        }
                    }
                }
                catch (NullReferenceException)
                { }
                catch (Exception)
                { }
                finally
                {
                    EndTransaction();
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// Returns the S/N of the module
        /// </summary>
        /// <returns></returns>
        private string ReadSN()
        {
            _comm.Write(kSNQuery);
            // The serial-number reply is read as two lines, which are trimmed and joined; lines
            // "12 " and "345" give "12345".
            string value1 = _comm.Read();
            string value2 = _comm.Read();
            return value1.Trim() + value2.Trim();
        }

        public override bool ReadSummary()
        {
            bool bRetVal = false;
            try
            {
                // A flush between queries discards bytes left from the previous reply before the
                // next query goes out.
                _comm.Flush();
                _SerialNumber = ReadSN();
                _comm.Write(kModQuery);
                Model = _comm.Read().Trim();
                _comm.Flush();
                _comm.Write(kVerQuery);
                FirmwareVersion = _comm.Read().Trim();
                _comm.Flush();
                // True only when all three queries finished without an exception; on failure,
                // fields already read keep their new values.
                bRetVal = true;
            }
            catch (System.IO.IOException e)
            {
                Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                Trace.TraceError(e.Message);
            }
            catch (Exception e)
            {
                Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                Trace.TraceError(e.Message);
            }

            return bRetVal;
        }

        public override void ReadDetails()
        {/* M1 does't save anything but the background gas db values which are read when unit types change */}
        #endregion

        private string _SerialNumber = String.Empty;
        private string _Model = String.Empty;        
        private string _MessageStore = String.Empty;


        //Ping
        public override bool Ping()
        {
            bool bRetVal = false;
            // A port that was closed is opened just for the ping and closed again afterwards,
            // leaving it as found.
            bool wasClosed = !_comm.IsOpen;
            if (wasClosed)
            {
                _comm.Open();
            }

            _comm.Flush();
            _comm.Write(kTerminator);
            // Succeeds only when the empty command gets "N,0" and the gauge reports the same
            // serial number as the cached one, so a different M1 on the port fails the ping.
            if (_comm.Read().Trim().Equals("N,0") && SerialNumber == ReadSN())
            {
                bRetVal = true;
            }
            if (wasClosed)
            {
                _comm.Close();
            }

            return bRetVal;
        }


        #region IChassisComm

        //Base
        public override bool StillConnected() {return false;}


        public override string QuickSummary { get { return "M1/BLG"; } }

        //Diagnostics
        public override Image Image { get { return Common.Properties.Resources.xp2I_48; } }
        public override string SerialNumber { get { return _SerialNumber; } internal set { _SerialNumber = value; } }
        public override string ModelNameAndPosition { get { return Model; } }
        public override string Model { get { return _Model; } internal set { _Model = value; } }
        public override string MessageStore { get { return _MessageStore; } set { _MessageStore = value; } }

        //Config
        public override bool WriteChanges() { return false; }

        //Text commands: one reply line per query, "N,0" for a command the gauge does not know
        public override bool WriteString(string strWrite) { return WriteString(strWrite, false); }
        public override bool WriteString(string strWrite, bool waitForResponse)
        {
            bool bRetVal = false;
            if (BeginTransaction())
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strWrite);
                    // Without waitForResponse, any write that does not throw counts as success;
                    // with it, the reply must be "A,0".
                    bRetVal = !waitForResponse || _comm.Read().Trim() == "A,0";
                }
                catch (Exception e)
                {
                    Trace.TraceError(e.Message);
                }
                finally
                {
                    EndTransaction();
                }
            }
            return bRetVal;
        }
        public override string ReadString(string strMessage, string strDefaultValue)
        {
            // The default comes back when the transaction cannot start or the exchange throws; a
            // successful reply is returned untrimmed, so ReadModel and ReadFirmwareVersion trim it
            // themselves.
            string value = strDefaultValue;
            if (BeginTransaction())
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strMessage);
                    value = _comm.Read();
                }
                catch (Exception e)
                {
                    Trace.TraceError(e.Message);
                }
                finally
                {
                    EndTransaction();
                }
            }
            return value;
        }
        public override bool ReadString(string strMessage, string strDefaultValue, out int responseCode, out string responseData)
        {
            // The raw reply, or the default on failure, is judged by VerifyResponse, so an empty
            // default yields false and code -1.
            return VerifyResponse(ReadString(strMessage, strDefaultValue), out responseCode, out responseData);
        }
        /// <summary>
        /// Each command runs in its own transaction, and a command whose exchange fails leaves an
        /// empty string in its slot.
        /// </summary>
        public override string[] ReadStrings(string[] aCommands) { return Array.ConvertAll(aCommands, command => ReadString(command, string.Empty)); }
        public override bool VerifyResponse(string responseText, out int responseCode, out string responseData)
        {
            // A reply is valid when it is non-empty after trimming and is not "N,0". For example,
            // " 12.5" followed by CR LF gives true, code 0 and data "12.5", while "N,0" gives
            // false, code -1 and empty data.
            bool bRetVal = responseText != null && responseText.Trim().Length > 0 && responseText.Trim() != "N,0";
            responseCode = bRetVal ? 0 : -1;
            responseData = bRetVal ? responseText.Trim() : string.Empty;
            return bRetVal;
        }
        /// <summary>
        /// Uses the same two-line read as ReadSummary.
        /// </summary>
        public override string ReadSerialNumber() { return ReadSN(); }
        public override string ReadModel() { return ReadString(kModQuery, string.Empty).Trim(); }
        public override string ReadFirmwareVersion() { return ReadString(kVerQuery, string.Empty).Trim(); }
        public override void SyncTime() { throw new NotSupportedException(); }

        #endregion
        #region Firmware and modules (the M1 has neither)
        public override bool FirmwareUpdateAllowed() { return false; }
        public override Thread UpdateFirmware() { throw new NotSupportedException(); }
        internal override void SensorToPC(int moduleNumber) { throw new NotSupportedException(); }
        internal override void SensorToChassis(int moduleNumber) { throw new NotSupportedException(); }
        internal override bool InvokeBSL(int moduleNumber) { throw new NotSupportedException(); }
        internal override bool ResetBSL(int moduleNumber) { throw new NotSupportedException(); }
        internal override bool SetPassword(int moduleNumber, byte[] password) { throw new NotSupportedException(); }
        internal override bool RxDataBlock(int moduleNumber, int address, byte[] aBytes) { throw new NotSupportedException(); }
        internal override bool TxDataBlock(int moduleNumber, int address, ref byte[] receiveBuf) { throw new NotSupportedException(); }
        #endregion
        #region IChassisProductInfo

        public override ProductIDs ProductID
        {
            get { return ProductIDs.M1; }
        }

        #endregion
    }
}
