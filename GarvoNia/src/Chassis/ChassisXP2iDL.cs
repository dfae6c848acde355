using GarvoNia.Common;
using GarvoNia.Common.Communication;
using GarvoNia.Common.Util;
using System;
using System.Reflection;
using System.Text.RegularExpressions;

namespace GarvoNia.Chassis
{
    /// <summary>
    /// Provides properties, methods, and events for communicating with a Model XP2i Interrogator.
    /// </summary>
    public class ChassisXP2iDL : ChassisXP2i
    {
        /// <summary>Default operating Baud rate for chassis communications.</summary>
        protected const int kdefaultBaudRate = 9600;
        /// <summary>End of message Terminator character string for chassis communications.</summary>
        protected const string kTerminator = "\r\n";
        /// <summary>Hardware Version Code command for XP2i</summary>
        protected const string kVerQuery = "r\r\n";
        /// <summary>Firmware Version Code command for XP2i</summary>
        protected const string kVerExQuery = "G\r\n";
        /// <summary>Serial Number query command for XP2i</summary>
        protected const string kSNQuery = "A\r\n";
        /// <summary>Module Name query command for XP2i</summary>
        protected const string kModQuery = "B\r\n";
        /// <summary>Response string for valid command (ACK)</summary>
        protected const string kRET_ACK = ">";
        /// <summary>
        /// Format for the setup memory read request: the start offset and the last offset, each as
        /// two uppercase hex digits. It ends with a bare carriage return, not the full terminator.
        /// </summary>
        protected const string kGET_EEPROM_DATA_Format = "T{0:X2}{1:X2}\r";

        private string _SerialNumber = string.Empty;
        private string _Model = string.Empty;
        private string _MessageStore = string.Empty;

        /// <summary>
        /// Sets the protected properties of a ChassisXP2iDL object.
        /// </summary>
        /// <param name="comm">A reference to the established communications channel for this CommBase object.</param>
        public ChassisXP2iDL(ref CommBase comm) : base(ref comm)
        {
            _comm = comm;
        }

        /// <summary>
        /// A reply is valid when it starts with the command letter, without the terminator. The
        /// response must not be null.
        /// </summary>
        private static bool VerifyResponse(string commandText, string responseText)
        {
            return (responseText.StartsWith(commandText.Trim()));
        }

        /// <summary>
        /// Identifies whether a comm base can connect with an XP2i Interrogator.
        /// </summary>
        /// <param name="comm">Communication interface used to communicate with the chassis.</param>
        /// <returns>True if a non-module chassis is found at the provided interface, otherwise False.</returns>
        public static bool Identify(ref CommBase comm)
        {
            bool bRetVal = false;

            try
            {
                if (!comm.IsOpen)
                {
                    throw new InvalidOperationException("Communications interface must be open before calling Identify");
                }

                // Attempt communication at the default baud rate
                lock (comm)
                {
                    if (comm.BaudRate != kdefaultBaudRate)
                    {
                        comm.Close();
                        comm.BaudRate = kdefaultBaudRate;
                        comm.Open();
                    }

                    // A short timeout keeps the probe quick when nothing is attached.
                    comm.ReadTimeout = 350;
                } // End Lock

                if (comm.BeginTransaction())
                {
                    try
                    {
                        comm.Flush();
                        comm.Write(kTerminator);
                        string strRead = comm.Read().Trim();

                        // No reply at the default speed, so the probe is repeated at 38400. The
                        // port is not set back to 9600 afterwards, so a later Connect has to reset
                        // it.
                        if (strRead.Length == 0)
                        {
                            comm.Close();
                            comm.BaudRate = 38400;
                            comm.Open();
                            comm.Write(kTerminator);
                            strRead = comm.Read().Trim();
                        }

                        // For the XP2i, we'll get a "?"
                        if (strRead.Equals("?"))
                        {
                            // Send the Hardware Version Code Query.
                            comm.Write(kVerQuery);
                            strRead = comm.Read().Trim();

                            // Each reply echoes the command letter, followed by the payload as
                            // ASCII hex. The echo is cut off before decoding.
                            if (VerifyResponse(kVerQuery.Trim(), strRead) == true)
                            {
                                strRead = AsciiHex.ToString(strRead.Substring(kVerQuery.Trim().Length));

                                // A hardware version of the form D followed by four digits is
                                // required before the model is checked.
                                if (Regex.Match(strRead,"D\\d\\d\\d\\d").Success == true)
                                {
                                    // Get Model Name of Chassis.
                                    comm.Write(kModQuery);
                                    strRead = comm.Read().Trim();
                                    if (VerifyResponse(kModQuery, strRead))
                                    {
                                        // The payload is cut by the length of the version command.
                                        // This works here because every query is a single letter.
                                        strRead = AsciiHex.ToString(strRead.Substring(kVerQuery.Trim().Length));

                                        // Look for any indication that the Chassis is an XP2I
                                        if (Regex.Match(strRead,"XP2I").Success == true)
                                        {
                                            bRetVal = true;
                                        }
                                    }
                                }
                            }
                        }

                    } // End try
                    catch ( Exception )
                    {
                        // Ignore any communications issues here. Device will be tested again.
                    }
                    finally
                    {
                        // End the transaction
                        comm.EndTransaction();
                    }
                }
            } // End try
            catch (System.IO.IOException exception)
            {
                System.Diagnostics.Trace.TraceError(System.Reflection.MethodBase.GetCurrentMethod().Name + " - ");
                System.Diagnostics.Trace.TraceError(exception.Message);
            }
            catch (System.Exception exception)
            {
                System.Diagnostics.Trace.TraceError(System.Reflection.MethodBase.GetCurrentMethod().Name + " - ");
                System.Diagnostics.Trace.TraceError(exception.Message);
            }

            return bRetVal;
        }


