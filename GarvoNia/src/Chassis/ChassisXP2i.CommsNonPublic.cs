/*
 * Talks to an XP2i gauge over a serial CommBase link with short text commands ending in "\r\n",
 * each answered by a line read back. The static Identify probes an open port to tell an XP2i apart
 * from other devices. ChassisXP2iDD.Identify runs the same handshake but accepts only models
 * containing "-DD". Connect configures and opens the port, ReadSummary fills serial number, model
 * and firmware, and ReadDetails loads the gauge's 256-byte EE image into two buffers: _eeGauge
 * mirrors the gauge and _eeChanged collects edits, so pending changes are the bytes where they
 * differ.
 */
#region using
using System;
using System.Diagnostics;
using GarvoNia.Common;
using GarvoNia.Common.Communication;
using System.IO.Ports;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Util;
using static GarvoNia.Common.Unit;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using GarvoNia.Chassis;
#endregion

namespace GarvoNia.Chassis
{
    public partial class ChassisXP2i
    {
        #region protected vars
        /// <summary>
        /// Identify and Connect both force the port to this rate; Identify reopens the port only
        /// when the current rate differs.
        /// </summary>
        protected const int kdefaultBaudRate = 9600;
        protected const string kTerminator = "\r\n";
        /// <summary>
        /// Each query carries its own kTerminator, and the reply is read back with Read; ?SN# is
        /// answered with two lines (see ReadSN), and ReadDetails reads 256 lines after !DMP.
        /// </summary>
        protected const string kVerQuery = "?VER\r\n";
        protected const string kVerExQuery = "?VEX\r\n";
        protected const string kModQuery = "?MOD\r\n";
        protected const string kSNQuery = "?SN#\r\n";
        protected const string kDumpEE = "!DMP\r\n";
        #endregion
        #region const EE Offset
        /// <summary>
        /// EE byte offsets holding the display precision for each pressure unit;
        /// GetPrecisionEEOffset maps a unit to one of these, and all lie inside the 256-byte EE
        /// buffers.
        /// </summary>
        private const ushort kEE_PSI_Offset = 112;
        private const ushort kEE_inH2O_Offset = 113;
        private const ushort kEE_inHg_Offset = 114;
        private const ushort kEE_kPa_Offset = 115;
        private const ushort kEE_mmHg_Offset = 116;
        private const ushort kEE_mmH2O_Offset = 117;
        private const ushort kEE_bar_Offset = 118;
        private const ushort kEE_mbar_Offset = 119;
        private const ushort kEE_kgcm2_Offset = 120;
        private const ushort kEE_MPA_Offset = 123;
        #endregion

