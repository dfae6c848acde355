/*
 * Adds display, diagnostics, recording and settings helpers to the chassis, all working through
 * device commands sent over `_comm`. Memory dumps send address and length requests through
 * `ReadBinary` and append each reply to the caller's stream until a fixed size is reached. Memory
 * loads read the caller's stream in 116-byte chunks, hex-encode each chunk into a write command
 * and send it with `WriteString`. Settings pair a private property, which reads and writes
 * `PropBag` and raises `HasChanges`, with a public wrapper that throws `NotSupportedException` on
 * firmware that is too old and raises a typed change event. Module EEPROM reads run inside a comm
 * transaction: the sensor link is switched to the PC first and back to the chassis in a finally
 * block. Several readers change `_comm.ReadTimeout` for their transfer and restore it afterwards.
 */
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Common;
using static GarvoNia.Common.Unit;
using GarvoNia.Common.Util;
using GarvoNia.Modules;
using GarvoNia.Modules.nVisionModules;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using Prop = GarvoNia.Common.Prop;
using Properties = GarvoNia.Chassis.Common.Properties;

namespace GarvoNia.Chassis
{
    /// <summary>
    /// Chassis class for the nVision Model. 
    /// </summary>
    public partial class ChassisnVision : ChassisBase
    {
        #region Fields
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Case-insensitive pattern that matches text with "VID", at most one separator character,
        /// "0403", then "PID", at most one separator character and "9FA8" anywhere after it. The
        /// compiled form is shared by every instance.
        /// </summary>
        public static readonly Regex RegEx_nVisionVIDPID = new Regex("VID.?0403.*PID.?9FA8",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Baud rate that MaxBaud always accepts; it is public and writable, so changing it also
        /// changes which value the MaxBaud setter allows.
        /// </summary>
        public static int DefaultBaudRate = 115200;
        /// <summary>
        /// The only other baud rate the MaxBaud setter accepts besides DefaultBaudRate.
        /// </summary>
        private static int _R080005MaxBaudRate = 460800;

        /// <summary>
        /// Private exception that carries a message only; it can be thrown and caught only inside
        /// this class.
        /// </summary>
        private class NAKException : Exception
        {
            public NAKException(string message) : base(message)
            {
            }
        }

        #region Runs
        /// <summary>
        /// Event payload for run uploads: Status names the kind of change and Value carries the
        /// number that goes with it.
        /// </summary>
        public class UploadRunsEvent : EventArgs
        {
            public UploadStatus Status;
            public int Value;

            public enum UploadStatus
            {
                NewRun,
                NewPoints,
                ClearedRuns
            }

            public UploadRunsEvent(UploadStatus status, int value)
            {
                Status = status;
                Value = value;
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Gets the image associated with the passed in WindowId.
        /// DO NOT USE when loading screens that have embedded images (it omits the embedded images (graph axis, etc.). 
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Image GetScreenImage(ScreenID id)
        {
            var image = (Image)null;

            // Pairs such as SingleGraphLower and SingleGraphAverageLower fall through to the same
            // resource image, so both screens show one picture.
            switch (id)
            {
                case ScreenID.WID_AverageMeasurementLower:
                    image = Properties.Resources.AverageMeasurementLower; break;
                case ScreenID.WID_AverageMeasurementUpper:
                    image = Properties.Resources.AverageMeasurementUpper; break;
                case ScreenID.WID_SingleReadingBARO:
                    image = Properties.Resources.SingleReadingBARO; break;
                case ScreenID.WID_DifferentialReading:
                    image = Properties.Resources.DifferentialReading; break;
                case ScreenID.WID_DualReading:
                    image = Properties.Resources.DualReadingUpperLower; break;
                case ScreenID.WID_DualGraphUpperLower:
                    image = Properties.Resources.DualGraphUpperLower; break;
                case ScreenID.WID_DualGraphBAROLower:
                    image = Properties.Resources.DualGraphBAROLower; break;
                case ScreenID.WID_DualGraphBAROUpper:
                    image = Properties.Resources.DualGraphBAROUpper; break;
                case ScreenID.WID_SingleGraphBARO:
                    image = Properties.Resources.SingleGraphBARO; break;
                case ScreenID.WID_SingleGraphLower:
                case ScreenID.WID_SingleGraphAverageLower:
                    image = Properties.Resources.SingleGraphLower; break;
                case ScreenID.WID_SingleGraphUpper:
                case ScreenID.WID_SingleGraphAverageUpper:
                    image = Properties.Resources.SingleGraphUpper; break;
                case ScreenID.WID_SingleReadingLower:
                    image = Properties.Resources.SingleReadingLower; break;
                case ScreenID.WID_SingleReadingUpper:
                    image = Properties.Resources.SingleReadingUpper; break;
                case ScreenID.WID_SingleGraphDifferential:
                    image = Properties.Resources.SingleGraphDifferential; break;
                case ScreenID.WID_SingleNumPointsMeasurementLower:
                    image = Properties.Resources.SingleNumPointsMeasurementLower; break;
                case ScreenID.WID_SingleNumPointsMeasurementUpper:
                    image = Properties.Resources.SingleNumPointsMeasurementUpper; break;
                // IDs without a mapped resource get a new blank 255×160 bitmap instead of null, so
                // callers can always draw the result.
                default:
                    image = new Bitmap(255, 160); break;

            }//switch

            return image;
        }

        /// <summary>
        /// Reads the stored flag from PropBag and returns true when the key has never been set. The
        /// setter creates the key on first write and raises HasChanges.
        /// </summary>
        private bool _showScreenNumber
        {
            get
            {
                // return true for older firmware for now.
                return (PropBag.Contains(PROPKEY_SHOWSCREEN_NUMBER) ) ? (bool)PropBag.GetCurrentValue(PROPKEY_SHOWSCREEN_NUMBER) : true;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropBool), PROPKEY_SHOWSCREEN_NUMBER, false, value);
                this.OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// Public gate over _showScreenNumber: both accessors throw NotSupportedException below
        /// firmware 7.7. The setter raises two notifications, HasChanges from the private setter
        /// and then the typed ShowScreenNumber change.
        /// </summary>
        public bool ShowScreenNumber
        {
            get
            {
                // Version test: for example, 7.6 throws (major 7, minor 6 < 7), while 7.7 and 8.0
                // pass.
                if (FirmwareVersionMajor < 7 || (FirmwareVersionMajor == 7 && FirmwareVersionMinor < 7))
                    throw new NotSupportedException();

                return _showScreenNumber;
            }
            set
            {
                if (FirmwareVersionMajor < 7 || (FirmwareVersionMajor == 7 && FirmwareVersionMinor < 7))
                    throw new NotSupportedException();

                _showScreenNumber = value;
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.ShowScreenNumber, value));
            }
        }

        public event ImageEventHandler ImageEvent;

        /// <summary>
        /// Calls to this method are dropped unless the FACTORY symbol is defined where they are
        /// made. Exceptions from subscribers are traced and swallowed, so a failing handler does
        /// not abort the operation that raised the event.
        /// </summary>
        [Conditional("FACTORY")]
        private void FireImageEvent(ImageEventArgs.ImageEventType status, uint value, uint limit)
        {
            try
            {
                this.ImageEvent?.Invoke(this, new ImageEventArgs(status, value, limit));
            }
            catch (Exception exc)
            {
                Trace.TraceError(exc.Message);
            }
        }

        #region Diagnostics
        /// <summary>
        /// Needs firmware 7.8 or later; the version check sits outside the try, so
        /// NotSupportedException still reaches the caller, while every later error is swallowed.
        /// </summary>
        [Conditional("FACTORY")]
        public void ReadDiagInfo(Stream stream)
        {
            if (FirmwareVersionMajor < 7 || (FirmwareVersionMajor == 7 && FirmwareVersionMinor < 8))
                throw new NotSupportedException();

            try
            {
                // Does nothing while disconnected or recording, which leaves the stream untouched.
                if (this.Connected && !IsRecording)
                {

                    var reply = this.ReadString("DBG:DiagInfo?");
                    // Only the text before the first '|' is written; each comma-separated field
                    // becomes one ASCII line. For example, a reply of "A,B|C" writes "A\r\nB\r\n".
                    var string1 = reply.Split('|');
                    if (string1.Length >= 1)
                    {
                        byte[] terminator = { 0X0d, 0X0a };
                        foreach (var tmp in string1[0].Split(','))
                        {
                            var idata = Encoding.ASCII.GetBytes(tmp);
                            stream.Write(idata, 0, idata.Length);
                            stream.Write(terminator, 0, terminator.Length);
                        }

                    }
                }
            }
            catch
            {
                /*do not propagate*/
            }
        }

        /// <summary>
        /// Dumps 0x800000 bytes of flash into the stream. It needs firmware 7.8 or later and a
        /// connected, non-recording device; otherwise it returns without writing.
        /// </summary>
        [Conditional("FACTORY")]
        public void ReadFlash(Stream stream)
        {

            if (FirmwareVersionMajor < 7 || (FirmwareVersionMajor == 7 && FirmwareVersionMinor < 8))
                throw new NotSupportedException();

            if (this.Connected && !IsRecording)
            {

                var nib = (UInt32)0;
                var chunkMax = (UInt16)0x1000;

                // The loop advances by the number of bytes actually returned, so a short reply is
                // followed by a request starting right after its last byte.
                while (nib < 0x800000)
                {
                    // Address as 8 hex digits and maximum length as 4 hex digits, so the first
                    // request is "DBG:FLASH? 00000000 1000 BIN".
                    var cmd = string.Format("DBG:FLASH? {0:X8} {1:X4} BIN", nib, chunkMax);

                    var data = ReadBinary(cmd);

                    stream.Write(data, 0, data.Length);

                    nib += (UInt32)data.Length;
                }
            }
        }

        /// <summary>
        /// Erases the flash, waits for the erase to finish, then programs the stream's contents
        /// starting at address 0. It has no firmware or connection check of its own.
        /// </summary>
        [Conditional("FACTORY")]
        public void WriteFlash(Stream stream)
        {
            WriteString("DBG:FLE!" + kTerminator);

            var erased = false;
            while (erased == false)
            {
                var timer = new Stopwatch();
                timer.Start();

                Thread.Sleep(100);

                // Polls the erase percentage every 100 ms. No reply throws
                // InvalidOperationException, and a reply of 100 or more ends the wait.
                var replied = ReadString("DBG:EP?\r\n", "0", out var nbytes, out var erasePercent);
                if (replied)
                {
                    try
                    {
                        var percentErase = System.Convert.ToUInt32(erasePercent);
                        if (percentErase >= 100)
                            erased = true;
                    }
                    catch (Exception)
                    {
                        // A reply that does not parse as an unsigned number also ends the wait,
                        // treating the erase as finished.
                        erased = true;
                    }


                    if (timer.Elapsed.TotalMinutes > 2.0)
                        throw new InvalidOperationException();
                }
                else
                    throw new InvalidOperationException();

            }

            var totalBytes = 0;
            // Each write command carries at most 0x74 (116) bytes, so its length fits in the two
            // hex digits of the count field.
            var chunk = new byte[0X74];
            var nib = (UInt32)0;

            while (true)
            {
                var nbytes = stream.Read(chunk, 0, chunk.Length);
                if (nbytes <= 0) break;

                // Chunks made only of 0xFF bytes are not sent, but the address still advances
                // below, so later chunks keep their offset in the stream.
                var allFF = true;
                for (var i = 0; allFF & i < nbytes; i++)
                    if (chunk[i] != 0XFF)
                        allFF = false;

                if (allFF == false)
                {
                    // Format is 8-digit address, 2-digit count, then two hex characters per byte.
                    // For example, the second full chunk starts "DBG:FL! 00000074 74 " followed by
                    // 232 hex characters.
                    var cmd = string.Format("DBG:FL! {0:X8} {1:X2} ", nib, nbytes);
                    for (var i = 0; i < nbytes; i++)
                        cmd += chunk[i].ToString("X2");
                    cmd += kTerminator;

                    //try the write up to 10 times - try to recover from write failures
                    for (var retryCount = 0; retryCount < 10; retryCount++)
                    {
                        // Up to 10 attempts. After each failure it waits 500 ms, disconnects,
                        // waits 500 ms again and reconnects before resending the same command. The
                        // tenth failure throws InvalidOperationException.
                        if (WriteString(cmd))
                            break;
                        else if (retryCount == 9)
                            throw new InvalidOperationException();
                        else
                        {
                            Thread.Sleep(500);
                            this.Disconnect();
                            Thread.Sleep(500);
                            this.Connect(false, false);
                        }
                    }
                }
                else
                {
                    // While blank chunks are being skipped no command is sent, so a Ping goes out
                    // once more than 2 seconds have passed since the last data was read.
                    var totalSecSinceLastRead = (DateTime.Now - this._comm.LastReadDataTime).TotalSeconds;
                    if (totalSecSinceLastRead > 2.0)
                        this.Ping();
                }

                // The address always advances by the bytes read from the stream, whether the chunk
                // was sent or skipped.
                nib += (UInt32)nbytes;
                totalBytes += nbytes;
            }

        }

        /// <summary>
        /// Dumps 0x1000 bytes of EE memory with the same request loop as ReadFlash. It needs
        /// firmware 7.8 or later and a connected, non-recording device.
        /// </summary>
        [Conditional("FACTORY")]
        public void ReadEE(Stream stream)
        {
            if (FirmwareVersionMajor < 7 || (FirmwareVersionMajor == 7 && FirmwareVersionMinor < 8))
                throw new NotSupportedException();

            if (this.Connected && !IsRecording)
            {

                // The read timeout is set to 1 second for the transfer and restored in finally,
                // even when a read throws.
                var currenttimeout = _comm.ReadTimeout;
                _comm.ReadTimeout = 1000;

                try
                {
                    var nib = (UInt32)0;
                    var chunkMax = (UInt16)0x1000;

                    // Requests ask for up to 0x1000 bytes from the current address; the loop stops
                    // once the running total reaches 0x1000.
                    while (nib < 0x1000)
                    {
                        var cmd = string.Format("DBG:EE? {0:X8} {1:X4} BIN", nib, chunkMax);

                        var data = ReadBinary(cmd);

                        stream.Write(data, 0, data.Length);

                        nib += (UInt32)data.Length;
                    }
                }
                finally
                {
                    _comm.ReadTimeout = currenttimeout;
                }
            }
        }

        /// <summary>
        /// Writes the stream into EE memory in 116-byte chunks. Unlike the readers, it has no
        /// firmware or connection check.
        /// </summary>
        [Conditional("FACTORY")]
        public void WriteEE(Stream stream)
        {
            var currenttimeout = _comm.ReadTimeout;
            // The previous timeout is restored in the finally block below, so the 10-second value
            // applies only to this transfer.
            _comm.ReadTimeout = 10000;  // erasing might take a while so wait 10 seconds for a reply; default read timeout is 1 second

            try
            {

                // The upper write limit comes from REC_REPLY_RECORDING and is one lower on
                // firmware up to and including 12.6.
                var maxnibs = REC_REPLY_RECORDING;
                if (FirmwareVersionMajor < 12 || (FirmwareVersionMajor == 12 && FirmwareVersionMinor <= 6))
                    maxnibs--;    // this is hack to account for modifications made to original EE contents that became part of firmware

                var totalbytes = (UInt32)0;

                var chunk = new byte[0x74];
                var nib = (UInt32)0;

                while (true)
                {
                    var nbytes = stream.Read(chunk, 0, chunk.Length);
                    if (nbytes <= 0)
                        break;

                    // Clips the last chunk so no byte is written at or past the limit. For
                    // example, with 20 bytes left before the limit and 116 read, only 20 are sent.
                    if (nib + nbytes > maxnibs)
                        nbytes = (int)(maxnibs - nib);

                    // Unlike flash, the EE address uses 4 hex digits; the count uses 2.
                    var cmd = string.Format("DBG:EE! {0:X4} {1:X2} ", nib, nbytes);
                    for (var i = 0; i < nbytes; i++)
                        cmd += chunk[i].ToString("X2");
                    cmd += kTerminator;

                    var success = false;
                    // Same recovery as WriteFlash: up to 10 sends, with a disconnect and reconnect
                    // between failures. The loop stops at the first success.
                    for (var i = 0; i < 10 && !success; i++)
                    {
                        success = WriteString(cmd);
                        if (!success)
                        {
                            Thread.Sleep(500);
                            this.Disconnect();
                            Thread.Sleep(500);
                            this.Connect(false, false);
                        }
                    }
                    // Only after all 10 attempts fail does the method throw, which ends the
                    // transfer partway through the stream.
                    if (!success)
                        throw new InvalidOperationException();

                    nib += (UInt32)nbytes;
                    totalbytes += (UInt32)nbytes;
                }

            }
            finally
            {
                _comm.ReadTimeout = currenttimeout;
            }


        }

        /// <summary>
        /// Dumps 0x800 bytes of NVRAM with a 1-second read timeout that is restored in finally. It
        /// needs firmware 7.8 or later and a connected, non-recording device.
        /// </summary>
        [Conditional("FACTORY")]
        public void ReadNVRAM(Stream stream)
        {

            if (FirmwareVersionMajor < 7 || (FirmwareVersionMajor == 7 && FirmwareVersionMinor < 8))
                throw new NotSupportedException();

            if (this.Connected && !IsRecording)
            {

                var currenttimeout = _comm.ReadTimeout;
                _comm.ReadTimeout = 1000;

                try
                {
                    var nib = (UInt32)0;
                    var chunkMax = (UInt16)0x800;

                    // The request size and the stop point are both 0x800, so a full first reply
                    // ends the loop after one request.
                    while (nib < 0x800)
                    {
                        var cmd = string.Format("DBG:NVRAM? {0:X4} {1:X4} BIN", nib, chunkMax);

                        var data = ReadBinary(cmd);

                        stream.Write(data, 0, data.Length);

                        nib += (UInt32)data.Length;
                    }
                }
                finally
                {
                    _comm.ReadTimeout = currenttimeout;
                }
            }
        }

        /// <summary>
        /// Sends the stream as NVRAM write commands in 116-byte chunks from address 0. It has no
        /// version, connection or retry handling.
        /// </summary>
        [Conditional("FACTORY")]
        public void WriteNVRAM(Stream stream)
        {

            var totalbytes = 0;
            var chunk = new byte[0x74];
            var nib = 0;

            while (true)
            {
                var nbytes = stream.Read(chunk, 0, chunk.Length);
                if (nbytes <= 0) break;

                // Uses a 4-digit address and a 2-digit count, in the same layout as the EE write
                // command.
                var cmd = string.Format("DBG:NV! {0:X4} {1:X2} ", nib, nbytes);
                for (var i = 0; i < nbytes; i++)
                    cmd += chunk[i].ToString("X2");
                cmd += kTerminator;

                // The result of WriteString is not checked, so the address advances even when a
                // send fails.
                WriteString(cmd);

                nib += nbytes;
                totalbytes += nbytes;
            }


        }
        #endregion

        #region ModuleEE
        /// <summary>
        /// Reads length bytes of module EEPROM at offset from slot 1 to 3 and returns them as the
        /// hex text of the reply. Any other slot throws InvalidOperationException. It returns
        /// false, with val empty, when comm is missing or closed, the transaction cannot start, or
        /// the reply lacks the expected prefix.
        /// </summary>
        public override bool ReadModuleEE(byte slotNumber, ushort offset, out string val, byte length)
        {
            var rval = false;
            val = string.Empty;

            var deviceid = 0;
            // Slot numbers map one-to-one onto device IDs 1 to 3, so deviceid is never 0 past this
            // switch.
            switch (slotNumber)
            {
                case 1:
                    deviceid = 1;
                    break;
                case 2:
                    deviceid = 2;
                    break;
                case 3:
                    deviceid = 3;
                    break;

                default:
                    throw new InvalidOperationException();
            }

            if (deviceid > 0 && this._comm != null)
            {
                if (this._comm.IsOpen)
                {
                    // The command runs only if a transaction can be started; otherwise the method
                    // returns false without touching the module.
                    if (this._comm.BeginTransaction())
                    {
                        try
                        {

                            // For example, offset 0x0010 and length 4 give "md00100004", then CR
                            // LF and then kTerminator.
                            var cmd = $"md{offset:X4}{(ushort)length:X4}\r\n{kTerminator}";
                            // The link is switched to the PC before the module command is sent.
                            // The finally block always switches it back to the chassis and ends
                            // the transaction, even when DirectWriteToModule throws.
                            this.SensorToPC(deviceid);
                            var success = this.DirectWriteToModule(deviceid, cmd, out var response);
                            if (success)
                            {
                                var substr = response.Trim();
                                // A valid reply starts with 'r'; everything after it, trimmed, is
                                // returned as the value.
                                if (substr.StartsWith("r"))
                                {
                                    val = substr.Substring(1).TrimEnd();    // trimming off whitespace to prevent corruption of readback values (blank module parts are recognized as "FFFF" instead of "FFFFFFFF"

                                    rval = true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                        finally
                        {
                            this.SensorToChassis(deviceid);
                            this._comm.EndTransaction();
                        }
                    }
                }
            }

            return rval;

        }

        /// <summary>
        /// Reads one byte of module EEPROM at offset from bays 1 to 3. It uses the same
        /// transaction, link switching and 'r' reply check as the string overload.
        /// </summary>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out byte val)
        {
            var rval = false;
            // Stays 0xFF when the method returns false, so callers that ignore the result see a
            // blank-looking byte.
            val = 0xFF;

            var deviceid = 0;
            switch (bayNumber)
            {
                case 1:
                    deviceid = 1;
                    break;
                case 2:
                    deviceid = 2;
                    break;
                case 3:
                    deviceid = 3;
                    break;

                default:
                    throw new InvalidOperationException();
            }

            if (deviceid > 0 && this._comm != null)
            {
                if (this._comm.IsOpen)
                {
                    if (this._comm.BeginTransaction())
                    {
                        try
                        {

                            // Marshal.SizeOf of a byte is 1, so the length field is always "0001";
                            // unlike the string overload, no CR LF comes before kTerminator.
                            var cmd = $"md{offset:X4}{(ushort)Marshal.SizeOf(val):X4}{kTerminator}";
                            this.SensorToPC(deviceid);
                            var success = this.DirectWriteToModule(deviceid, cmd, out var response);
                            if (success)
                            {
                                var substr = response.Trim();
                                if (substr.StartsWith("r"))
                                {
                                    // The hex text after 'r' is converted to a single byte; a
                                    // reply that does not convert lets the exception reach the
                                    // caller after cleanup.
                                    val = AsciiHex.ToByte(substr.Substring(1).TrimEnd());    // trimming off whitespace to prevent corruption of readback values (blank module parts are recognized as "FFFF" instead of "FFFFFFFF"

                                    rval = true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                        finally
                        {
                            this.SensorToChassis(deviceid);
                            this._comm.EndTransaction();
                        }
                    }
                }
            }

            return rval;

        }

        #endregion

        /// <summary>
        /// Shows a title and message on the device, but only while connected and not in diagnostic
        /// mode; otherwise nothing is sent.
        /// </summary>
        public void ShowMessage(string title, string message)
        {
            if (Connected && !_diagMode)
            {
                // The length is cast to byte, so titles and messages longer than 255 characters
                // have their stated length wrapped modulo 256.
                WriteStringAsHEX("DBG:SMT! HEX", title, (byte)title.Length);

                WriteStringAsHEX("DBG:SM! HEX", message, (byte)message.Length);

                // 0x13 is formatted with {0}, so the command sent is "SI! 19" in decimal.
                WriteString(string.Format("SI! {0}", 0x13));
            }
        }

        #region ReadData

        /// <summary>
        /// Checks to see if the Chassis is currently recording
        /// </summary>
        /// <returns>Value in RecordRequestResult, RecordRequestResult.ack will return the acknowledgement of the last issued request as "Ping will set ack to 0</returns>
        public RecordRequestResult GetRecordingStatus()
        {
            // The response code is decoded by CheckRecordRequestResult, which combines the
            // recording state with the status code of the last request.
            string cmd = kGetRecordingStatus;
            var result = ReadResponseCode(cmd);
            return CheckRecordRequestResult((uint)result);
        }

        /// <summary>
        /// Tells the Chassis to start recording
        /// </summary>
        /// <param name="runtags">can be null or or blank string indicating user provided no runtags</param>
        /// <returns>Value in RecordRequestResult, RecordRequestResult.ack will return the acknowledgement of the last issued request</returns>
        public RecordRequestResult StartRecording(string runtags)
        {
            // Without run tags, or on firmware below 8.1, the plain start command is sent.
            string cmd = kStartRecording;

            //send runtags for new run
            if ((FirmwareVersionMajor > 8 || (FirmwareVersionMajor == 8 && FirmwareVersionMinor >= 1)) && RunTagsEnabled)
            {
                // Null, empty or whitespace-only tags become one space, so the HEX payload is
                // never empty.
                if (string.IsNullOrEmpty(runtags) || string.IsNullOrWhiteSpace(runtags))
                {
                    runtags = " ";   //empty run tags.
                }

                // The firmware check above is evaluated first, so RunTagsEnabled, which throws
                // below 8.1, is only read on firmware that supports it.
                cmd = $"{kStartRecording} HEX {AsciiHex.AsASCIIHex(runtags, (byte)runtags.Length)}"; // terminator will get added by ChassisComm
            }


            var result = ReadResponseCode(cmd);
            return CheckRecordRequestResult((uint)result);
        }

        /// <summary>
        /// Stop Recording
        /// </summary>
        /// <returns>Value of RecordRequestResult, ack will return the acknowledgement of the last issued request</returns>
        public RecordRequestResult StopRecording()
        {
            string cmd = kStopRecording;
            var result = ReadResponseCode(cmd);
            return CheckRecordRequestResult((uint)result);
        }

        /// <summary>
        /// Check the result of the RECORD? HEX request
        /// </summary>
        /// <param name="reply">Reply could be NAK, so 0x8000 would indicate NAK</param>
        /// <returns>0 success, ACK if "" result (or other non-zero value)</returns>
        private ChassisnVision.RecordRequestResult CheckRecordRequestResult(uint reply)
        {
            // Builds the result as a flag combination: one flag for recording and one for the
            // status code.
            var rval = RecordRequestResult.no_flag;

            // Replies carrying the header bits are decoded; a bare 0 is success; anything else is
            // invalid.
            if ((reply & REC_REPLY_HEADER) == REC_REPLY_HEADER)
            {
                // Clears bits 31 and 22 before the state and status bits are tested.
                reply &= 0x7FBFFFFF;
                // When the recording bit is absent, the not-recording bit must be present; a reply
                // with neither is rejected outright.
                if ((reply & REC_REPLY_RECORDING) == REC_REPLY_RECORDING)
                    rval |= RecordRequestResult.recording;
                else if ((reply & REC_REPLY_NOT_RECORDING) != REC_REPLY_NOT_RECORDING)
                    return RecordRequestResult.invalid_result;

                // Clears bits 12 and 13, and the rest must equal one status code exactly. For
                // example, recording with a leftover of 0x115 gives recording | memory_full.
                reply &= 0xFFFFCFFF;

                // Any leftover value not in this list replaces the whole result with
                // invalid_result, dropping the recording flag too.
                switch (reply)
                {
                    case 0:
                        rval |= RecordRequestResult.ok;
                        break;
                    case 0x112:
                        rval |= RecordRequestResult.erasing_in_progress;
                        break;
                    case 0x113:
                        rval |= RecordRequestResult.complete_operation;
                        break;
                    case 0x114:
                        rval |= RecordRequestResult.please_wait;
                        break;
                    case 0x115:
                        rval |= RecordRequestResult.memory_full;
                        break;
                    case 0x116:
                        rval |= RecordRequestResult.replace_batteries;
                        break;
                    default:
                        rval = RecordRequestResult.invalid_result;
                        break;
                }
            }
            else if (reply == 0)    // pre R080200 had no REC bits
            {
                rval = RecordRequestResult.ok;
            }
            else
            {
                return RecordRequestResult.invalid_result;
            }

            return rval;
        }
        #endregion

        #region Misc
        /// <summary>
        /// Estimates how long the device can record with the given screens. It counts channels,
        /// picks a per-count base value, scales it by LoggingInterval and formats it into
        /// strDestination with a value and a unit. Returns strInvalid when nothing is counted, and
        /// an empty string if formatting fails.
        /// </summary>
        public string CalculateRecordingTime(List<ScreenID> Screens, string strDestination,
            string strInvalid)
        {
            var recordInterval = "";

            var upperPressUsed = false;
            var lowerPressUsed = false;
            var diffPressUsed = false;
            var avgPressUsed = false;
            var HasIMV = false;

            // Starts with one count per enabled BARO module; screens below add channels on top of
            // it.
            var nbaro = 0;
            var hasUpper = false;
            var hasLower = false;
            try
            {
                foreach (ModuleBase module in this.Modules)
                {
                    if (module is ModuleBARO && (module as ModuleBARO).Enabled)
                        nbaro++;
                    // Only installed modules count: slot 1 sets hasLower and slot 2 sets hasUpper,
                    // which gate every screen case below.
                    if (module.Type != ModuleBase.ModuleTypes.Empty &&
                        module.Type != ModuleBase.ModuleTypes.Unknown && (int)module.Type != 0)
                    {
                        if (module.SlotNumber == 1)
                            hasLower = true;
                        else if (module.SlotNumber == 2)
                            hasUpper = true;
                    }
                }

                // Each channel kind is counted once, however many screens use it. For example,
                // DualReading followed by SingleGraphUpper adds 2, not 3.
                foreach (var scrID in Screens)
                    switch (scrID)
                    {
                        case ScreenID.WID_SingleReadingUpper:
                        case ScreenID.WID_SingleReadingMA20Upper:
                        case ScreenID.WID_SingleGraphUpper:
                            if (!upperPressUsed && hasUpper)
                            {
                                upperPressUsed = true;
                                nbaro++;
                            }

                            break;
                        case ScreenID.WID_SingleReadingLower:
                        case ScreenID.WID_SingleReadingMA20Lower:
                        case ScreenID.WID_SingleGraphLower:
                            if (!lowerPressUsed && hasLower)
                            {
                                lowerPressUsed = true;
                                nbaro++;
                            }

                            break;

                        case ScreenID.WID_DualGraphUpperLower:
                        case ScreenID.WID_DualReading:
                            if (!lowerPressUsed && hasLower)
                            {
                                lowerPressUsed = true;
                                nbaro++;
                            }

                            if (!upperPressUsed && hasUpper)
                            {
                                upperPressUsed = true;
                                nbaro++;
                            }

                            break;
                        // Average screens count both an average channel and the plain pressure
                        // channel of their side, so a lone lower average screen adds 2.
                        case ScreenID.WID_AverageMeasurementLower:
                        case ScreenID.WID_SingleGraphAverageLower:
                            if (!avgPressUsed && hasLower)
                            {
                                avgPressUsed = true;
                                nbaro++;
                            }

                            if (!lowerPressUsed && hasLower)
                            {
                                lowerPressUsed = true;
                                nbaro++;
                            }

                            break;
                        case ScreenID.WID_AverageMeasurementUpper:
                        case ScreenID.WID_SingleGraphAverageUpper:
                            // The upper average screens use the HasIMV flag for their extra
                            // channel, kept separate from the lower side's avgPressUsed.
                            if (!HasIMV && hasUpper)
                            {
                                HasIMV = true;
                                nbaro++;
                            }

                            if (!upperPressUsed && hasUpper)
                            {
                                upperPressUsed = true;
                                nbaro++;
                            }

                            break;
                        case ScreenID.WID_DifferentialReading:
                        case ScreenID.WID_SingleGraphDifferential:
                            // The differential channel needs modules in both slots, but the lower
                            // and upper channels are still counted on their own. For example, with
                            // only a lower module this screen adds 1.
                            if (!diffPressUsed && hasUpper & hasLower)
                            {
                                diffPressUsed = true;
                                nbaro++;
                            }

                            if (!lowerPressUsed && hasLower)
                            {
                                lowerPressUsed = true;
                                nbaro++;
                            }

                            if (!upperPressUsed && hasUpper)
                            {
                                upperPressUsed = true;
                                nbaro++;
                            }

                            break;
                        case ScreenID.WID_DualGraphBAROUpper:
                            if (!upperPressUsed && hasUpper)
                            {
                                upperPressUsed = true;
                                nbaro++;
                            }

                            break;
                        case ScreenID.WID_DualGraphBAROLower:
                            if (!lowerPressUsed && hasLower)
                            {
                                lowerPressUsed = true;
                                nbaro++;
                            }

                            break;
                        case ScreenID.WID_SingleNumPointsMeasurementLower:
                            if (!lowerPressUsed && hasLower)
                            {
                                lowerPressUsed = true;
                                nbaro++;
                            }

                            break;
                        case ScreenID.WID_SingleNumPointsMeasurementUpper:
                            if (!upperPressUsed && hasUpper)
                            {
                                upperPressUsed = true;
                                nbaro++;
                            }

                            break;
                        default:
                            break;
                    } //foreach
            }
            catch
            {
                /*don't log or alert*/
            }

            try
            {
                // Exceptions in the counting loop are swallowed, so nbaro may be partial. When
                // nothing was counted, every installed module counts as one channel.
                if (nbaro == 0)
                    foreach (var module in this.Modules)
                        if (module.Type != ModuleBase.ModuleTypes.Empty &&
                            module.Type != ModuleBase.ModuleTypes.Unknown && (int)module.Type != 0)
                            nbaro++;

                // Counts above 6 match no case and keep this starting value.
                double estimate = 951024;
                switch (nbaro)
                {
                    case 0:
                        estimate = 0;
                        break;
                    case 1:
                        estimate = 951024;
                        break;
                    case 2:
                        estimate = 592864;
                        break;
                    case 3:
                        estimate = 430664;
                        break;
                    case 4:
                        estimate = 338144;
                        break;
                    case 5:
                        estimate = 278344;
                        break;
                    case 6:
                        estimate = 236520;
                        break;
                    default:
                        break;
                }

                // Zero channels means no estimate, and the caller's invalid text is returned.
                if (estimate == 0)
                    recordInterval = strInvalid;
                else
                {
                    var interval = LoggingInterval;

                    var unit = "";
                    // The base value is multiplied by the interval in seconds. For example, 4
                    // channels at a 1-second interval give 338144 seconds.
                    estimate = estimate * interval.TotalSeconds;
                    // The unit is picked by size. Continuing the example, 338144 s is at least
                    // 86400, so it becomes 338144 / 86400 ≈ 3.91, rounded to 3.9 days.
                    if (estimate < 60.0)
                    {
                        estimate = Math.Round(estimate);
                        unit = "seconds";
                    }
                    else if (estimate < 3600.0)
                    {
                        estimate = estimate / 60.0;
                        estimate = Math.Round(estimate, 1);
                        unit = "minutes";
                    }
                    else if (estimate < 86400.0) // seconds in one day
                    {
                        estimate = estimate / 60.0 / 60.0;
                        estimate = Math.Round(estimate, 1);
                        unit = "hours";
                    }
                    else
                    {
                        estimate = estimate / 60.0 / 60.0 / 24.0;
                        estimate = Math.Round(estimate, 1);
                        unit = "days";
                    }

                    // strDestination receives the rounded number as {0} and the unit word as {1}.
                    recordInterval = string.Format(strDestination, estimate, unit);
                }
            }
            catch
            {
                /*don't log or alert*/
                recordInterval = string.Empty;
            }

            return recordInterval;
        }

        /// <summary>
        /// The setter ignores every value except DefaultBaudRate and 460800, leaving the previous
        /// value unchanged.
        /// </summary>
        public int MaxBaud
        {
            get { return _maxBaud; }
            set
            {
                if (value == DefaultBaudRate || value == _R080005MaxBaudRate)
                    _maxBaud = value;
            }
        }

        /// <summary>
        /// User has the ability to assign tags to differentiate between runs
        /// </summary>
        private string[] _runTags
        {
            get
            {
                // Returns null when no tags have been stored yet; the setter creates the key on
                // first write.
                if (PropBag.Contains(PROPKEY_RUNTAGS))
                    return (string[])PropBag.GetCurrentValue(PROPKEY_RUNTAGS);

                return null;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropStringArray), PROPKEY_RUNTAGS,
                    false, value);
                this.OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// Public access to the run tags for firmware 8.1 and later; both accessors throw
        /// NotSupportedException on older firmware.
        /// </summary>
        public string[] RunTags
        {
            get
            {

                if (FirmwareVersionMajor < 8 || (FirmwareVersionMajor == 8 && FirmwareVersionMinor < 1))
                {
                    throw new NotSupportedException($"Firmware version {FirmwareVersion} does not support Run Tags");
                }

                return _runTags;
            }
            set
            {

                if (FirmwareVersionMajor < 8 || (FirmwareVersionMajor == 8 && FirmwareVersionMinor < 1))
                {
                    throw new NotSupportedException($"Firmware version {FirmwareVersion} does not support Run Tags");
                }

                _runTags = value;

                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.RunTagList, value));
            }

        }

        /// <summary>
        /// False when the key is absent, so a device with no saved setting reads as run tags
        /// disabled.
        /// </summary>
        private bool _RunTagsEnabled
        {
            get
            {
                return PropBag.Contains(PROPKEY_RUNTAGS_ENABLED) &&
                       (bool)PropBag.GetCurrentValue(PROPKEY_RUNTAGS_ENABLED);
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropBool), PROPKEY_RUNTAGS_ENABLED,
                     false, value);
                this.OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// The setter turns the tag list flag on or off together with the enable flag, and raises
        /// only HasChanges, twice, not a typed change event.
        /// </summary>
        public bool RunTagsEnabled
        {
            get
            {
                if (FirmwareVersionMajor < 8 || (FirmwareVersionMajor == 8 && FirmwareVersionMinor < 1))
                {
                    throw new NotSupportedException($"Firmware version {FirmwareVersion} does not support Run Tags");
                }

                return _RunTagsEnabled;
            }
            set
            {
                if (FirmwareVersionMajor < 8 || (FirmwareVersionMajor == 8 && FirmwareVersionMinor < 1))
                {
                    throw new NotSupportedException($"Firmware version {FirmwareVersion} does not support Run Tags");
                }

                _RunTagListEnabled = value;
                _RunTagsEnabled = value;
            }

        }

        private bool _RunTagListEnabled
        {
            get
            {
                return PropBag.Contains(PROPKEY_RUNTAGSLIST_ENABLED) &&
                       (bool)PropBag.GetCurrentValue(PROPKEY_RUNTAGSLIST_ENABLED);
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropBool), PROPKEY_RUNTAGSLIST_ENABLED,
                     false, value);
                this.OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// Sets only the list flag, unlike RunTagsEnabled, and raises a typed RunTagListEnabled
        /// change after HasChanges.
        /// </summary>
        public bool RunTagListEnabled
        {
            get
            {
                if (FirmwareVersionMajor < 8 || (FirmwareVersionMajor == 8 && FirmwareVersionMinor < 1))
                {
                    throw new NotSupportedException($"Firmware version {FirmwareVersion} does not support Run Tags");
                }

                return _RunTagListEnabled;
            }
            set
            {
                if (FirmwareVersionMajor < 8 || (FirmwareVersionMajor == 8 && FirmwareVersionMinor < 1))
                {
                    throw new NotSupportedException($"Firmware version {FirmwareVersion} does not support Run Tags");
                }

                _RunTagListEnabled = value;
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.RunTagListEnabled, value));
            }

        }

        /// <summary>
        /// False when the key is absent; the setter creates it on first write and raises
        /// HasChanges.
        /// </summary>
        private bool _showCustomStartupScreen
        {
            get
            {
                return PropBag.Contains(PROPKEY_SHOWCUSTOM_STARTUPSCREEN) &&
                   (bool)PropBag.GetCurrentValue(PROPKEY_SHOWCUSTOM_STARTUPSCREEN);
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropBool), PROPKEY_SHOWCUSTOM_STARTUPSCREEN,
                     false, value);
                this.OnPropertyChanged("HasChanges");
            }
        }

        public bool ShowCustomStartupScreen
        {
            get
            {
                // Needs major version 12 or later; the minor version is not checked.
                if (FirmwareVersionMajor < 12)
                {
                    throw new NotSupportedException($"Firmware version {FirmwareVersion} does not support Custom Startup Screen");
                }

                return _showCustomStartupScreen;
            }
            set
            {
                if (FirmwareVersionMajor < 12)
                {
                    throw new NotSupportedException($"Firmware version {FirmwareVersion} does not support Custom Startup Screen");
                }

                _showCustomStartupScreen = value;
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.ShowCustomStartupScreen, value));
            }

        }
        #endregion