        /// <summary>
        /// Connects to an XP2i Interrogator.
        /// </summary>
        /// <param name="bReadSummary">Specifies whether or not to read board summary information during connection.</param>
        /// <param name="bReadDetails">Specifies whether or not to read board detailed information during connection.</param>
        /// <returns>True if connected successfully, otherwise False.</returns>
        public override bool Connect(bool bReadSummary, bool bReadDetails)
        {
            try
            {
                // The speed is reset to 9600 before opening, so every connection starts its probe
                // at the default rate.
                lock (_comm)
                {
                    if (_comm.BaudRate != kdefaultBaudRate)
                    {
                        _comm.Close();
                        _comm.BaudRate = kdefaultBaudRate;
                    }
                    // These settings apply on the next Open. When the speed was already 9600 and
                    // the port open, they are changed on the open port.
                    _comm.ReadTimeout = 500;
                    _comm.WriteTimeout = 350;
                    _comm.DataBits = 8;
                    _comm.Parity = System.IO.Ports.Parity.None;
                    _comm.StopBits = System.IO.Ports.StopBits.One;
                }
                _comm.Open();

                if (_comm.IsOpen == true)
                {
                    _comm.Flush();
                    _comm.Write(kTerminator);

                    string strRead = _comm.Read().Trim();

                    // No reply at 9600 leads to a second probe at 38400. The port is left at 38400
                    // when that probe also fails.
                    if (strRead.Length == 0)
                    {
                        // The unit may be running at the higher baud rate.
                        _comm.Close();
                        _comm.BaudRate = 38400;
                        _comm.Open();
                        _comm.Write(kTerminator);
                        strRead = _comm.Read().Trim();
                        if (strRead == "?")
                        {
                            Connected = true;
                        }
                        else
                        {
                            Connected = false;
                        }
                    } 

                    // For the XP2i, we'll get a "?"
                    if ((strRead == "?") && (_comm.BaudRate != kdefaultBaudRate))
                    {
                        // Send set speed command to adjust comm speed to 9600
                        _comm.Write("R0\r");
                        strRead = _comm.Read();
                        if (strRead.StartsWith(">"))
                        {
                            _comm.Close();
                            _comm.BaudRate = kdefaultBaudRate;
                            _comm.Open();
                            Connected = true;
                        }
                        else
                        {
                            Connected = false;
                        }
                    }
                    else
                    {
                        Connected = true;
                    }

                    // Connected to chassis
                    if (Connected == true)
                    {
                        // Reading the details also needs the summary first, so either flag causes
                        // the summary to be read.
                        if ((bReadSummary == true) || (bReadDetails == true))
                        {
                            ReadSummary();
                        }
                        if (bReadDetails == true)
                        {
                            ReadDetails();
                        }
                    }
                }
            } // End try
            catch (System.NullReferenceException)
            {
            }
            catch (Exception)
            {
            }
            return Connected;
        }

