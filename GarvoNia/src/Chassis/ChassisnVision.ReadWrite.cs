/*
 * Reads and writes settings of the chassis over the shared _comm link with a line-based text
 * protocol, and each exchange runs inside a BeginTransaction/EndTransaction pair so that one
 * command and its reply are not interleaved with another. The typed reads for byte, Int16, Int32,
 * float and double all go through the four-argument ReadString. That method hands off to
 * s_ReadString, and then s_VerifyResponse splits the reply into a numeric response code and a data
 * string; typed values travel as hex text. Writes go through s_WriteString, or the private Write
 * helpers build them as "command value" strings and send them through ReadStrings so that the
 * caller can check the raw reply. WriteChanges walks the changed entries of the property bag,
 * sends each one, and marks it as written only after a non-negative response code. Status
 * properties query the device themselves only when the background monitor thread is not running.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.IO;
using NLog;
using System.Diagnostics;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Common.Communication;
using GarvoNia.Common.Util;
using GarvoNia.Chassis.Common;
using GarvoNia.Modules;
using GarvoNia.Chassis.Common.Properties;

 

namespace GarvoNia.Chassis
{
    public partial class ChassisnVision : ChassisBase
    {
        public override System.Drawing.Image Image
        {
            get
            {
                // The icon is chosen from the Model string: "NL" gets its own resource, and every
                // other value, including null, falls to the default icon.
                switch (Model)
                {
                    case "NL":
                        return GarvoNia.Chassis.Common.Properties.Resources.nVLabRef_48;
                    default:
                        return GarvoNia.Chassis.Common.Properties.Resources.nVision_48;
                }
            }
        }

        #region devoted to nVLab chassis at this time (4.1.1 - 2017/1/5  )
        private int ReadLoggingInterval()
        {
            // The default 1 is sent as "00000001" to ReadString and parsed back as hex, so a
            // failed read comes back as 1.
            int value = ReadInt32(kReadLoggingIntervalHEX, 1);

            return value;
        }

        private short ReadBacklightTimeout()
        {
            // maxint16 = 32767 > 10 minutes = 600 seconds
            return ReadInt16(kReadBacklightTimeoutHEX, 15);
        }
        #endregion



        #region Read commands
        /// <summary>
        /// Reads a reply as hex text and keeps only its first two characters, so "1A\r" becomes
        /// 0x1A (26); a reply shorter than two non-blank characters leaves the default in place.
        /// </summary>
        public override byte ReadByte(string strMessage, byte nDefaultValue)
        {
            byte nValue = nDefaultValue;
            try
            {
                // The default is handed to ReadString as two hex digits so that a returned default
                // parses back to the same byte.
                string strValue = ReadString(strMessage, nDefaultValue.ToString("X2"));
                if (strValue.Trim().Length >= 2)
                {
                    // Substring is taken from the untrimmed reply, while the Trim above is used
                    // only for the length check.
                    nValue = Convert.ToByte((strValue.Substring(0, 2)), 16);
                }
            }
            catch (FormatException ex)
            {
                Trace.TraceError(ex.Message);
            }
            catch (OverflowException ex)
            {
                Trace.TraceError(ex.Message);
            }

            return nValue;
        }
        /// <summary>
        /// Parses the whole reply as 16-bit hex with Convert.ToInt16, which reads four hex digits
        /// as two's complement, so "FFFF" gives -1 and "000F" gives 15.
        /// </summary>
        public override Int16 ReadInt16(string strMessage, Int16 nDefaultValue)
        {
            Int16 nValue = nDefaultValue;
            try
            {
                // The default is formatted as four hex digits, for example 15 as "000F", so a
                // returned default parses back to itself.
                string strValue = ReadString(strMessage, nDefaultValue.ToString("X4"));
                nValue = Convert.ToInt16(strValue, 16);
            }
            catch (FormatException ex)
            {
                Trace.TraceError(ex.Message);
            }
            catch (OverflowException ex)
            {
                Trace.TraceError(ex.Message);
            }

            return nValue;
        }

        /// <summary>
        /// Same scheme as ReadInt16 with eight hex digits; "0000012C" gives 300, and "FFFFFFFF"
        /// gives -1 because Convert.ToInt32 reads base 16 as two's complement.
        /// </summary>
        public override Int32 ReadInt32(string strMessage, Int32 nDefaultValue)
        {
            Int32 nValue = nDefaultValue;
            try
            {
                string strValue = ReadString(strMessage, nDefaultValue.ToString("X8"));
                // An empty reply is skipped here, so the default is kept rather than handing an
                // empty string to the converter.
                if(strValue.Length > 0)
                    nValue = Convert.ToInt32(strValue, 16);
            }
            catch (FormatException ex)
            {
                Trace.TraceError(ex.Message);
            }
            catch (OverflowException ex)
            {
                Trace.TraceError(ex.Message);
            }

            return nValue;
        }

        /// <summary>
        /// Float and single are the same type, so this only forwards to ReadSingle.
        /// </summary>
        public override float ReadFloat(string strMessage, float fDefaultValue)
        {
            return ReadSingle(strMessage, fDefaultValue);
        }

        /// <summary>
        /// Decodes the reply with AsciiHex.ToFloat only when it is exactly 8 characters after
        /// trimming; any other length returns the default.
        /// </summary>
        public override float ReadSingle(string strMessage, float fDefaultValue)
        {
            float fValue = fDefaultValue;
            // The default goes to ReadString as decimal text, for example 1.5 as "1.5", which is
            // not 8 characters long, so a returned default falls through the length check
            // unchanged.
            string strValue = ReadString(strMessage, fDefaultValue.ToString()).Trim();

            if (strValue.Length == 8)
            {
                fValue = AsciiHex.ToFloat(strValue);
            }

            return fValue;
        }

        public override double ReadDouble(string strMessage, double fDefaultValue)
        {
            double fValue = fDefaultValue;
            string strValue = ReadString(strMessage, fDefaultValue.ToString()).Trim();

            if (strValue.Length == 16)
            {
                fValue = AsciiHex.ToDouble(strValue);
            }

            return fValue;
        }


        /// <summary>
        /// Sends every command in a single transaction, joined as "a;b;c" plus kTerminator, then
        /// splits the replies back into one slot per command. Slots that got no reply stay null,
        /// and the array always has the same length as aCommands.
        /// </summary>
        public override string[] ReadStrings(string[] aCommands)
        {
            string[] strReadBuffer = new string[aCommands.Length];
            try
            {
                // If the transaction cannot be started, nothing is sent and every slot of the
                // returned array stays null.
                if (_comm.BeginTransaction() == true)
                {
                    try
                    {
                        for (int i = 0; i < aCommands.Length; i++)
                        {
                            _comm.Write(aCommands[i]);
                            if (i != (aCommands.Length - 1))
                                _comm.Write(";");
                        }
                        // The terminator is written once after the last command, not after each
                        // one.
                        _comm.Write(kTerminator);


                        string strResponse = string.Empty;
                        for (int i = 0; i < aCommands.Length; i++)
                        {
                            // Reads up to three chunks per command, stopping early once the
                            // buffered text holds a CR or LF; text left over from the previous
                            // command counts toward this check.
                            for (int j = 0; j < 3 && (strResponse.Contains("\r") == false && strResponse.Contains("\n") == false); j++)
                            {
                                    strResponse += _comm.Read();
                            }
                            if (strResponse.Length > 0)
                            {
                                //parse strRead
                                if (strResponse.Contains("\r") || strResponse.Contains("\n"))
                                {
                                    // "END" protocol, find index of kTerminator, capture string to right, knowing where strMessage ends
                                    int indexOfTerminator = strResponse.IndexOf('\r');
                                    // The later of the first CR and the first LF marks the split
                                    // point. For "ACK\r\nNAK\r\n", CR is at 3 and LF at 4, so
                                    // "ACK\r" is trimmed to "ACK" and "\nNAK\r\n" is trimmed to
                                    // "NAK\r\n" and kept for the next command. If only one of the
                                    // two characters is present, IndexOf returns -1 for the other
                                    // and Max picks the one that was found.
                                    indexOfTerminator = Math.Max(indexOfTerminator, strResponse.IndexOf('\n'));

                                    // The += works on a null slot, because appending to a null
                                    // string yields the appended text.
                                    strReadBuffer[i] += strResponse.Substring(0, indexOfTerminator).TrimEnd(null);
                                    strResponse = strResponse.Substring(indexOfTerminator).TrimStart(null);
                                }
                                else
                                {
                                    // "ASA" ack/nak
                                    strReadBuffer[i] += strResponse;
                                    // With no line end after three reads, the whole buffer goes to
                                    // this command and the buffer is cleared, so the next command
                                    // starts reading fresh.
                                    strResponse = string.Empty;
                                }
                            }
                        }
                    }
                    catch { }
                    finally { _comm.EndTransaction(); }
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (IOException)
            {
            }
            catch (Exception eX)
            {
                Trace.TraceError(eX.Message);
            }


            return strReadBuffer;
        }

        /// <summary>
        /// Convenience overload whose default is the empty string.
        /// </summary>
        public string ReadString(string strMessage)
        {
            return ReadString(strMessage, string.Empty);
        }

        /// <summary>
        /// Reads a binary block framed by a four-character "BIN|" header, and returns an empty
        /// array when the transaction is not acquired within the 500 timeout, when the header does
        /// not match, or when an error is caught.
        /// </summary>
        public byte[] ReadBinary(string strMessage)
        {
            // must lock this, should not be interrupted
            byte[] buffer = new byte[0];
            if (_comm.BeginTransaction(500))
            {
                // The port read timeout is raised to 1500 for this exchange and restored in the
                // finally block, so later text reads keep their own timeout.
                int saveReadTimeout = _comm.ReadTimeout;
                _comm.ReadTimeout = 1500;
                try
                {
                    _comm.Flush();
                    if (!strMessage.EndsWith(kTerminator))
                        _comm.Write(strMessage + kTerminator);
                    else
                        _comm.Write(strMessage);

                    // If the first header read is empty, the method waits 10 ms and tries once
                    // more before giving up.
                    string responseCode = _comm.Read(4, 4);
                    if (responseCode.Length == 0)
                    {
                        Thread.Sleep(10);
                        responseCode = _comm.Read(4, 4);                    
                    }
                    if (responseCode.Equals("BIN|"))
                    {
                        Thread.Sleep(1);
                        // After the header the block is read with ReadBIN, and the Read(10) that
                        // follows discards the trailing bytes so they are not taken as the reply
                        // to the next command.
                        buffer = _comm.ReadBIN(16, 3);
                        _comm.Read(10);
                    }
                    else
                        _comm.Flush();
                }
                catch (NullReferenceException eX) 
                {
                    Trace.TraceError(eX.Message);
                }
                catch (System.InvalidOperationException eX)
                {
                    Trace.TraceError(eX.Message);
                }
                catch (TimeoutException eX)
                {
                    Trace.TraceError(eX.Message);
                }
                catch (Exception eX)
                {
                    Trace.TraceError(eX.Message);
                }
                finally
                {
                    // EndTransaction and the timeout restore run in finally, so the link is
                    // released even when a read throws.
                    _comm.EndTransaction();
                    _comm.ReadTimeout = saveReadTimeout;
                }
            }

            return buffer;
        }

        /// <summary>
        /// Returns only the numeric code from the four-argument ReadString; on failure before
        /// verification this is int.MinValue.
        /// </summary>
        public int ReadResponseCode(string strMessage)
        {
            string strResponse = string.Empty;
            int nResponse;

            ReadString(strMessage, string.Empty, out nResponse, out strResponse);
            return nResponse;
        }

        /// <summary>
        /// Returns only the data part of the reply; the success flag and the response code are
        /// dropped.
        /// </summary>
        public override string ReadString(string strMessage, string strDefaultValue)
        {
            string strResponse = string.Empty;
            int nResponse;

            ReadString(strMessage, strDefaultValue, out nResponse, out strResponse);
            return strResponse;
        }



        /// <summary>
        /// Sends one command and reads one line-terminated reply, then lets s_VerifyResponse split
        /// it into a code and data. It returns true only when verification passes and the code is
        /// zero or more.
        /// </summary>
        private static bool s_ReadString(CommBase comm, string strMessage, string strDefaultValue, out int responseCode, out string responseData)
        {
            bool ret = false;
            // this is meant to handle a single read from the chassis that should contain a single response
            // acknowledge protocol
            // return Success -> NAK-n (3byte -> 8 character hex string)
            // return Readback -> ACK-n-<data/string/...> (3byte  -> * character hex string) 
            // readback is variable so the number read back may not be 11 characters
            responseData = strDefaultValue;
            // int.MinValue marks the case where no code was parsed; callers test for a negative
            // value to detect failure.
            responseCode = int.MinValue;
            try
            {
                string strReadBuffer = string.Empty;
                string strCommand = strMessage;
                // When the transaction is refused, nothing is sent and the empty buffer is still
                // passed to s_VerifyResponse below.
                if (comm.BeginTransaction() == true)
                {
                    try
                    {

                        // Input is flushed before writing so that stale bytes from an earlier
                        // exchange are not read as this reply.
                        comm.Flush();
                        comm.Write(strCommand);
                        if (!strMessage.EndsWith(kTerminator))
                            comm.Write(kTerminator);
           
                        // A short pause gives the device time to begin replying before the first
                        // read.
                        Thread.Sleep(1);

                        // we have a slow bus so we will wait 3-4 to cover the transaction to re-read and finish the read back
                        for (int i = 0; i < 3; i++)
                        {
                            string strCurrRead = comm.Read();
                            strReadBuffer += strCurrRead;

                            // Reading stops as soon as a CR or LF arrives; otherwise at most three
                            // reads are made and whatever has arrived is verified.
                            if (strReadBuffer.Contains("\r") || strReadBuffer.Contains("\n"))
                                break;
                        }
                    }
                    catch (Exception eX)
                    {
                        // The inner catch only rethrows, so the finally still releases the
                        // transaction and the outer handlers log the error.
                        throw eX;
                    }
                    finally { comm.EndTransaction(); }
                }

                // responseData is an out argument of s_VerifyResponse, which must assign it on any
                // normal return, so strDefaultValue survives only when this call is not reached or
                // throws.
                if (s_VerifyResponse(strReadBuffer, out responseCode, out responseData) &&
                    (responseCode >= 0))
                    ret = true;
            }
            catch (IOException eX)
            {
                Trace.TraceError(MethodBase.GetCurrentMethod().Name + "-");
                Trace.TraceError(eX.Message);
            }
            catch (Exception eX)
            {
                Trace.TraceError(MethodBase.GetCurrentMethod().Name + "-");
                Trace.TraceError(eX.Message);
            }



            return ret;
        }
        public override bool ReadString(string strMessage, string strDefaultValue, out int responseCode, out string responseData)
        {
            // Binds the static implementation to this chassis's own _comm link.
            return s_ReadString(_comm, strMessage, strDefaultValue, out responseCode, out responseData);
        }
        #endregion Read commands

        #region Write commands
        /// <summary>
        /// Writes and waits for the device reply, so the result reflects the device's
        /// acknowledgement.
        /// </summary>
        public override bool WriteString(string strWrite)
        {
            return WriteString(strWrite, true);
        }

        /// <summary>
        /// Sends one line and, when waitForResponse is set, reads a single chunk and verifies it; a
        /// failed verification or a negative response tag makes the result false and logs both the
        /// sent and the received text.
        /// </summary>
        private static bool s_WriteString(CommBase comm, string strWrite, bool waitForResponse)
        {
            // The result starts as true, so when no response is awaited and no error reaches the
            // outer catch, the method reports success without any check.
            bool isAck = true;
            try
            {
                string strReadBuffer = string.Empty;
                int nResponseTag = -1;

                if (comm.BeginTransaction() == true)
                {
                    try
                    {
                        comm.Flush();
                        // Only a single terminator is added, so a caller that already appended
                        // kTerminator does not send a second one.
                        if (!strWrite.EndsWith(kTerminator))
                            strWrite += kTerminator;
                        comm.Write(strWrite);

                        if (waitForResponse)
                        {
                            System.Threading.Thread.Sleep(1);
                            // Only one Read is made here, unlike s_ReadString, so a reply split
                            // across chunks is verified as whatever the first chunk holds.
                            strReadBuffer += comm.Read();
                        }
                    }
                    catch { }
                    finally
                    {
                        comm.EndTransaction();
                    }

                }

                // Verification runs even when the transaction was refused; the buffer is then
                // empty.
                if (waitForResponse)
                {
                    string strResponse2;
                    isAck = s_VerifyResponse(strReadBuffer, out nResponseTag, out strResponse2);
                    if ((isAck == false) || (nResponseTag < 0))
                    {
                        isAck = false;
                        // Each log line is stamped with the local hour, minute and second, two
                        // digits each, with -> for the sent line and <- for the received one.
                        Trace.TraceError(string.Format("{0:D2}:{1:D2}:{2:D2} -> {3}", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, strWrite));
                        Trace.TraceError(string.Format("{0:D2}:{1:D2}:{2:D2} <- {3}", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, strReadBuffer));
                    }
                }

            }
            catch (IOException eX)
            {
                isAck = false;
                Trace.TraceError(MethodBase.GetCurrentMethod().Name + "-");
                Trace.TraceError(eX.Message);
            }
            catch (Exception eX)
            {
                isAck = false;
                Trace.TraceError(MethodBase.GetCurrentMethod().Name + "-");
                Trace.TraceError(eX.Message);
            }

            return isAck;
        }

        /// <summary>
        /// Binds the static write to this chassis's _comm link.
        /// </summary>
        public override bool WriteString(string strWrite, bool waitForResponse)
        {
            return s_WriteString(_comm, strWrite, waitForResponse);
        }
        #endregion Write commands

        /// <summary>
        /// An empty string comes back when the serial number cannot be read.
        /// </summary>
        public override string ReadSerialNumber()
        {
            return ReadString(kReadSerialNumber, string.Empty);
        }

        public override string ReadModel()
        {
            return ReadString(kReadModel, string.Empty);
        }

        public override string ReadFirmwareVersion()
        {
            // queue old commands, not relevant with usb firmware
            return ReadString(kReadVersion, string.Empty);
        }
 

        /// <summary>
        /// Pushes every changed property to the device and marks each one as written only after an
        /// acceptable reply. Then it lets each module write its own changes. Downloads are
        /// suspended for the whole call.
        /// </summary>
        public override bool WriteChanges()
        {
            bool isSucccessful = true;

            try
            {
                // Suspended here and set back in finally to !MonitorChassis, so the final state
                // depends on monitoring and not on the state before the call.
                SuspendDownloads = true;
                int nResponseTag;
                string resp = string.Empty;
                string strRead = string.Empty;
                Hashtable changedObjects = new Hashtable();

                // Taking a copy as an array lets the loop reorder entries and mark properties as
                // written without changing the collection it walks.
                PropBase[] changedObjList = PropBag.ChangedPropObjFromLastWritten.ToArray();

                // nPreKeyIndex & nPostKeyIndex deal with sorting screens enabled & order
                // you need to enable screens prior to setting the order of the screens - function will break
                int nPreKeyIndex = -1;
                int nPostKeyIndex = -1;

                for (int i = 0; i < changedObjList.Length; i++)
                {
                    // get indices of pertitnent items that need to sort
                    if (changedObjList[i].Name == PROPKEY_SCREENORDER)
                        nPostKeyIndex = i;
                    else if (changedObjList[i].Name == PROPKEY_SCREENS_ENABLED)
                        nPreKeyIndex = i;
                }

                // Example: with the order entry at index 0 and the enabled entry at index 3, the
                // two swap, so the enabled list goes out first and the order list goes out at
                // index 3.
                if (nPreKeyIndex != -1 && nPostKeyIndex != -1)
                {
                    // The swap happens only when the order entry comes before the enabled entry.
                    if (nPostKeyIndex < nPreKeyIndex)
                    {
                        // if nPostKeyIndex < nPreKeyIndex, swap positions, otherwise order in array is correct
                        PropBase temp = changedObjList[nPostKeyIndex];
                        changedObjList[nPostKeyIndex] = changedObjList[nPreKeyIndex];
                        changedObjList[nPreKeyIndex] = temp;
                    }
                }
               

                // Each property has its own try block, so one failing write is logged and the rest
                // are still sent; a property that fails is simply not marked as written.
                foreach (PropBase tempPropObj in changedObjList)
                {
                    try
                    {

                        switch (tempPropObj.Name)
                        {
                        case PROPKEY_AUTOSHUTOFF_TIMEOUT:
                            // since we format the value arg to a string it's best to verify the response from the device back to the host here
                            // I am trying to not break the non-overridden Verify function in the base class
                            resp = WriteInt16(kWriteAutoshutoffTimeout, (short)AutoshutoffTimeout.TotalSeconds);
                            if (VerifyResponse(resp, out nResponseTag, out strRead) && (nResponseTag >= 0))
                                PropBag.SetLastWrittenToCurrent(PROPKEY_AUTOSHUTOFF_TIMEOUT);
                            break;

                        case PROPKEY_BACKLIGHT:
                            // since we format the value arg to a string it's best to verify the response from the device back to the host here
                            // I am trying to not break the non-overridden Verify function in the base class
                            resp = WriteUInt16(kWriteBacklightTimeout, (ushort)BacklightTimeout.TotalSeconds);
                            if (VerifyResponse(resp, out nResponseTag, out strRead) && (nResponseTag >= 0))
                                PropBag.SetLastWrittenToCurrent(PROPKEY_BACKLIGHT);

                            break;

                        case PROPKEY_LOGGINGINTERVAL:
                            // since we format the value arg to a string it's best to verify the response from the device back to the host here
                            // I am trying to not break the non-overridden Verify function in the base class
                            resp = WriteInt32(kWriteLoggingInterval, (int)LoggingInterval.TotalMilliseconds);
                            if (VerifyResponse(resp, out nResponseTag, out strRead) && (nResponseTag >= 0))
                                PropBag.SetLastWrittenToCurrent(PROPKEY_LOGGINGINTERVAL);
                            break;

                        case PROPKEY_MESSAGESTORE:
                            // The message is converted to ASCII hex with a length argument of 32
                            // before sending.
                            resp = WriteStringAsHEX(kWriteMessageStoreHEX, MessageStore, 32);
                            if (VerifyResponse(resp, out nResponseTag, out strRead) && (nResponseTag >= 0))
                            {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_MESSAGESTORE);
                            }
                            break;

                        case PROPKEY_ADMIN_PASSWORD:
                            resp = WriteUInt32(kWriteAdminPassword, (uint)AdminPassword);
                            if (VerifyResponse(resp, out nResponseTag, out strRead) && (nResponseTag >= 0))
                            {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_ADMIN_PASSWORD);
                                // A verified password write also clears the admin-password reset
                                // flag.
                                IsAdminPasswordReset = false;
                            }
                            break;

                        case PROPKEY_SCREENLOCK_PASSWORD:
                            resp = WriteUInt32(kWriteScreenLockPassword, (uint)ScreenLockPassword);
                            if (VerifyResponse(resp, out nResponseTag, out strRead) && (nResponseTag >= 0))
                                PropBag.SetLastWrittenToCurrent(PROPKEY_SCREENLOCK_PASSWORD);
                            break;

                        case PROPKEY_SCREENORDER:
                            List<byte> vScreenOrder = new List<byte>();
                            // Each ScreenID is converted to one byte in list order, so the device
                            // receives the order as sent.
                            List<ScreenID> sidScreenOrder = (List<ScreenID>)PropBag.GetCurrentValue(PROPKEY_SCREENORDER);
                            foreach (ScreenID screen in sidScreenOrder)
                                vScreenOrder.Add(System.Convert.ToByte(screen));

                            resp = WriteByteArray(kWriteScreenListOrder, vScreenOrder.ToArray());
                            if (VerifyResponse(resp, out nResponseTag, out strRead) && (nResponseTag >= 0))
                                PropBag.SetLastWrittenToCurrent(PROPKEY_SCREENORDER);
                            break;

                        case PROPKEY_SCREENS_ENABLED:
                            List<byte> vScreensEnabled = new List<byte>();
                            List<ScreenID> sidScreensEnabled = (List<ScreenID>)PropBag.GetCurrentValue(PROPKEY_SCREENS_ENABLED);
                            foreach (ScreenID screen in sidScreensEnabled)
                                vScreensEnabled.Add(System.Convert.ToByte(screen));

                            resp = WriteByteArray(kWriteScreenListEnabled, vScreensEnabled.ToArray());
                            if (VerifyResponse(resp, out nResponseTag, out strRead) && (nResponseTag >= 0))
                                PropBag.SetLastWrittenToCurrent(PROPKEY_SCREENS_ENABLED);
                            break;

                            // The serial number is marked as written without being sent, which
                            // removes it from the pending changes.
                            case PROPKEY_SERIAL_NUMBER:
                                //Do not set serial numbers on the device - this is a read only value
                                PropBag.SetLastWrittenToCurrent(PROPKEY_SERIAL_NUMBER);
                            break;

                            case PROPKEY_RUNTAGS_ENABLED:
                            // Run-tag settings are sent only from firmware 8.1 on; for example 8.0
                            // marks the property written without sending, while 8.1 or 9.x send
                            // the command.
                            if (FirmwareVersionMajor > 8 || (FirmwareVersionMajor == 8 && FirmwareVersionMinor >= 1))
                            {
                                // This write goes through ReadString, and only the response code
                                // is checked: any value of zero or more counts as accepted.
                                ReadString(String.Format(kWriteRunTagsEnabledFormat, Convert.ToByte(PropBag.GetCurrentValue(PROPKEY_RUNTAGS_ENABLED))), string.Empty, out nResponseTag, out strRead);
                                if (nResponseTag >= 0)
                                    PropBag.SetLastWrittenToCurrent(PROPKEY_RUNTAGS_ENABLED);
                            }
                            else
                                PropBag.SetLastWrittenToCurrent(PROPKEY_RUNTAGS_ENABLED);
                            break;
                            case PROPKEY_RUNTAGSLIST_ENABLED:
                            if (FirmwareVersionMajor > 8 || (FirmwareVersionMajor == 8 && FirmwareVersionMinor >= 1))
                            {
                                // Same firmware gate and acceptance rule as the run-tags-enabled
                                // write, with the flag sent as 0 or 1.
                                ReadString(String.Format(kWriteRunTagListEnabledFormat, Convert.ToByte(RunTagListEnabled)), string.Empty, out nResponseTag, out strRead);
                                if (nResponseTag >= 0)
                                    PropBag.SetLastWrittenToCurrent(PROPKEY_RUNTAGSLIST_ENABLED);
                            }
                            else
                                PropBag.SetLastWrittenToCurrent(PROPKEY_RUNTAGSLIST_ENABLED);
                            break;
                            case PROPKEY_RUNTAGS:
                            if (FirmwareVersionMajor > 8 || (FirmwareVersionMajor == 8 && FirmwareVersionMinor >= 1))
                            {
                                string strStreamRunTags = string.Empty;
                                // Builds a comma-separated list of tags, escaping each one before
                                // it is joined.
                                for (int i = 0; i < RunTags.Length; i++)
                                {
                                    string strRepresentation = this.RunTags[i];
                                    // escape characters that the device would otherwise interpret as separators
                                    strRepresentation = strRepresentation.Replace(@"\", @"\\");
                                    strRepresentation = strRepresentation.Replace(" ", @"\ ");
                                    strRepresentation = strRepresentation.Replace(",", @"\,");
                                    // Apostrophes and colons are written as the same
                                    // backslash-comma sequence that commas get; for example "a
                                    // b,c" becomes "a\ b\,c".
                                    strRepresentation = strRepresentation.Replace("'", @"\,");
                                    strRepresentation = strRepresentation.Replace(":", @"\,");

                                    if (i > 0)
                                        strStreamRunTags += "," + strRepresentation;
                                    else
                                        strStreamRunTags += strRepresentation;
                                }

                                ReadString(String.Format(kWriteRunTagsFormat, strStreamRunTags), string.Empty, out nResponseTag, out strRead);
                                if (nResponseTag >= 0)
                                    PropBag.SetLastWrittenToCurrent(PROPKEY_RUNTAGS);
                            }
                            else
                                PropBag.SetLastWrittenToCurrent(PROPKEY_RUNTAGS);
                            break;

                            case PROPKEY_SHOWCUSTOM_STARTUPSCREEN:
                            // The custom startup screen flag is sent only when the firmware major
                            // version is above 11; older firmware marks it written without
                            // sending.
                            if (FirmwareVersionMajor > 11)
                            {
                                ReadString(String.Format(kWriteShowCustomStartupScreen, Convert.ToByte(ShowCustomStartupScreen)), string.Empty, out nResponseTag, out strRead);
                                if (nResponseTag >= 0)
                                    PropBag.SetLastWrittenToCurrent(PROPKEY_SHOWCUSTOM_STARTUPSCREEN);
                            }
                            else
                                PropBag.SetLastWrittenToCurrent(PROPKEY_SHOWCUSTOM_STARTUPSCREEN);
                            break;

                            case PROPKEY_SHOWSCREEN_NUMBER:

                            // Below firmware 12.11 the flag lives in the configuration bits, so
                            // the current value is read, changed and written back; from 12.11 on a
                            // dedicated command is used.
                            if ((FirmwareVersionMajor < 12) || ((FirmwareVersionMajor == 12) && (this.FirmwareVersionMinor < 11)))
                            {
                                // write screen number flag to CFGBits? command, sent as a bit flag

                                if (ReadString(kReadCfgBitsHEX, string.Empty, out nResponseTag, out strRead))
                                {
                                    // The bits come back as hex text. For "001A", setting the flag
                                    // keeps 0x1A, and clearing it with the 0xFFF7 mask gives 0x12;
                                    // only bit 3 changes.
                                    UInt16 nCfgBitsReceived = System.Convert.ToUInt16(strRead, 16);
                                    if (ShowScreenNumber)
                                        nCfgBitsReceived |= 0x8;
                                    else
                                        nCfgBitsReceived &= 0xFFF7;

                                    resp = WriteUInt16(kWriteCfgBits, nCfgBitsReceived);
                                    // If the configuration-bits read fails, nothing is written and
                                    // the property stays unwritten.
                                    if (VerifyResponse(resp, out nResponseTag, out strRead) && (nResponseTag >= 0))
                                        PropBag.SetLastWrittenToCurrent(PROPKEY_SHOWSCREEN_NUMBER);
                                }
                            }
                            else if ((FirmwareVersionMajor > 12) || ((FirmwareVersionMajor == 12) && (this.FirmwareVersionMinor > 10)))
                            {
                                ReadString(String.Format(kWriteShowScreenNumber, Convert.ToByte(ShowScreenNumber)), string.Empty, out nResponseTag, out strRead);
                                if (nResponseTag >= 0)
                                    PropBag.SetLastWrittenToCurrent(PROPKEY_SHOWSCREEN_NUMBER);
                            }
                            else
                                PropBag.SetLastWrittenToCurrent(PROPKEY_SHOWSCREEN_NUMBER);

                            break;

                            default:
                            // An unknown property name clears the flag, but the flag is assigned
                            // again after the module loop.
                            isSucccessful = false;
                            break;
                        }


                    }
                    catch (Exception eX)
                    {
                        Trace.TraceError(eX.Message);
                    }

                } // propertyBag for loop


                bool bModuleChanged = false;
                // Each module writes only if it reports changes; bModuleChanged records whether
                // any module had changes, whether or not its write succeeded.
                for (int i = 0; i < _Modules.Count; i++)
                {
                    try
                    {
                        // write results to module properties of the chassis
                        bModuleChanged = bModuleChanged | _Modules[i].HasChanges;
                        if(_Modules[i].HasChanges)
                            isSucccessful &= _Modules[i].WriteChanges();
                    }
                    catch (Exception)
                    {
                    }
                }

                // The returned value is recomputed here from HasChanges alone, so it is true only
                // when HasChanges reports false after all the writes above.
                isSucccessful = this.HasChanges == false;

                // On firmware before major version 9, the stopwatch is restarted whenever the
                // chassis or a module still shows changes.
                if (this.FirmwareVersionMajor < 9)
                {
                    // if any values were modified, just signal the timer to delay updates for ~ 2s (basic nV functionality)
                    if (bModuleChanged || PropBag.ChangedPropObjFromLastWritten.Count > 0)
                    {
                        _swWriteChanges.Reset();
                        _swWriteChanges.Start();
                    }
                }
            }
            catch { }
            finally
            {
                // make sure we're always resuspended downloads if we're out of this state
                SuspendDownloads = !MonitorChassis;
            }

            return isSucccessful;
        }

#region Serial Functions
        /// <summary>
        /// Sends "command hexvalue" through ReadStrings as a single command and returns the raw
        /// reply so that the caller can verify it.
        /// </summary>
        private string WriteStringAsHEX(string strCommand, string value, byte length)
        {
            return ReadStrings(new string[] { strCommand + " " + AsciiHex.AsASCIIHex(value, length) })[0];
        }

        /// <summary>
        /// The value is written in decimal, for example 600 as "cmd 600"; the raw reply of the one
        /// command is returned.
        /// </summary>
        private string WriteUInt32(string strCommand, UInt32 value)
        {
            return ReadStrings(new string[] { strCommand + " " + value.ToString() })[0];
        }

        private string WriteInt32(string strCommand, Int32 value)
        {
            return ReadStrings(new string[] { strCommand + " " + value.ToString() })[0];
        }

        private string WriteUInt16(string strCommand, UInt16 value)
        {
            return ReadStrings(new string[] { strCommand + " " + value.ToString() })[0];
        }
        private string WriteInt16(string strCommand, Int16 value)
        {
            return ReadStrings(new string[] { strCommand + " " + value.ToString() })[0];
        }

        /// <summary>
        /// Bytes are sent as two-digit hex separated by commas, so {1, 10, 255} becomes "01,0A,FF";
        /// an empty array sends the command followed by a single space.
        /// </summary>
        private String WriteByteArray(string strCommand, byte[] aBytes)
        {
            string value = string.Empty;
            foreach (byte b in aBytes)
            {
                if (value.Length > 0)
                    value += ",";
                value += b.ToString("X2");
            }

            return ReadStrings(new string[] { strCommand + " " + value })[0];
        }
#endregion Serial Functions

        #region read status fields
        /// <summary>
        /// Retrieve the current number of runs stored in device memory
        /// </summary>
        public int NumRuns 
        {
            // While the monitor thread is alive the count comes from the cached _runs list, which
            // gives 0 if it is null, with no device traffic; otherwise the count is read from the
            // device with a default of 0.
            get
            {
                int num = 0;
                // use our background thread to retrieve this value, if its not alive we retrieve it ourselves
                if (_monitorChassisThread != null && _monitorChassisThread.IsAlive)
                {
                    if (_runs != null)
                        num = _runs.Count;
                }
                else
                {
                    num = ReadInt32(kReadNumRunsHEX, 0);
                }
                return num;
            }
        }

        /// <summary>
        /// Retrieve the status of the recording bit, as remarked by the device
        /// </summary>
        public bool IsRecording
        {
            // A fresh value is read only when the chassis is Operational and the monitor thread is
            // absent or stopped; otherwise the cached field is returned.
            get
            {
                // use our background thread to retrieve this value, if its not alive we retrieve it ourselves
                if (State == ChassisState.Operational)
                {
                    if (_monitorChassisThread == null || _monitorChassisThread.IsAlive == false)
                        _isRecording = System.Convert.ToBoolean(ReadByte(kReadIsRecordingHEX, 0));
                }
                return _isRecording;
            }

            // notify observers when the instance/class gets a change
            private set
            {
                // The event is raised only on a real change, so setting the same value twice
                // raises no notification.
                if (value != _isRecording)
                {
                    _isRecording = value;
                    OnPropertyChanged("IsRecording");
                }
            }
        }

        /// <summary>
        /// Retrieve a Boolean value indicating that the chassis is locked and ignoring front panel button commands.  When TRUE the 
        /// chassis is in locked mode and the entire device must be power cycled.  A chassis in this state must have the Screen Lock 
        /// Password sent to it through communications for the chassis to resume responding to front panel button commands.  When FALSE 
        /// the device has not been locked or has been resumed (unlocked) from being locked.
        /// </summary>
        public bool IsScreenLocked 
        { 
            get
            {
                // use our background thread to retrieve this value, if its not alive we retrieve it ourselves
                if (State == ChassisState.Operational)
                {
                    if (_monitorChassisThread == null || _monitorChassisThread.IsAlive == false)
                        _isScreenLocked = System.Convert.ToBoolean(ReadByte(kReadIsScreenLockedHEX, 0));
                }
                return _isScreenLocked;
            }
            protected set
            {
                _isScreenLocked = value;
            }
        }

        /// <summary>
        /// Retrieve a Boolean value indicating if the run list storage memory is now full: TRUE = memory is full
        /// </summary>
        public bool IsMemoryFull 
        { 
            get
            {
                // use our background thread to retrieve this value, if its not alive we retrieve it ourselves
                if (State == ChassisState.Operational)
                {
                    if (_monitorChassisThread == null || _monitorChassisThread.IsAlive == false)
                        _isMemoryFull = System.Convert.ToBoolean(ReadByte(kReadIsMemoryFullHEX, 0));
                }
                return _isMemoryFull;
            }
            protected set
            {
                _isMemoryFull = value;
            }
        }
#endregion


        #region Read commands for stored runs in device memory

        /// <summary>
        /// Reads from the cached run data with no device traffic; runNumber and moduleNum index
        /// directly into it.
        /// </summary>
        public int RunModulePosition(int runNumber, int moduleNum)
        {
            return _runs[runNumber].modules[moduleNum].sensor.SensorPosition;
        }
        #endregion

        #region ChassisBase overriden functions

        public override GarvoNia.Chassis.Common.ProductIDs ProductID
        {
            get { return ProductIDs.nVChassis; }
        }
        #endregion

        #region Firmware Updates



        /// <summary>
        /// Enable UPGRADE MODE for a module of the nV Chassis
        /// </summary>
        public Boolean EnableBootloadMode(Int32 moduleNumber)
        {
            Boolean isValid = false;
            // The command is built from the fixed prefix, the module number and the fixed suffix,
            // separated by spaces.
            string strCommand = String.Format("{0} {1} {2}", "MOD:EBL!", moduleNumber, "!@#$");


            // we try 10 times since some commands may be delayed and the port may not be ready yet

            for (int i = 0; !isValid && i < 10; i++)
            {
                // Both directions are flushed before each attempt so that a late reply to an
                // earlier attempt is not read as this one.
                _comm.Flush(true, true);
                Int32 nResponseCode;
                string response;
                
                isValid = ReadString(strCommand, String.Empty, out nResponseCode, out response);
                if (!isValid && nResponseCode < 0)
                {
                    // A negative code is logged as eight hex digits; int.MinValue, meaning no code
                    // was parsed, shows as 0x80000000.
                    Trace.TraceError(String.Format("{0} - responseCode = 0x{1}", strCommand, nResponseCode.ToString("X8")));
                }
            }

            return isValid;
        }




        public Boolean DisableBootloadMode(Int32 moduleNumber)
        {
            // A single attempt that waits for the device reply, unlike the retry loop used to
            // enable bootload mode.
            Boolean isValid = WriteString(String.Format("{0} {1} {2}", "MOD:DBL!", moduleNumber, "!@#$"));

            return isValid;
        }


        public Boolean EnableBootloadMode()
        {

            Boolean isValid = false;
            Boolean bIsClosed = false;

            // A corrupt program is treated as already being in bootload mode, and recording it in
            // _firmwareUpdateStartState makes later calls take this branch even after State
            // changes.
            if (_firmwareUpdateStartState == ChassisState.ProgramCorrupt ||
                 State == ChassisState.ProgramCorrupt)
            {
                isValid = true;
                _firmwareUpdateStartState = ChassisState.ProgramCorrupt;
            }
            else if (State == ChassisState.Operational || State == ChassisState.UpdatingFirmware)
            {
                // In any other state, such as Disconnected, no command is sent, and the check
                // below throws.
                if (BeginTransaction(1000) == true)
                {
                    try
                    {
                        // Write commands will throw CommunicationExceptions caught in a higher stack frame
                        bIsClosed = (_comm.IsOpen == false);
                        // A port opened here is closed again afterward, so the caller's open or
                        // closed state is kept.
                        if (bIsClosed)
                            _comm.Open();

                        // disabling RTS prevents the device from booting - provide a delay for the device to initialize firmware
                        _comm.RTS = false;
                        _comm.DTR = false;
                        // After RTS and DTR are lowered, a bare terminator is sent and the input
                        // is flushed 10 ms later, so the commands that follow start from an empty
                        // buffer.
                        _comm.Write(kTerminator);
                        System.Threading.Thread.Sleep(10);
                        _comm.Flush();

                        isValid = false;

                        for (int z = 0; !isValid && z < 3; z++)
                        {
                            Int32 nResponseCode;
                            string strResponseString;

                            // Up to three attempts are made, and only a response code of exactly 0
                            // counts as success here, unlike the zero-or-more rule used elsewhere.
                            if (ReadString("EBL! !@#$\r\n", String.Empty, out nResponseCode, out strResponseString) && nResponseCode == 0)
                                isValid = true;
                        }
                        if (bIsClosed)
                            _comm.Close();

                     }
                    catch (Exception) { }
                    finally { EndTransaction(); }
                }
            }

            // really sketchy here, two private variables doing the same jobs.
            if (!isValid && _firmwareUpdateStartState != ChassisState.ProgramCorrupt && State != ChassisState.ProgramCorrupt)
                throw new InvalidOperationException("Help");

            // we need to keep the _comm port in a state for updates
            if (bIsClosed)
            {
                // A port that was closed before the call is left closed.
                if(_comm.IsOpen)
                    _comm.Close();
            }
            else if (_comm.IsOpen == false)
            {
                // an active port is in the proper state for firmware updates
                _comm.DTR = true;
                // A port that was open before but has been closed is reopened with DTR raised,
                // ready for the update.
                _comm.Open();
            }

            return isValid;
        }


#endregion
    }
}