        #region privateVar
        /// <summary>
        /// Copy of the EE bytes as last read from or written to the gauge; ComittEEToGauge compares
        /// it with _eeChanged to find which bytes to send.
        /// </summary>
        protected byte[] _eeGauge = new byte[256];
        /// <summary>
        /// Working copy that WriteModuleEE and SetPrecision edit; ReadDetails writes the same
        /// values into both buffers so they start out equal, and ClearChanges copies _eeGauge back
        /// over it.
        /// </summary>
        protected byte[] _eeChanged = new byte[256];
        private string _SerialNumber = string.Empty;
        private string _Model = string.Empty;
        private string _MessageStore = string.Empty;
        #endregion
        #region StaticIdentify
        /// <summary>
        /// Returns true only when the device answers a bare terminator with "N,0", reports a
        /// revision matching R plus four digits, and gives a ?MOD reply containing neither "-DD"
        /// nor "M1-". If BeginTransaction fails, nothing is sent and false is returned; a closed
        /// port raises an exception that the catch blocks below only trace, so that case also
        /// yields false.
        /// </summary>
        public static bool Identify(ref CommBase comm)
        {
            bool bIsXP2i = false;

            if (comm.BeginTransaction())
            {
                try
                {
                    if (!comm.IsOpen)
                    {
                        throw new InvalidOperationException("Communications interface must be open before calling Identify");
                    }

                    // The rate of an open port is changed by closing, setting and reopening it.
                    if (comm.BaudRate != kdefaultBaudRate)
                    {
                        comm.Close();
                        comm.BaudRate = kdefaultBaudRate;
                        comm.Open();
                    }
                    // A 350 ms read timeout keeps the probe short when the device stays silent;
                    // Flush drops stale input so the next Read sees only the reply to this probe.
                    comm.ReadTimeout = 350;
                    comm.Flush();

                    // Start by testing for correct response type (XP2i responds with "N,0" to a "\r\n" request
                    comm.Write(kTerminator);       // echo by sending response termination sequence //
                    string strResponse = comm.Read();//if matched //
                    if (strResponse.Trim().Equals("N,0"))
                    {
                        // Make sure it reports a valid four-digit Rev ID
                        comm.Write(kVerQuery);      // "?Ver\r\n"
                        strResponse = comm.Read();
                        // Regex.Match finds the pattern anywhere in the reply, so "R1234" and
                        // "xR1234y" both pass.
                        if (Regex.Match(strResponse, @"R\d\d\d\d").Success)
                        {
                            bIsXP2i = true; // connection established
                            comm.Write(kModQuery);  //"?MOD\r\n"
                            strResponse = comm.Read();

                            // If it doesn't match "-DD" or "M1-" then we can safely assume it is an XP2i
                            if (Regex.Match(strResponse, @".*-DD").Success || Regex.Match(strResponse, @"M1-").Success)
                            {
                                bIsXP2i = false;
                            }
                        }
                    }
                }
                catch (IOException ex)
                {
                    System.Diagnostics.Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                    System.Diagnostics.Trace.TraceError(ex.Message);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                    System.Diagnostics.Trace.TraceError(ex.Message);
                }
                finally
                {
                    // Runs whether the probe finished or threw, so a transaction begun above is
                    // always ended.
                    comm.EndTransaction();
                }
            }

            return bIsXP2i;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Sends ?SN# and joins the two trimmed reply lines with nothing between them, e.g. "AB "
        /// and " 12" give "AB12". Ping and ReadSummary both use it, so the value Ping compares has
        /// the same form as the one ReadSummary stored.
        /// </summary>
        private string ReadSN()
        {
            _comm.Write(kSNQuery);      // "?SN#\r\n"
            string strResponse = _comm.Read();

            // The serial number is reported in two response lines
            string strOpeningDate = _comm.Read();
            return (strResponse.Trim() + strOpeningDate.Trim());
        }
        #endregion

        #region public ovverides

        /// <summary>
        /// Keeps the interface in _comm, through which every method of this partial class reads and
        /// writes.
        /// </summary>
        public ChassisXP2i(ref CommBase comm)
        : base(ref comm)
        {
            _comm = comm;
        }

        public override bool Connect(bool bReadSummary, bool bReadDetails)
        {
            bool result = false;

            try
            {
                // The close and reconfiguration happen under a lock on the interface, so another
                // thread locking it never sees a half-set port; Open runs after the lock is
                // released. Settings are 9600 baud, 8 data bits, no parity, one stop bit and 350
                // ms timeouts.
                lock (_comm)
                {
                    if (_comm.IsOpen)
                    {
                        _comm.Close();
                    }

                    _comm.BaudRate = kdefaultBaudRate;
                    _comm.ReadTimeout = 350;
                    _comm.WriteTimeout = 350;
                    _comm.DataBits = 8;
                    _comm.Parity = System.IO.Ports.Parity.None;
                    _comm.StopBits = System.IO.Ports.StopBits.One;
                }

                result = _comm.Open();
                if (result)
                {
                    Connected = true;

                    // Asking for details implies the summary, so ReadSummary runs before
                    // ReadDetails. Any exception from the open or the reads is caught below and
                    // turns into a false result.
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
            {
                result = false;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        public override void ReadDetails()
        {
            try
            {
                _comm.Flush();

                _comm.Write(kDumpEE);   // "!DMP\r\n" 
                // Reads exactly 256 lines, one per buffer byte, whatever they contain; each is
                // expected as hex "offset:value", e.g. "70:02" stores 2 at offset 112 in both
                // buffers. Lines without exactly one colon are skipped but still use up one of the
                // 256 reads.
                for (int x = 0; x < _eeGauge.Length; x++)
                {
                    string[] parts = _comm.Read().Trim().Split(':');
                    if (parts.Length == 2)
                    {
                        // Parsing the offset as a byte limits it to 0..255, which always fits the
                        // 256-byte buffers; non-hex or larger text throws and ends the loop
                        // through the catch below.
                        int ofs = System.Convert.ToByte(parts[0], 16);

                        byte val = System.Convert.ToByte(parts[1], 16);
                        _eeGauge[ofs] = val;
                        _eeChanged[ofs] = val;
                    }
                }
            }
            catch (Exception exError)
            {
                throw exError;
            }
        }

        /// <summary>
        /// Fills SerialNumber, Model and FirmwareVersion in that order from four exchanges. Returns
        /// true only if all of them complete; an exception is traced rather than thrown, and fields
        /// set before it keep their new values.
        /// </summary>
        public override bool ReadSummary()
        {
            bool result = false;

            try
            {
                _comm.Flush();  //typically always be flushed before first send(read)
                _SerialNumber = ReadSN();
                _comm.Write(kModQuery);     // "?MOD\r\n"
                Model = _comm.Read().Trim();
                _comm.Write(kVerQuery);     // "?VER\r\n"
                string strFirmware = _comm.Read().Trim();

                _comm.Write(kVerExQuery);   // "?VEX\r\n"
                string strFirmwareEx = _comm.Read().Trim();

                // The ?VEX reply is used when it is non-empty and not "N,0", the same reply
                // Identify expects to a bare terminator; otherwise the ?VER reply is used.
                if ((strFirmwareEx.Length > 0) && (strFirmwareEx != "N,0"))
                {
                    FirmwareVersion = strFirmwareEx;
                }
                else
                {
                    FirmwareVersion = strFirmware;
                }
                result = true;
            }
            catch (IOException ex)
            {
                System.Diagnostics.Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                System.Diagnostics.Trace.TraceError(ex.Message);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                System.Diagnostics.Trace.TraceError(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// True only when the device answers the bare terminator with "N,0" and reports the same
        /// serial number as the stored SerialNumber, so it checks for the same gauge, not just any
        /// XP2i. A port found closed is opened for the check and closed again afterwards.
        /// </summary>
        public override bool Ping()
        {
            bool result = false;
            bool needsToClose = false;

            needsToClose = !_comm.IsOpen;

            if (needsToClose)
            {
                _comm.Open();
            }

            _comm.Flush();
            _comm.Write(kTerminator);       // echo by sending response termination sequence //
            string strResponse = _comm.Read();//if matched //
            if (strResponse.Trim().Equals("N,0"))
            {
                if (this.SerialNumber == ReadSN())
                {
                    result = true;
                }
            }

            if (needsToClose)
            {
                _comm.Close();
            }

            return result;

        }



        #endregion

    }

    /// <summary>
    /// XP2i variant whose model reply contains "-DD"; it inherits all of ChassisXP2i's
    /// communication and overrides only identification and QuickSummary.
    /// </summary>
    internal class ChassisXP2iDD : ChassisXP2i
    {
        #region staticIdentify
        /// <summary>
        /// Same three-step handshake as ChassisXP2i.Identify, but true only when the ?MOD reply
        /// contains "-DD". The baud rate and timeout are set under a lock without closing the port,
        /// and a closed port or a failed exchange is traced and yields false.
        /// </summary>
        public static bool Identify(ref CommBase comm)
        {
            bool bIsDD2i = false;

            try
            {
                if (!comm.IsOpen)
                {
                    throw new InvalidOperationException("Communications interface must be open before calling Identify");
                }

                lock (comm)
                {
                    comm.BaudRate = kdefaultBaudRate;
                    comm.ReadTimeout = 350;
                }

                if (comm.BeginTransaction())
                {
                    try
                    {
                        // Start by testing for correct response type (XP2i responds with "N,0" to a "\r\n" request)
                        comm.Flush();

                        comm.Write(kTerminator);       // echo by sending response termination sequence //
                        string strResponse = comm.Read();//if matched //
                        if (strResponse.Trim().Equals("N,0"))
                        {
                            // Make sure it reports a valid four-digit Rev ID
                            comm.Write(kVerQuery);      // "?Ver\r\n"
                            strResponse = comm.Read();
                            if (Regex.Match(strResponse, @"R\d\d\d\d").Success)
                            {
                                // Must be either a XP2i or DD2i
                                comm.Write(kModQuery);  //"?MOD\r\n"
                                strResponse = comm.Read();

                                // If it does match "-DD" then it is a DD2i, otherwise is a XP2i
                                if (Regex.Match(strResponse, @".*-DD").Success)
                                {
                                    bIsDD2i = true; // connection established
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Ended in a finally block, as in ChassisXP2i.Identify.
                        comm.EndTransaction();
                    }
                }
            }
            catch (IOException ex)
            {
                System.Diagnostics.Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                System.Diagnostics.Trace.TraceError(ex.Message);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                System.Diagnostics.Trace.TraceError(ex.Message);
            }

            return bIsDD2i;
        }
        #endregion

        public ChassisXP2iDD(ref CommBase comm)
            : base(ref comm)
        {

        }



        #region overidde
        public override string QuickSummary //display this string in combobox deviceList
        {
            get
            {
                return "XP2iDD";
            }
        }

        #endregion
    }
}