        private string ReadSN()
        {
            // The caller must already have sent the serial number query. Only the reply is read
            // here.
            string strRead = _comm.Read();
            if (VerifyResponse(kSNQuery, strRead.Trim()))
            {
                strRead = AsciiHex.ToString(strRead.Substring(kSNQuery.Trim().Length));
            }
            else
            {
                strRead = string.Empty;
            }

            return strRead;
        }

        /// <summary>
        /// Reads the details of an XP2i Interrogator.
        /// </summary>
        public override void ReadDetails()
        {
            try
            {
                // The device returns one byte fewer than the request range suggests. The range
                // sent is 0 to length - 1, so the last offset is inclusive.
                int totalBytes = (_eeGauge.Length - 1);  // EE size - 1 byte to get terminating character
                // The request gives the start offset and the last offset as two hex digits each.
                // This limits a single read to offsets 0 to 255.
                _comm.Write(string.Format(kGET_EEPROM_DATA_Format, 0, totalBytes));
                string data = _comm.Read().Trim();

                // Accepted only when the reply starts with the command letter and carries two hex
                // digits per byte. For example, a 64 byte buffer gives totalBytes 63, so the reply
                // must be 1 + 64 * 2 = 129 characters long. Any other length leaves both buffers
                // as they were.
                if ((data[0] == kGET_EEPROM_DATA_Format[0]) && (data.Length == 1 + ((totalBytes + 1) * 2)))
                {
                    // Decode EE data
                    int i = 1;  // Skip the reply character
                    int index = 0;
                    for (; i < data.Length; i += 2)
                    {
                        // Both the device image and the editable copy are loaded with the same
                        // byte, so no byte counts as changed right after a read.
                        _eeGauge[index] = _eeChanged[index] = System.Convert.ToByte(data.Substring(i, 2), 16);
                        index++;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the summary details of an XP2i Interrogator.
        /// </summary>
        /// <returns>True if the sumary is read correctly, otherwise False.</returns>
        public override bool ReadSummary()
        {
            bool bRetVal = false;

            try
            {
                _comm.Flush();

                // For the XP2i, get SN.
                _comm.Write(kSNQuery);
                string result = _comm.Read().Trim();
                if (VerifyResponse(kSNQuery,result.Trim()))		
                {
                    _SerialNumber = AsciiHex.ToString(result.Substring(kSNQuery.Trim().Length));
                }

                // Get Model Name of Chassis.
                _comm.Write(kModQuery);
                result = _comm.Read().Trim();
                if (VerifyResponse(kModQuery, result))
                {
                    Model = AsciiHex.ToString(result.Substring(kModQuery.Trim().Length));
                }

                // Get the firmware version of the chassis.
                string strVerRsp = string.Empty;
                string strExVerRsp = string.Empty;
                _comm.Write(kVerQuery);
                // The basic version query is kept as a fallback for units that do not answer the
                // extended query. When both answer, the extended reply wins.
                result = _comm.Read().Trim();  // This command usually works
                if (VerifyResponse(kVerQuery, result))
                {
                    strVerRsp = result;
                }
                _comm.Write(kVerExQuery);
                result = _comm.Read().Trim();  // This command may not be implemented in very old units
                if (VerifyResponse(kVerExQuery, result))
                {
                    strExVerRsp = result;
                }

                if (strExVerRsp.Length > 0)
                {   // Use the extended version response
                    FirmwareVersion = AsciiHex.ToString(strExVerRsp.Substring(kVerExQuery.Trim().Length));
                }
                else if (strVerRsp.Length > 0)
                {   // Revert to the previous version reply.
                    FirmwareVersion = AsciiHex.ToString(strVerRsp.Substring(kVerQuery.Trim().Length));
                }
                else
                {
                    // When neither version query answered, the read fails. The serial number and
                    // model may already be stored by then.
                    throw new InvalidOperationException("Unknown version response");
                }


                _comm.Flush();
    
                bRetVal = true;

            } // End try
            catch (System.IO.IOException exception)
            {
                System.Diagnostics.Trace.TraceError(System.Reflection.MethodBase.GetCurrentMethod().Name + " - ");
                System.Diagnostics.Trace.TraceError(exception.Message);
            }
            catch (System.Exception exception)
            {
                System.Diagnostics.Trace.TraceError(System.Reflection.MethodBase.GetCurrentMethod().Name + " - ");
                System.Diagnostics.Trace.TraceError(exception.Message);
            }

            return bRetVal;
        }

        /// <summary>
        /// Pings the module.
        /// </summary>
        /// <returns>True if the module responds, otherwise False.</returns>
        public override bool Ping()
        {
            bool retVal = false;
            bool bClosed = !_comm.IsOpen;
            // A port that was opened here is closed again at the end. An exception on the way
            // skips the close.
            if (bClosed)
            {
                _comm.Open();
            }

            _comm.Flush();
            _comm.Write(kTerminator);

            if (_comm.Read().Trim().Equals("?"))
            {
                // The ping counts only if the same unit still answers, which is shown by its
                // serial number matching the stored one. When no summary has been read, the stored
                // value is empty.
                if (this.SerialNumber == ReadSN())
                {
                    retVal = true;
                }

            }
            if (bClosed)
            {
                _comm.Close();
            }
            return retVal;
        }

        #region IChassis Interface methods

        /// <summary>
        /// Determines whether the chassis is still connected.
        /// </summary>
        /// <returns>Always returns false as there are no modules in an XP2i</returns>
        public override bool StillConnected()
        {
            // This chassis has no modules, so the call always reports false.
            return false;
        }

        /// <summary>
        /// Clears the changes from the EEPROM of an XP2i Interrogator.
        /// </summary>
        public override void ClearChanges()
        {
        }

        #endregion

        #region IChassis Properties

        /// <summary>See <seealso cref="GarvoNia.Chassis.ChassisBase.QuickSummary"/>.</summary>
        public override string QuickSummary
        {
            get
            {
                return "XP2iDL";
            }
        }

        /// <summary>See <seealso cref="GarvoNia.Chassis.ChassisBase.Image"/></summary>
        public override System.Drawing.Image Image
        {
            get
            {
                return Chassis.Common.Properties.Resources.xp2I_48;
            }
        }

        /// <summary>Serial Number of the chassis. See <seealso cref="GarvoNia.Chassis.ChassisXP2i.SerialNumber"/></summary>
        public override string SerialNumber
        {
            get
            {
                return _SerialNumber;
            }
        }

        /// <summary>See <seealso cref="GarvoNia.Chassis.ChassisXP2i.Model"/>.</summary>
        public override string Model
        {
            get
            {
                return _Model;
            }
            internal set
            {
                _Model=value;
            }
        }

        /// <summary>See <seealso cref="GarvoNia.Chassis.ChassisXP2i.MessageStore"/></summary>
        public override string MessageStore
        {
            get
            {
                return _MessageStore;
            }
            set
            {
                _MessageStore = value;
            }
        }


        #endregion

        #region IChassisXP2i Write methods

        /// <summary>
        /// Writes changes from the EEPROM of an XP2i Interrogator.
        /// </summary>
        /// <returns>True if the changes are written correctly, otherwise False.</returns>
        public override bool WriteChanges()
        {
            // The parent method will call our low level method WriteEEByte
            return base.WriteChanges();
        }

        /// <summary>
        /// Writes a 'block' of data to the EEPROM of an XP2i Interrogator.
        /// </summary>
        /// <param name="offset">Offset from which to write.</param>
        protected override void WriteEEByte(int offset)
        {
            // The write command gives the offset and the new byte value as two hex digits each,
            // with a fixed "00" between them. Offsets above 255 therefore widen the field and
            // change the command.
            string command = string.Format("S{0:X2}00{1:X2}\r", offset, _eeChanged[offset]);

            // Up to three attempts. A timeout moves on to the next attempt. A wrong reply only
            // throws on the last attempt. If every attempt times out, the loop ends without an
            // exception.
            int iRetryCount = 3;
            while (iRetryCount-- > 0)
            {
                try
                {
                    _comm.Write(command);
                    string reply = _comm.Read().Trim();
                    // The Verilog hdl behind the DL says to expect "{Terminator}>", but seems that reply with just the ">" character is fine
                    if (reply == kRET_ACK)
                    {
                        return;
                    }
                    else if (iRetryCount == 0)
                    {   // Return with exception
                        // Reached only after the third attempt returns something other than the
                        // acknowledge character.
                        throw new Exception("");
                    }
                }
                catch (TimeoutException )
                {   // Wait another loop iteration before giving up
                }
                catch (Exception ex)
                {
                    // Rethrowing with "throw ex" resets the stack trace to this line.
                    throw ex;
                }
            }
        }

        #endregion

        #region Not implemented Methods

        /// <summary>Read serial number is not relevant on the ChassisXP2iDL model and will cause an exception if called.</summary>
        public override string ReadSerialNumber()
        {
            throw new NotImplementedException();

        }

        /// <summary>Read the XP2ID module name read the Model property on the ChassisXP2iDL instead NOT IMPLEMENTED.</summary>
        public override string ReadModel()
        {
            throw new NotImplementedException();
        }

        /// <summary>Read System firmware versions of the ChassisXP2iDL with new Get Firmware Version Command. Not Implemented causes exception to be called.</summary>
        public override string ReadFirmwareVersion()
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Not Implemented inherit from base

        public override bool Send(bool flush, byte slotNumber, string command, out string response)
        {
            throw new NotImplementedException();
        }

        public override bool Send(byte slotNumber, string command, out string response)
        {
            throw new NotImplementedException();
        }

        public override bool WriteString(string strWrite)
        {
            throw new NotImplementedException();
        }

        public override float ReadSingle(string strWrite, float fDefault)
        {
            throw new NotImplementedException();
        }

        public override float ReadFloat(string strWrite, float fDefault)
        {
            throw new NotImplementedException();
        }

        public override double ReadDouble(string strWrite, double fDefault)
        {
            throw new NotImplementedException();
        }

        public override byte ReadByte(String strMessage, byte nDefaultValue)
        {
            throw new NotImplementedException();
        }
   
        public override short ReadInt16(String strMessage, Int16 nDefaultValue)
        {
            throw new NotImplementedException();
        }

        public override Int32 ReadInt32(String strMessage, Int32 nDefaultValue)
        {
            throw new NotImplementedException();
        }

        public override String ReadString(String strMessage, String strDefaultValue)
        {
            throw new NotImplementedException();
        }

        public override String[] ReadStrings(String[] aCommands)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte slotNumber, ushort offset, out byte val)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte slotNumber, ushort offset, out ushort val)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte slotNumber, ushort offset, out short val)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte slotNumber, ushort offset, out int val)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte slotNumber, ushort offset, out float val)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte slotNumber, ushort offset, out double val)
        {
            throw new NotImplementedException();
        }

        public override bool ReadModuleEE(byte slotNumber, ushort offset, out string val, byte length)
        {
            throw new NotImplementedException();
        }

        public override bool WriteModuleEE(byte slotNumber, ushort offset, short val)
        {
            throw new NotImplementedException();
        }

        public override bool WriteModuleEE(byte slotNumber, ushort offset, float val)
        {
            throw new NotImplementedException();
        }

        public override bool WriteModuleEE(byte slotNumber, ushort offset, double val)
        {
            throw new NotImplementedException();
        }

        public override bool WriteModuleEE(byte slotNumber, ushort offset, string val, byte length)
        {
            throw new NotImplementedException();
        }

        public override bool VerifyResponse(String responseText, out int responseCode, out String responseData)
        {
            throw new NotImplementedException();
        }


        public override void SyncTime()
        {
            throw new NotImplementedException();
        }

        public override Common.ProductIDs ProductID
        {
            get { return Common.ProductIDs.XP2I; }
        }


        public override System.Threading.Thread UpdateFirmware()
        {
            throw new NotImplementedException();
        }

        public override bool RemoveFirmware(Common.Util.FirmwareManager.FirmwareFileInfo fwInfo)
        {
            throw new NotImplementedException();
        }


        public override bool AddFirmware(Common.Util.FirmwareManager.FirmwareFileInfo fwInfo)
        {
            throw new NotImplementedException();
        }

        public override bool WriteString(string strWrite, bool waitForResponse)
        {
            throw new NotImplementedException();
        }

        internal override void SensorToPC(int moduleNumber)
        {
            throw new NotImplementedException();
        }

        internal override void SensorToChassis(int moduleNumber)
        {
            throw new NotImplementedException();
        }

        internal override bool RxDataBlock(int moduleNumber, int address, byte[] aBytes)
        {
            throw new NotImplementedException();
        }

        internal override bool TxDataBlock(int moduleNumber, int address, ref byte[] receiveBuf)
        {
            throw new NotImplementedException();
        }

        internal override bool InvokeBSL(int moduleNumber)
        {
            throw new NotImplementedException();
        }

        internal override bool ResetBSL(int moduleNumber)
        {
            throw new NotImplementedException();
        }

        internal override bool SetPassword(int moduleNumber, byte[] password)
        {
            throw new NotImplementedException();
        }
        public override bool FirmwareUpdateAllowed()
        {
            throw new NotImplementedException();
        }

        public override bool ReadString(string strMessage, string strDefaultValue, out int responseCode, out string responseData)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