        #region Public Classes
        /// <summary>
        /// pressure and factor/offset settings for nVision tube
        /// </summary>
        [Serializable]
        public class Sensor
        {
            public Sensor()
            {

            }

            /// <summary>
            /// Stays -1 until a position is assigned.
            /// </summary>
            private int _sensorPosition = -1;
            public int SensorPosition
            {
                get { return _sensorPosition; }
                set { _sensorPosition = value; }
            }

            private SensorType _sensorType;
            public SensorType SensorType
            {
                get { return _sensorType; }
                set { _sensorType = value; }
            }

            private SensorUnit _sensorUnit;
            public SensorUnit SensorUnit
            {
                get { return _sensorUnit; }
                set { _sensorUnit = value; }
            }

            /// <summary>
            /// Userspan and UpperTare read and write this same field, so setting either one changes
            /// both; all three float fields start at float.MinValue.
            /// </summary>
            private float _f1 = float.MinValue;
            public float Userspan
            {
                get { return _f1; }
                set { _f1 = value; }
            }

            // Added to be compatible with the original logger
            public float UpperTare
            {
                // Alias of Userspan; both use _f1.
                get { return _f1; }
                set { _f1 = value; }
            }

            private float _f2 = float.MinValue;
            public float Useroffset
            {
                get { return _f2; }
                set { _f2 = value; }
            }

