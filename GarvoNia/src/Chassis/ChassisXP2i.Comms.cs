#region using
using System;
using System.Threading;
using GarvoNia.Common;
using GarvoNia.Common.Communication;
#endregion

namespace GarvoNia.Chassis
{
    /// <summary>
    /// The public text commands of the XP2i: a query is sent with the terminator and answered by
    /// one line; "N,0" is the gauge's answer to a command it does not know, "A,0" accepts a write.
    /// </summary>
    public partial class ChassisXP2i
    {
        #region public comms
        /// <summary>
        /// Passes false, so true only means the write ran inside a transaction without throwing; no
        /// reply is read.
        /// </summary>
        public override bool WriteString(string strWrite)
        {
            return WriteString(strWrite, false);
        }

        public override bool WriteString(string strWrite, bool waitForResponse)
        {
            bool result = false;
            // If the transaction cannot be started, nothing is sent and false is returned.
            if (_comm.BeginTransaction())
            {
                try
                {
                    // Flushing first drops any stale line, so the Read below pairs with this
                    // command.
                    _comm.Flush();
                    _comm.Write(strWrite);
                    // Without waiting, true comes back as soon as the write returns. With waiting,
                    // only an exact "A,0" line counts, after trimming.
                    result = !waitForResponse || _comm.Read().Trim() == "A,0";
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.Message);
                }
                finally
                {
                    // Once BeginTransaction succeeded, EndTransaction runs on every path,
                    // including after a logged exception.
                    _comm.EndTransaction();
                }
            }
            return result;
        }

        /// <summary>
        /// ReadSN runs without its own transaction or flush, unlike ReadString.
        /// </summary>
        public override string ReadSerialNumber()
        {
            return ReadSN();
        }

        public override string ReadModel()
        {
            return ReadString(kModQuery, string.Empty).Trim();
        }

        /// <summary>
        /// The extended version is preferred, as in ReadSummary; older gauges answer it with "N,0".
        /// </summary>
        public override string ReadFirmwareVersion()
        {
            string version = ReadString(kVerExQuery, string.Empty).Trim();
            if (version.Length == 0 || version == "N,0")
            {
                version = ReadString(kVerQuery, string.Empty).Trim();
            }
            return version;
        }

        /// <summary>
        /// The default comes back when the transaction cannot start or when the write or read
        /// throws. Otherwise the raw line is returned untrimmed.
        /// </summary>
        public override string ReadString(string strMessage, string strDefaultValue)
        {
            string value = strDefaultValue;
            if (_comm.BeginTransaction())
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strMessage);
                    value = _comm.Read();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError(ex.Message);
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            return value;
        }

        public override bool ReadString(string strMessage, string strDefaultValue, out int responseCode, out string responseData)
        {
            return VerifyResponse(ReadString(strMessage, strDefaultValue), out responseCode, out responseData);
        }

        /// <summary>
        /// Each command runs in its own transaction. A failed one leaves an empty string at its
        /// index, so the result is always as long as aCommands.
        /// </summary>
        public override string[] ReadStrings(string[] aCommands)
        {
            string[] aResponses = new string[aCommands.Length];
            for (int i = 0; i < aCommands.Length; i++)
            {
                aResponses[i] = ReadString(aCommands[i], string.Empty);
            }
            return aResponses;
        }

        public override bool VerifyResponse(string responseText, out int responseCode, out string responseData)
        {
            // Null, blank and "N,0" all fail with code -1 and empty data. Any other text passes
            // with code 0 and is returned trimmed.
            bool result = responseText != null && responseText.Trim().Length > 0 && responseText.Trim() != "N,0";
            responseCode = result ? 0 : -1;
            responseData = result ? responseText.Trim() : string.Empty;
            return result;
        }

        public override bool FirmwareUpdateAllowed()
        {
            return false;
        }

        public override Thread UpdateFirmware()
        {
            throw new NotSupportedException();
        }
        #endregion

        #region non-modular
        internal override bool InvokeBSL(int moduleNumber)
        {
            throw new NotSupportedException();
        }

        internal override bool ResetBSL(int moduleNumber)
        {
            throw new NotSupportedException();
        }

        internal override bool SetPassword(int moduleNumber, byte[] password)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
