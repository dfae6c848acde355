/*
 * Talks to a serial-attached chassis that holds at most one module, in bay 1, and maps the
 * ChassisBase operations onto a text protocol whose commands and replies end in a carriage return.
 * The static Identify probes a port before any instance exists. Connect then configures and opens
 * the port. The EEPROM, Send and Read/Write helpers, apart from ReadByte and Ping, each wrap one
 * or more write-then-read exchanges in a BeginTransaction/EndTransaction pair on the shared
 * CommBase. Module EEPROM is read with "md" commands, which are answered by an "r"-prefixed hex
 * payload, and written with "MW" commands, which are acknowledged by "A,0". Many base members
 * simply throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using GarvoNia.Common.Communication;
using GarvoNia.Common.Util;
using GarvoNia.Modules;
using GarvoNia.Modules.nVisionModules;

namespace GarvoNia.Chassis
{
    /// <summary>
    /// Chassis implementation with a fixed model string and a single module slot. Module access
    /// accepts only bay 1, and bay 0 is accepted only for chassis-level model, firmware and serial
    /// queries.
    /// </summary>
    public class ChassisAPMZalmerio : ChassisBase
    {
        /// <summary>
        /// Serial settings applied by both Identify and Connect; the timeouts are assigned to the
        /// port exactly as given here.
        /// </summary>
        protected const int kdefaultBaudRate = 9600;
        protected const int kdefaultReadTimout = 1500;
        protected const int kdefaultWriteTimeout = 1000;
        /// <summary>
        /// Assigned as the port's NewLine in Identify and Connect, and appended to every command
        /// this class builds itself.
        /// </summary>
        protected const string kTerminator = "\r";
        /// <summary>
        /// Identity query sent by Identify. The reply is only checked for two marker substrings and
        /// is otherwise ignored.
        /// </summary>
        protected const string kID = "#*ID?";
        /// <summary>
        /// Returned unchanged by Model, so the chassis model string is fixed and never read from
        /// the device.
        /// </summary>
        private const string kModelNumber = "1 ID ZALMERIO,";
        /// <summary>
        /// Sent twice by Identify after a matching ID reply. The device counts as identified only
        /// when both sends get a blank reply.
        /// </summary>
        protected const string kExitPassThruMode = "^~X";
        /// <summary>
        /// Exposes the terminator to code outside this class that builds its own commands.
        /// </summary>
        public static string NewLine => kTerminator;

        /// <summary>
        /// Formats as port, model and the first module's model, or "No module" when the list is
        /// empty. With no modules on COM3 the result reads "COM3 - &lt;model&gt; (No module)".
        /// </summary>
        public override string ToString()
        {
            return $"{PortName} - {Model} ({(Modules.Count == 0 ? "No module" : Modules[0].Model)})";
        }

        /// <summary>
        /// Returns true and sets state to Operational only when the ID reply contains either marker
        /// and both exit commands draw blank replies. Every other path, including a failed
        /// BeginTransaction or any exception, leaves false and Unknown. Exceptions are traced, not
        /// rethrown. The port is opened here if needed and closed in finally only when this call
        /// opened it.
        /// </summary>
        public static bool Identify(ref CommBase comm, out ChassisState state)
        {
            bool valid = false;
            state = ChassisState.Unknown;
            if (comm.BeginTransaction())
            {
                // Records whether this call opened the port, so finally can restore the caller's
                // open or closed state.
                var NoPortWasYetOpen = false;
                try
                {
                    if (!comm.IsOpen)
                    {
                        comm.Open();
                        NoPortWasYetOpen = true;
                    }
                    if (!comm.IsOpen)
                    {
                        // This exception is caught by the generic handler below. It is only
                        // traced, and Identify returns false.
                        throw new InvalidOperationException($"Cannot open requested COM Port{comm.PortName}");
                    }
                    comm.BaudRate = kdefaultBaudRate;
                    comm.ReadTimeout = kdefaultReadTimout;
                    comm.WriteTimeout = kdefaultWriteTimeout;
                    comm.NewLine = kTerminator;
                    // Discards pending port data before the ID query is written.
                    comm.Flush();
                    comm.Write(kID + kTerminator);
                    string strResponse = comm.Read();
                    // The check runs on the trimmed reply and is case-sensitive. A reply matching
                    // neither marker leaves valid false, and nothing more is sent.
                    if(strResponse.Trim().Contains("AMETEK")||strResponse.Trim().Contains("ZALMERIO"))
                    {
                        strResponse = "";
                        comm.Write(kExitPassThruMode + kTerminator);
                        strResponse = comm.Read().Trim();
                        // A blank reply to the first exit command is required before the port is
                        // flushed and the command is sent a second time. Only a second blank reply
                        // marks the chassis valid. Text on the first reply sets valid false at
                        // once, and text on the second leaves it false.
                        if (string.IsNullOrWhiteSpace(strResponse))
                        {
                            comm.Flush();
                            strResponse = "";
                            comm.Write(kExitPassThruMode + kTerminator);
                            strResponse = comm.Read().Trim();
                            if (string.IsNullOrWhiteSpace(strResponse))
                            {
                                valid = true;
                                state = ChassisState.Operational;
                            }
                        }
                        else
                            valid = false;
                    }
                }
                catch (IOException e)
                {
                    Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                    Trace.TraceError(e.Message);
                }
                catch (Exception exInfo)
                {
                    Trace.TraceError(MethodBase.GetCurrentMethod().Name + " - ");
                    Trace.TraceError(exInfo.Message);
                }   
                finally
                {
                    // A port the caller had already opened stays open. EndTransaction runs on
                    // every path that began a transaction, including after exceptions.
                    if (NoPortWasYetOpen)
                        comm.Close();
                    comm.EndTransaction();
                }
            }

            return(valid);
        }

        /// <summary>
        /// Backing field for SerialNumber. It starts empty and changes only through the internal
        /// setter.
        /// </summary>
        protected string _serialNumber=string.Empty;
        protected string _moduleNumber=string.Empty;

        /// <summary>
        /// Hands the port and state to the base, then starts the module list empty with capacity
        /// for one, matching the single bay the accessors accept.
        /// </summary>
        public ChassisAPMZalmerio(ref CommBase comm, ChassisState state) : base(ref comm, state)
        {
            _Modules = new List<ModuleBase>(1);
        }

        public override bool Ping()
        {
            // Writes a fixed probe and returns true only if the trimmed reply is non-empty; the
            // content is not checked. When not connected, the port is opened for the probe and
            // closed afterwards. If Open leaves it closed, nothing is written and false is
            // returned. No transaction brackets this exchange.
            bool bPingResult = false;
            bool bRequestedClose = false;
            if (!Connected)
            {
                _comm.Open();
                bRequestedClose = true;
            }
            if (_comm.IsOpen)
            {
                _comm.Write("blah");
                if (_comm.Read().Trim().Length > 0)
                {
                    bPingResult = true;
                }
                if (bRequestedClose)
                {
                    _comm.Close();
                }
            }
            return bPingResult;
        }

        /// <summary>
        /// Connect to the chassis
        /// </summary>
        /// <param name="bReadSummary"></param>
        /// <param name="bReadDetails"></param>
        /// <returns></returns>
        public override bool Connect(bool bReadSummary, bool bReadDetails)
        {
            // The result is the value returned by _comm.Open() when the transaction is granted,
            // and false otherwise. Any exception, including one from ReadSummary or ReadDetails,
            // also yields false. Connected always ends equal to the returned value.
            bool bConnected = false;
            try
            {
                // Connected is set before the transaction begins and then overwritten with the
                // result of Open; it is set false again below if the connect fails.
                Connected = true;

                // If BeginTransaction(2000) returns false, the port settings are left untouched
                // and Connect returns false.
                if (BeginTransaction(2000))
                {
                    _comm.BaudRate = kdefaultBaudRate;
                    _comm.ReadTimeout = kdefaultReadTimout;
                    _comm.WriteTimeout = kdefaultWriteTimeout;
                    // Fixes the frame format at 8 data bits, no parity and one stop bit; Identify
                    // sets only baud rate, timeouts and NewLine.
                    _comm.DataBits = 8;
                    _comm.Parity = System.IO.Ports.Parity.None;
                    _comm.StopBits = System.IO.Ports.StopBits.One;
                    _comm.NewLine = kTerminator;
                    try
                    {
                        Connected = bConnected = _comm.Open();
                        if (bConnected)
                        {
                            // Requesting details also reads the summary first, so ReadDetails
                            // always follows a ReadSummary call.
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
                    finally
                    {
                        // The transaction is released even when a read throws. The exception then
                        // reaches the outer catches, and Connect returns false.
                        EndTransaction();
                    }
                }
            }
            catch (NullReferenceException)
            {
                // A null _comm makes the setters above throw; that case is handled like any other
                // failure.
                bConnected = false;
            }
            catch (Exception)
            {
                bConnected = false;
            }
            Connected = bConnected;
            return bConnected;
        }

        /// <summary>
        /// Read summary information from the device being communicated with by chassis
        /// </summary>
        /// <returns></returns>
        public override bool ReadSummary()
        {
            // Nothing is read and success is reported, so the summary step in Connect never fails.
            return true;
        }

        /// <summary>
        /// Read Details information from the device being communicated with by chassis. Normally implemented by type of chassis
        /// </summary>
        /// <returns></returns>
        public override void ReadDetails()
        {
            // Each module must be a ModulenVision; any other type throws InvalidCastException at
            // the cast. An empty list does nothing.
            foreach (ModuleBase m in Modules)
            {
                var ss = (ModulenVision)m;
                ss.ReadDetails();
            }
        }

        public override void ClearChanges()
        {
            // Same cast rule as ReadDetails; asks each module to clear its pending changes.
            foreach (ModuleBase m in Modules)
            {
                var ss = (ModulenVision)m;
                ss.ClearChanges();
            }
        }

        public override bool StillConnected()
        {
            // Reports connected without contacting the device.
            return true;
        }

        public override string QuickSummary
        {
            get
            {
                // Adds port and serial lines, then one line per module in slot 1 or 2, walking the
                // list backwards; modules in any other slot are skipped. Example: port COM4,
                // serial "123" and one slot-1 module of model X give "On: COM4\nSN: 123\n\nLower -
                // X".
                string strDescription = string.Empty;
                strDescription += $"On: {_comm.PortName}\n";
                strDescription += $"SN: {SerialNumber}\n";
                for (int index = Modules.Count - 1; index >= 0; index--)
                {
                    var module = (ModulenVision)Modules[index];
                    switch (module.SlotNumber)
                    {
                        case 1:
                            strDescription += $"\nLower - {module.Model}";
                            break;
                        case 2:
                            strDescription += $"\nUpper - {module.Model}";
                            break;
                    }
                }
                return (strDescription);
            }
        }

        /// <summary>
        /// Image, MessageStore and the Model setter throw NotImplementedException, so callers must
        /// not use them.
        /// </summary>
        public override System.Drawing.Image Image => throw new NotImplementedException();

        public override string SerialNumber
        {
            get { return _serialNumber; }
            // Only code in the same assembly can set the serial number; nothing in this class
            // reads it from the device.
            internal set { _serialNumber = value; }            
        }

        public override string ModelNameAndPosition
        {
            get
            {
                // Same fixed string as Model, with no slot or position text added.
                return Model;
            }
        }

        public override string Model
        {
            get { return kModelNumber; }
            internal set { throw new NotImplementedException(); }
        }

        public override string MessageStore
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public override bool WriteChanges()
        {
            // &= does not short-circuit, so every module's WriteChanges runs even after an earlier
            // one fails. The result is true only if all modules succeed, and true for an empty
            // list.
            bool bRslt = true;
            foreach (ModuleBase m in _Modules)
            {
                bRslt &= m.WriteChanges();
            }
            return (bRslt);
        }

        public string ReadSerialNumber(byte bayNumber)
        {
            string sRslt = string.Empty;
            // Only bays 0 and 1 pass the check. Either way the result is an empty string, and
            // nothing is sent to the chassis.
            if ((bayNumber != 0) && (bayNumber != 1))
            {
                throw new InvalidOperationException();
            }
            return (sRslt);
        }

        /// <summary>
        /// reads ChassisModel number.
        /// </summary>
        public override string ReadModel()
        {
            // Bay 0 selects the chassis-level model.
            return ReadModel(0);
        }

        /// <summary>
        /// reads module based on BayNumber.
        /// </summary>
        /// <param name="bayNumber"></param>
        /// <returns></returns>
        public string ReadModel(byte bayNumber)
        {
            // Bay 0 gives the fixed Model. Bay 1 gives the first module's Model when the list is
            // non-empty and that entry isn't null, and an empty string otherwise. Any other bay
            // throws. Example: with no modules, 0 >= 1 fails and "" is returned.
            string strResponse = string.Empty;
            switch (bayNumber)
            {
                case 0:
                    strResponse = Model;
                    break;
                case 1:
                    // bayNumber - 1 maps bay 1 to list index 0.
                    if(_Modules.Count >= bayNumber)
                    {
                        if(_Modules[bayNumber - 1] != null)
                        {
                            strResponse = _Modules[bayNumber - 1].Model;
                        }
                    }
                    break;
                default:
                    throw new InvalidOperationException();
            }
            return (strResponse);
        }

        public string ReadFirmwareVersion(byte bayNumber)
        {
                // Same bay rules as ReadModel(byte), returning the base FirmwareVersion for bay 0
                // and the first module's FirmwareVersion for bay 1.
                string strResponse = string.Empty;
                switch (bayNumber)
                {
                    case 0:
                        strResponse = FirmwareVersion;
                        break;
                    case 1:
                        if (_Modules.Count >= bayNumber)
                        {
                            if (_Modules[bayNumber - 1] != null)
                            {
                                strResponse = _Modules[bayNumber - 1].FirmwareVersion;
                            }
                        }
                        break;
                    default:
                        throw new InvalidOperationException();
                }
                return (strResponse);
        }

       public ModuleBase.ModuleTypes ReadType(byte bayNumber)
        {
            // Only bay 1 is accepted; other bays throw. A closed or null port, or a refused
            // transaction, returns Empty without sending anything.
            ModuleBase.ModuleTypes eType = ModuleBase.ModuleTypes.Empty;
            if (bayNumber == 1)
            {
                if ((_comm != null) && (_comm.IsOpen))
                {
                    if (_comm.BeginTransaction())
                    {
                        try
                        {
                            if (eType == ModuleBase.ModuleTypes.Empty)
                            {
                                // A reply containing "RTD" or starting with "R10" marks an RTD100
                                // module. Any other reply, including a blank one, leaves Empty.
                                var query = "?VEX";
                                _comm.Write(query + kTerminator);
                                string response;
                                response = _comm.Read().Trim();
                                if (response.Length > 0)
                                {
                                    if (response.Contains("RTD")||response.StartsWith("R10"))
                                    {
                                        eType = ModuleBase.ModuleTypes.RTD100;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            _comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return (eType);
        }

        /// <summary>
        /// Read a byte of data from EEPROM
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out byte val)
        {
            // val starts at 255, so a failed or unanswered read returns that value together with
            // false.
            bool bRslt = false;
            val = 255;
            // Every ReadModuleEE overload accepts only bay 1 and throws for any other bay. A null
            // or closed port, or a refused transaction, returns false with the default value.
            // Exceptions from Write or Read propagate after EndTransaction runs, except in the
            // string overload.
            if (bayNumber == 1)
            {
                if ((_comm != null) && (_comm.IsOpen))
                {
                    if (_comm.BeginTransaction())
                    {
                        try
                        {
                            // Marshal.SizeOf gives the byte count of the value's type: 1 here, 2
                            // for ushort, 4 for int and float, and 8 for double.
                            var size = (ushort)Marshal.SizeOf(val);
                            // Offset and size are each four uppercase hex digits. Reading one byte
                            // at offset 0x1A sends "md001A0001" followed by the terminator.
                            var strWrite = $"md{offset:X4}{size:X4}"+kTerminator;
                            _comm.Write(strWrite);
                            string strResponse = _comm.Read().Trim();
                            // Only replies starting with a lowercase "r" count, and the rest of
                            // the reply is parsed as hex by AsciiHex. Anything else keeps the
                            // default and returns false.
                            if (strResponse.StartsWith("r"))
                            {
                                val = AsciiHex.ToByte(strResponse.Substring(1).TrimEnd());
                                bRslt = true;
                            }
                        }
                        finally
                        {
                            _comm.EndTransaction();
                        }
                    }
                }
                
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bRslt;
        }

        /// <summary>
        /// Read two bytes of data from EEPROM
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out ushort val)
        {
            bool bRslt = false;
            // The failure value is 65535. The size is 2, so offset 0x0100 sends "md01000002".
            val = ushort.MaxValue;
            if (bayNumber == 1)
            {
                if ((_comm != null) && (_comm.IsOpen))
                {
                    if (_comm.BeginTransaction())
                    {
                        try
                        {
                            var size = (ushort)Marshal.SizeOf(val);
                            var strWrite = $"md{offset:X4}{size:X4}" + kTerminator;
                            _comm.Write(strWrite);
                            string strResponse = _comm.Read().Trim();
                            if (strResponse.StartsWith("r"))
                            {
                                val = AsciiHex.ToUInt16(strResponse.Substring(1).TrimEnd());
                                bRslt = true;
                            }
                        }
                        finally
                        {
                            _comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bRslt;
        }

        /// <summary>
        /// Read two bytes of data from EEPROM as a signed value
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out short val)
        {
            // Reuses the unsigned read and reinterprets its bits in the default unchecked context,
            // so 0xFFFE becomes -2. On failure the 65535 default becomes -1.
            bool bRslt = ReadModuleEE(bayNumber, offset, out ushort tmp);
            val = (short)tmp;
            return bRslt;
        }
 
        /// <summary>
        /// Read four bytes of data from EEPROM
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out int val)
        {
            bool bRslt = false;
            // The failure value is int.MaxValue and the size is 4. The parsed unsigned value is
            // cast to int, so 0xFFFFFFFF reads as -1.
            val = int.MaxValue;
            if (bayNumber == 1)
            {
                if ((_comm != null) && (_comm.IsOpen))
                {
                    if (_comm.BeginTransaction())
                    {
                        try
                        {
                            var size = (ushort)Marshal.SizeOf(val);
                            var strWrite = $"md{offset:X4}{size:X4}" + kTerminator;
                            _comm.Write(strWrite);
                            string strResponse = _comm.Read().Trim();
                            if (strResponse.StartsWith("r"))
                            {
                                val = (int)AsciiHex.ToUInt32(strResponse.Substring(1).TrimEnd());
                                bRslt = true;
                            }
                        }
                        finally
                        {
                            _comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bRslt;
        }

        /// <summary>
        /// Read four bytes of data from EEPROM in floating point format
        /// </summary>
        /// <param name="offset"></param>
        /// <returns></returns>
        /// <param name="val"></param>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out float val)
        {
            bool bRslt = false;
            // The failure value is float.MaxValue. The size is 4, giving "0004" in the command.
            val = float.MaxValue;
            if (bayNumber == 1)
            {
                if ((_comm != null) && (_comm.IsOpen))
                {
                    if (_comm.BeginTransaction())
                    {
                        try
                        {
                            var size = (ushort)Marshal.SizeOf(val);
                            var strWrite = $"md{offset:X4}{size:X4}" + kTerminator;
                            _comm.Write(strWrite);
                            string strResponse = _comm.Read().Trim();
                            if (strResponse.StartsWith("r"))
                            {
                                val = AsciiHex.ToFloat(strResponse.Substring(1).TrimEnd());
                                bRslt = true;
                            }
                        }
                        finally
                        {
                            _comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bRslt;
        }

        /// <summary>
        /// Read eight bytes of data from EEPROM in double floating point format.
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out double val)
        {
            bool bRslt = false;
            // The failure value is double.MaxValue. The size is 8, giving "0008" in the command.
            val = double.MaxValue;
            if (bayNumber == 1)
            {
                if ((_comm != null) && (_comm.IsOpen))
                {
                    if (_comm.BeginTransaction())
                    {
                        var size = (ushort)Marshal.SizeOf(val);
                        var strWrite = $"md{offset:X4}{size:X4}" + kTerminator;
                        try
                        {
                            _comm.Write(strWrite);
                            string strResponse = _comm.Read().Trim();
                            if (strResponse.StartsWith("r"))
                            {
                                val = AsciiHex.ToDouble(strResponse.Substring(1).TrimEnd(), false);
                                bRslt = true;
                            }
                        }
                        finally
                        {
                            _comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bRslt;
        }

        /// <summary>
        /// Read a string of String.Length length from EEPROM
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="val"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public override bool ReadModuleEE(byte bayNumber, ushort offset, out string val, byte length)
        {
            // The size field comes straight from length, so length 20 sends "0014". Unlike the
            // numeric reads, exceptions during the exchange are swallowed and return false with an
            // empty string.
            bool bRslt = false;
            val = string.Empty;
            if (bayNumber == 1)
            {
                if ((_comm != null) && (_comm.IsOpen))
                {
                    if (_comm.BeginTransaction())
                    {
                        try
                        {
                            ushort size = length;
                            var strWrite = $"md{offset:X4}{size:X4}" + kTerminator;

                            _comm.Write(strWrite);
                            string strResponse = _comm.Read().Trim();
                            if (strResponse.StartsWith("r"))
                            {
                                val = AsciiHex.ToString(strResponse.Substring(1).TrimEnd());
                                bRslt = true;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            EndTransaction();
                        }
                    }
                }                
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bRslt;
        }

        /// <summary>
        /// Writes a byte value to the module's EEPROM.  
        /// </summary>
        /// <param name="bayNumber">slot number; only 1 is supported.</param>
        /// <param name="offset">a valid offset for a value that can be read or written with this value type.</param>
        /// <param name="val">value to write</param>
        /// <returns>true if the write to the module was verified.</returns>
        public override bool WriteModuleEE(byte bayNumber, ushort offset, byte val)
        {
            // Sends "MW", offset, size and the hex-encoded value. Success requires the trimmed
            // reply to be exactly "A,0". This overload swallows exceptions and returns false,
            // while the other write overloads let them propagate after EndTransaction.
            bool success = false;
            if (bayNumber == 1)
            {
                if ((_comm != null) && (_comm.IsOpen))
                {
                    if (_comm.BeginTransaction())
                    {
                        try
                        {
                            var size = (ushort)Marshal.SizeOf(val);
                            var strWrite = $"MW{offset:X4}{size:X4}{AsciiHex.AsASCIIHex(val)}" + kTerminator;
                            _comm.Write(strWrite);
                            if (_comm.Read().Trim().Trim() == "A,0")
                            {
                                success = true;
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            _comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return success;
        }

        /// <summary>
        /// Write two bytes of data to EEPROM at the specified offset
        /// </summary>
        /// <param name="bayNumber"></param>
        /// <param name="offset"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public override bool WriteModuleEE(byte bayNumber, ushort offset, short val)
        {
            // The size is 2, so writing at offset 0x0040 sends "MW00400002" followed by the
            // payload from AsASCIIHex.
            bool bRslt = false;
            if (bayNumber == 1)
            {
                if ((_comm != null) && (_comm.IsOpen))
                {
                    if (_comm.BeginTransaction())
                    {
                        try
                        {
                            var size = (ushort)Marshal.SizeOf(val);
                            var strWrite = $"MW{offset:X4}{size:X4}{AsciiHex.AsASCIIHex(val,false)}" + kTerminator;
                            _comm.Write(strWrite);
                            if (_comm.Read().Trim().Trim() == "A,0")
                            {
                                bRslt = true;
                            }
                        }
                        finally
                        {
                            _comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bRslt;
        }

        /// <summary>
        /// Write 4 bytes of data to EEPROM at the specified offset in floating point format
        /// </summary>
        /// <param name="bayNumber"></param>
        /// <param name="offset"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public override bool WriteModuleEE(byte bayNumber, ushort offset, float val)
        {
            // The size is 4. Any reply other than exactly "A,0" after trimming returns false, with
            // no retry.
            bool bRslt = false;
            if (bayNumber == 1)
            {
                if ((_comm != null) && (_comm.IsOpen))
                {
                    if (_comm.BeginTransaction())
                    {
                        try
                        {
                            var size = (ushort)Marshal.SizeOf(val);
                            var strWrite = $"MW{offset:X4}{size:X4}{AsciiHex.AsASCIIHex(val, false)}" + kTerminator;
                            _comm.Write(strWrite);
                            if (_comm.Read().Trim().Trim() == "A,0")
                            {
                                bRslt = true;
                            }
                        }
                        finally
                        {
                            _comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bRslt;
        }

        /// <summary>
        /// Write 8 bytes of data to EEPROM at the specified offset
        /// </summary>
        /// <param name="bayNumber"></param>
        /// <param name="offset"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public override bool WriteModuleEE(byte bayNumber, ushort offset, double val)
        {
            // The size is 8. A bay other than 1 throws before anything is sent.
            bool bRslt = false;
            if (bayNumber == 1)
            {
                if ((_comm != null) && (_comm.IsOpen))
                {
                    if (_comm.BeginTransaction())
                    {
                        try
                        {
                            var size = (ushort)Marshal.SizeOf(val);
                            var strWrite = $"MW{offset:X4}{size:X4}{AsciiHex.AsASCIIHex(val, false)}" + kTerminator;
                            _comm.Write(strWrite);
                            if (_comm.Read().Trim().Trim() == "A,0")
                            {
                                bRslt = true;
                            }
                        }
                        finally
                        {
                            _comm.EndTransaction();
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bRslt;
        }

        /// <summary>
        /// Write a string of specified length to EEPROM at the specified offset
        /// </summary>
        /// <param name="bayNumber"></param>
        /// <param name="offset"></param>
        /// <param name="val"></param>
        /// <param name="maxLength"></param>
        /// <returns></returns>
        public override bool WriteModuleEE(byte bayNumber, ushort offset, string val, byte maxLength)
        {
            // maxLength is both the size field and the length given to AsASCIIHex, so maxLength 16
            // puts "0010" in the size field. The command is built before the transaction is
            // requested.
            bool bRslt = false;
            if (bayNumber == 1)
            {
                byte size = maxLength;
                var strWrite = $"MW{offset:X4}{size:X4}{AsciiHex.AsASCIIHex(val, maxLength)}" + kTerminator;
                if (_comm.BeginTransaction())
                {
                    try
                    {
                        _comm.Write(strWrite);
                        // Here the port state is not checked, unlike the other write overloads.
                        if (_comm.Read().Trim() == "A,0")
                        {
                            bRslt = true;
                        }
                    }
                    finally
                    {
                        _comm.EndTransaction();
                    }
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            return bRslt;            
        }

        /// <summary>
        /// Writes an arbitrary command to the chassis
        /// </summary>
        /// <param name="bayNumber"></param>
        /// <param name="command"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        public override bool Send(byte bayNumber, string command, out string response)
        {
            // Does not flush before the exchange.
            return Send(false, bayNumber, command, out response);
        }

        public override bool Send(bool flush, byte bayNumber, string command, out string response)
        {
            var bRslt = false;
            response = string.Empty;
            // Requires an open port, bay 1 and at least one module. If any check fails, false is
            // returned with an empty response and nothing is sent.
            if ((_comm != null) && (_comm.IsOpen) && (bayNumber == 1) && (Modules.Count > 0))
            {
                try
                {
                    // The flush happens before the transaction is taken.
                    if (flush)
                    {
                        _comm.Flush();
                    }
                    if (_comm.BeginTransaction())
                    {
                        try
                        {
                            _comm.Write(command);
                            // The terminator is written as a separate Write only when the command
                            // lacks it, so callers may pass either form.
                            if (!command.EndsWith(kTerminator))
                            {
                                _comm.Write(kTerminator);
                            }
                            response = _comm.Read().Trim();

                            // Any non-empty trimmed reply counts as success; its content isn't
                            // checked.
                            if (response.Length > 0)
                            {
                                bRslt = true;
                            }
                        }
                        finally
                        {
                            _comm.EndTransaction();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions, including those from the exchange after EndTransaction has run,
                    // are traced, and false is returned.
                    Trace.TraceError(e.Message);
                }
            }
            return bRslt;
        }

        public override float ReadFloat(string strWrite, float fDefault)
        {
            // The port's WriteTimeout is passed to BeginTransaction. After trimming, the reply
            // must be 'r' plus eight characters, nine in all; a shorter or longer reply keeps
            // fDefault.
            float fRslt = fDefault;
            if (_comm.BeginTransaction(_comm.WriteTimeout))
            {
                try
                {
                    _comm.Write(strWrite);
                    string strResponse = _comm.Read().Trim();
                    if (strResponse.Length > 0 && strResponse[0] == 'r' && strResponse.Length == 9)
                    {
                        fRslt = AsciiHex.ToFloat(strResponse.Substring(1), false);
                    }
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            return fRslt;
        }

        public override double ReadDouble(string strWrite, double fDefault)
        {
            // Works like ReadFloat but needs 17 characters, 'r' plus sixteen. Only trailing
            // whitespace is trimmed, so a leading space fails the 'r' test and keeps fDefault.
            double fRslt = fDefault;
            if (_comm.BeginTransaction(_comm.WriteTimeout))
            {
                try
                {
                    _comm.Write(strWrite);
                    string strResponse = _comm.Read().TrimEnd();
                    if (strResponse.Length > 0 && strResponse[0] == 'r' && strResponse.Length == 17)
                    {
                        fRslt = AsciiHex.ToDouble(strResponse.Substring(1), false);
                    }
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            return fRslt;
        }

        public string ReadMessageStore()
        {
                // These readers throw NotImplementedException. The bay-taking ReadModel and
                // ReadFirmwareVersion overloads above return cached values instead.
                throw new NotImplementedException();
        }

        public string ReadMessageStore(byte bayNumber)
        {
                throw new NotImplementedException();
        }

        public override string ReadSerialNumber()
        {
            throw new NotImplementedException();
        }

        public string ReadModelNumber()
        {
            throw new NotImplementedException();
        }

        public override string ReadFirmwareVersion()
        {
            throw new NotImplementedException();
        }

        public ModuleBase.ModuleTypes ReadModuleType(byte slotNumber)
        {
            throw new NotImplementedException();
        }

        public override byte ReadByte(string strMessage, byte defaultValue)
        {
            // Runs without BeginTransaction or EndTransaction around the exchange. A reply
            // starting with 'r' is parsed as a byte from the text after it, whatever its length;
            // any other reply returns defaultValue.
            byte bRslt = defaultValue;
            _comm.Write(strMessage);
            string strResponse = _comm.Read().Trim();
            if (strResponse.Length > 0 && strResponse[0] == 'r')
            {
                bRslt = AsciiHex.ToByte(strResponse.Substring(1));
            }
            return bRslt;
        }


        public override short ReadInt16(string strMessage, short nDefaultValue)
        {
            // ReadInt16 and ReadInt32 throw NotImplementedException; the ReadModuleEE overloads
            // read 16- and 32-bit values instead.
            throw new NotImplementedException();
        }

        public override int ReadInt32(string strMessage, int nDefaultValue)
        {
            throw new NotImplementedException();
        }

        public override string ReadString(string strMessage, string strDefaultValue)
        {
            // Flushes, writes the message as given with no terminator added, and returns the raw
            // reply untrimmed. A refused transaction, or a swallowed exception before the read
            // completes, returns strDefaultValue.
            string strRslt = strDefaultValue;
            if (_comm.BeginTransaction())
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strMessage);
                    strRslt = _comm.Read();
                }
                catch (Exception)
                {
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            return (strRslt);
        }

        /// <summary>
        /// writes a string and does not change state
        /// </summary>
        /// <param name="strWrite"></param>
        /// <returns></returns>
        public override bool WriteString(string strWrite)
        {
            // Waits for the reply and checks it.
            return (WriteString(strWrite, true));
        }

        /// <summary>
        /// Writes an arbitrary string to the chassis and optionally checks the response.
        /// </summary>
        /// <param name="strWrite"></param>
        /// <returns></returns>
        public override bool WriteString(string strWrite, bool waitForResponse)
        {
            // Success needs waitForResponse and a reply starting with "+" or "A,0". With
            // waitForResponse false, the method returns false even after the write goes out. A
            // null port also returns false.
            bool bRslt = false;
            if (_comm != null)
            {
                if (_comm.BeginTransaction(_comm.WriteTimeout))
                {
                    try
                    {
                        _comm.Flush();
                        _comm.Write(strWrite);
                        if (waitForResponse)
                        {
                            string readResult = _comm.Read();
                            if (readResult.StartsWith("+") || readResult.StartsWith("A,0"))
                            {
                                bRslt = true;
                            }
                            else
                            {
                                Trace.TraceError("WriteString bad response" + readResult);
                            }
                        }
                    }
                    catch (Exception exXfer)
                    {
                        Trace.TraceError(exXfer.Message);
                    }
                    finally
                    {
                        // Flushing again before releasing the transaction drops any bytes left
                        // over from this exchange.
                        _comm.Flush();
                        _comm.EndTransaction();
                    }
                }
            }
            return bRslt;
        }

        /// <summary>
        /// Reads a 32 bit floating point value from the chassis.
        /// </summary>
        /// <param name="strWrite">Command to send</param>
        /// <param name="fDefault">default value, returned if there is a problem encoding the number</param>
        /// <returns></returns>
        public override float ReadSingle(string strWrite, float fDefault)
        {
            // Only a reply starting with "+" is parsed, from its second character on. Any other
            // reply, a refused transaction or a swallowed exception returns fDefault.
            float fRslt = fDefault;
            if (_comm.BeginTransaction())
            {
                try
                {
                    _comm.Flush();
                    _comm.Write(strWrite);
                    string strResponse = _comm.Read();
                    if (strResponse.StartsWith("+"))
                    {
                        fRslt = AsciiHex.ToFloat(strResponse.Substring(1)); // "+" because data comes out prepended with validation byte
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            return (fRslt);
        }

        /// <summary>
        /// Reads strings from the chassis. All commands complete within the timeout time, or an error string is returned for the command.
        /// </summary>
        /// <param name="aCommands">list of commands</param>
        /// <returns>returns a string array of responses.</returns>
        public override string[] ReadStrings(string[] aCommands)
        {
            // Commands are sent as given, each followed by a 10 ms pause and one read, with
            // results kept in index order. If an exception stops the loop, entries for commands
            // not reached stay null; a refused transaction returns all nulls.
            string[] aRslt = new string[aCommands.Length];
            if (_comm.BeginTransaction())
            {
                try
                {
                    for (int nIndex = 0; nIndex < aCommands.Length; nIndex++)
                    {
                        _comm.Write(aCommands[nIndex]);
                        System.Threading.Thread.Sleep(10);
                        aRslt[nIndex] = _comm.Read().TrimEnd();
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError(e.Message);
                }
                finally
                {
                    _comm.EndTransaction();
                }
            }
            return (aRslt);
        }

        /// <summary>
        /// Verifies that a response is a valid response to either a read or write command.
        /// </summary>
        /// <param name="responseText">raw string containing a valid response to a command string</param>
        /// <param name="responseCode">non-zero on error reply from chassis, zero otherwise</param>
        /// <param name="responseData">string data that requires decoding</param>
        /// <returns></returns>
        public override bool VerifyResponse(string responseText, out int responseCode, out string responseData)
        {
            // Only text starting with "+" is accepted; it sets code 0 and decodes the data with
            // AsciiHex.ToString. Any other text gives false, code -1 and empty data.
            bool bRslt = false;
            responseCode = -1;
            responseData = string.Empty;
            if (responseText.StartsWith("+"))
            {
                // Where the data starts depends on whether characters 1 and 2 parse as a hex byte.
                // "+4142" parses, so the data is taken from offset 1. "+X4142" fails the parse, so
                // the data is "4142" from offset 2. Text shorter than three characters, such as
                // "+4", throws ArgumentOutOfRangeException here and leaves no data.
                int nOffsetToData = 1;
                try
                {
                    Convert.ToByte(responseText.Substring(1, 2), 16); // attempt to detect error code
                }
                catch (FormatException)
                {
                    nOffsetToData = 2;
                }
                catch (ArgumentOutOfRangeException)
                {
                    nOffsetToData = responseText.Length;
                }
                responseData = AsciiHex.ToString(responseText.Substring(nOffsetToData));
                responseCode = 0;
                bRslt = true;
            }
            return (bRslt);
        }

        public string[] WriteStrings(string[] aCommands)
        {
            // Throws NotImplementedException; ReadStrings is the working batch member.
            throw new NotImplementedException();
        }

        public override void SyncTime()
        {
            //not required - no RTC
        }

        /// <summary>
        /// Fixed product identifier reported for this chassis type.
        /// </summary>
        public override GarvoNia.Chassis.Common.ProductIDs ProductID => Common.ProductIDs.APMZalmerioFixture;

        /// <summary>
        /// UpdateFirmware, the firmware file members, BSL handling, the data-block transfers and
        /// FirmwareUpdateAllowed all throw NotImplementedException, so no firmware operation works
        /// through this chassis.
        /// </summary>
        public override Thread UpdateFirmware()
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

        /// <summary>
        /// This overload with response code and data throws. The two-argument ReadString is the one
        /// that performs an exchange.
        /// </summary>
        public override bool ReadString(string strMessage, string strDefaultValue, out int responseCode, out string responseData)
        {
            throw new NotImplementedException();
        }
    }
}