            // Added to be compatible with the original logger
            public float LowerTare
            {
                // Alias of Useroffset; both use _f2.
                get { return _f2; }
                set { _f2 = value; }
            }

            private float _f3 = float.MinValue;
            public float MaxPressure
            {
                get { return _f3; }
                set { _f3 = value; }
            }

            // Added to be compatible with the original logger
            public float Average
            {
                // Alias of MaxPressure; both use _f3, so setting Average overwrites MaxPressure.
                get { return _f3; }
                set { _f3 = value; }
            }

            /// <summary>
            /// Starts as an empty list, so reading Points never returns null unless a caller
            /// assigns null.
            /// </summary>
            private List<float> _points = new List<float>();
            public List<float> Points
            {
                get { return _points; }
                set { _points = value; }
            }

            /// <summary>
            /// Raw value behind AllowedUnits; the code treats it only as an unsigned 32-bit number.
            /// </summary>
            private UInt32 _dwAllowedUnits;
            public GarvoNia.Common.Unit.Units DefaultUnit
            {
                get { return _defaultUnit; }
                set { _defaultUnit = value; }
            }

            public uint AllowedUnits
            {
                get { return _dwAllowedUnits; }
                set { _dwAllowedUnits = value; }
            }
            private GarvoNia.Common.Unit.Units _defaultUnit;

            public bool Absolute
            {
                get { return _absolute; }
                set { _absolute = value; }
            }
            private bool _absolute;
        }

        /// <summary>
        /// Offset and factor applied to a run for userdefined unit measurements
        /// </summary>
        [Serializable]
        public class RunUserUnit
        {
            /// <summary>
            /// Defaults are offset 0, factor 1 and the name "UserUnit".
            /// </summary>
            public float offset = 0.0f;
            public float factor = 1.0f;
            public string name = "UserUnit";
        }

        /// <summary>
        /// Module class is a simple data container for nVision modules read from the device.
        /// </summary>
        [Serializable]
        public partial class Module
        {
            /// <summary>
            /// Plain public fields with no checks; sensor and userUnits stay null until assigned.
            /// </summary>
            public int numPoints;
            public int sampleInterval;
            public Sensor sensor;
            public List<RunUserUnit> userUnits;
        }
        #endregion
    }
}
