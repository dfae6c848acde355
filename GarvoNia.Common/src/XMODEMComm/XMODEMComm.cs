/*
 * Reads tagged records out of a device's memory over a CommBase link. GetMemoryInfo sends a text
 * query and maps the reply to a MemoryInfo layout. GetBlock then fetches one fixed-size block at a
 * time with a text command followed by an XMODEM-CRC receive, resetting the device when a transfer
 * fails. FindData walks the blocks, joining them when a record spans a boundary, and parses
 * consecutive type-length-value-CRC records until one of the requested type turns up. The
 * constructor must run the layout query first, since FindData and GetBlock read _memoryInfo, and
 * it caches the module-info record for ReadModuleInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarvoNia.Common.Communication;
using GarvoNia.Common.Modules;
using NLog;

namespace GarvoNia.Common.XMODEMComm
{
    public class XMODEMComm
    {
        /// <summary>
        /// Holds the layout GetMemoryInfo selects from _memoryInfos; it is null before that and
        /// after a failed query.
        /// </summary>
        protected MemoryInfo _memoryInfo = null;
        static protected Logger s_logger = LogManager.GetCurrentClassLogger();

        protected const string kMemoryErase = "^MEMORY_ERASE";
        protected const string kMemoryEraseAll = "^MEMORY_ERASE_ALL";
        protected const string kMemoryInfo = "^MEMORY_INFO";
        protected const string kXModemSend = "^XMODEM_SEND";
        protected const string kXModemReceive = "^XMODEM_RECEIVE";
        /// <summary>
        /// GetBlock only checks that the reply contains this text; any other reply sends it into
        /// the device reset path.
        /// </summary>
        protected const string kAcknowledge = "A,0";
        protected const string kInvalid = "N,0";

        /// <summary>
        /// Key into _memoryInfos, compared with the trimmed reply to the memory-info command.
        /// </summary>
        protected const string kSST23WF020A = "52";

        /// <summary>
        /// Values of a record's type field; FindData compares each parsed record's DType with one
        /// of these.
        /// </summary>
        public enum DataTypes : uint
        {
            ModuleInfoV1 = 0x00000001,
            AssyConfigs = 0x00000002,
            SensorCalData = 0x00000003,
        }

        /// <summary>
        /// ReadModuleInfo sets this true when no valid module-info record is found; from then on
        /// ReadModuleInfo returns null without reading memory.
        /// </summary>
        protected bool _isBlank = false;
        public bool IsBlank
        {
            get { return _isBlank; }
            protected set
            {
                if (_isBlank != value)
                {
                    _isBlank = value;
                }
            }
        }
        /// <summary>
        /// Cache filled by ReadModuleInfo. The type starts as ModuleInfoV1 and the code here only
        /// sets it to ModuleInfoV1, so a wrapper copying it into Version gets 1.
        /// </summary>
        public DataTypes FirstBlockDataType = DataTypes.ModuleInfoV1;
        public byte[] FirstBlockData = null;

        protected CommBase _comm;
        protected XMODEM_FullDotNET _xModem;

        /// <summary>
        /// Each layout gives the block geometry and record field sizes: 64 blocks of 4096 bytes
        /// cover 262144 bytes, and the type, length, index and CRC fields are 4 bytes each. All of
        /// these are passed to TypeLengthValueCRC.
        /// </summary>
        protected Dictionary<string, MemoryInfo> _memoryInfos = new Dictionary<string, MemoryInfo>()
        {
            {kSST23WF020A, new MemoryInfo(){Key=52, BlockSize=4096, NumberOfBlocks=64, TypeSize=4, LengthSize=4, IndexSize=4, CRCSize=4}},
        };

        public XMODEMComm(CommBase comm, bool readMemory)
        {
            _comm = comm;
            try
            {
                _xModem = new XMODEM_FullDotNET(_comm, GarvoNia.Common.Communication.XMODEM_FullDotNET.Variants.XModemCRC, 26, 4);

                // Five failed layout queries end in InvalidOperationException, which the catch
                // below rethrows to the caller.
                if (readMemory)
                {
                    bool success = this.GetMemoryInfo();
                    if (!success)
                    {
                        throw new InvalidOperationException("Unable to determine MemoryInfo of device");
                    }
                }

                if (readMemory)
                {
                    // The returned bytes are discarded; the call matters only for filling
                    // FirstBlockData or setting IsBlank.
                    byte[] bytes = this.ReadModuleInfo(true);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }



        /// <summary>
        /// Starts at block 0, offset 0, and follows the records' next-index links. It returns the
        /// value of the first valid record of the given type, or null when a record is invalid, a
        /// length field is rejected, the blocks run out or any read fails.
        /// </summary>
        public byte[] FindData(DataTypes type)
        {
            byte[] foundData = null;
            int i = 0;
            int offset = 0;
            while (i < _memoryInfo.NumberOfBlocks)
            {
                try
                {
                    MemoryStream stream;
                    if (this.GetBlock(i, out stream))
                    {
                        // The offset applies only to the block read at the top of each pass;
                        // blocks appended below are taken whole.
                        byte[] remainingData = stream.ToArray().Skip(offset).ToArray();
                        int remainingDataLength = remainingData.Count();
                        int blocksize = _memoryInfo.BlockSize;
                        TypeLengthValueCRC tlv = null;
                        bool isValid = false;
                        do
                        {
                            try
                            {
                                // The parser throws NeedMoreDataException when the record runs
                                // past the data given, so the next block is appended and parsing
                                // is retried; the loop stops when the blocks run out, leaving tlv
                                // null.
                                tlv = new TypeLengthValueCRC(remainingData, _memoryInfo);
                                isValid = true;
                            }
                            catch (TypeLengthValueCRC.NeedMoreDataException)
                            {
                                i++;
                                if (i < _memoryInfo.NumberOfBlocks)
                                {
                                    stream = null;
                                    if (this.GetBlock(i, out stream))
                                    {
                                        byte[] moreData = stream.ToArray();
                                        int moreDataLength = moreData.Count();
                                        byte[] newData = new byte[remainingData.Length + moreData.Length];
                                        remainingData.CopyTo(newData, 0);
                                        moreData.CopyTo(newData, remainingData.Length);
                                        remainingData = newData;
                                    }
                                }
                            }
                            catch (TypeLengthValueCRC.InvalidLengthField)
                            {
                                // Ends the retry loop with tlv still null, which the checks below
                                // turn into a null result.
                                isValid = true;
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                        }
                        while (!isValid && i < _memoryInfo.NumberOfBlocks);

                        if (tlv != null && tlv.DType == type && tlv.IsValid)
                        {
                            foundData = tlv.Value;
                            break;
                        }
                        else if (tlv != null && tlv.DType != type && tlv.IsValid)
                        {
                            // Jumps to the block holding the next record. Example: next index 9000
                            // with 4096-byte blocks gives block 2, which is read again and parsed
                            // from offset 808 within it.
                            int nextIndex = Convert.ToInt32(tlv.IndexOfNextTLVCRC);
                            // The index is an absolute byte address, so the jump is the same
                            // however many blocks were appended.
                            i = nextIndex / _memoryInfo.BlockSize;
                            offset = nextIndex % _memoryInfo.BlockSize;
                            continue;
                        }
                        else if (tlv != null && tlv.IsValid)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Thrown inside the try, so a failed block read ends the search with null
                        // like any other error.
                        throw new InvalidOperationException(string.Format("Unable to get data from the device for block {0}", i));
                    }
                }
                catch (Exception)
                {
                    foundData = null;
                    break;
                }
            }
            return foundData;
        }

        /// <summary>
        /// Returns the cached record unless forceFromMemory is set or nothing is cached, and
        /// returns null without reading once IsBlank is true. A read failure inside FindData also
        /// yields null, so it marks the memory blank as well.
        /// </summary>
        public byte[] ReadModuleInfo(bool forceFromMemory)
        {
            byte[] moduleInfoBytes = null;
            try
            {
                if (!this.IsBlank)
                {
                    if (this.FirstBlockData == null || forceFromMemory)
                    {
                        moduleInfoBytes = this.FindData(DataTypes.ModuleInfoV1);
                        if (moduleInfoBytes != null)
                        {
                            this.FirstBlockDataType = DataTypes.ModuleInfoV1;
                            this.FirstBlockData = moduleInfoBytes;
                            this.IsBlank = false;
                        }
                        else
                        {
                            IsBlank = true;
                        }
                    }
                    else
                    {
                        moduleInfoBytes = FirstBlockData;
                    }
                }
            }
            catch (Exception)
            {
                moduleInfoBytes = null;
            }
            return moduleInfoBytes;
        }

        /// <summary>
        /// Makes up to five attempts, each in its own transaction that is always ended; a missing
        /// or refused transaction, an unknown reply or an exception moves on to the next attempt.
        /// </summary>
        protected bool GetMemoryInfo()
        {
            bool memInfoSuccess = false;
            _memoryInfo = null;
            try
            {
                int maxTries = 5;
                for (int i = 0; i < maxTries && !memInfoSuccess; ++i)
                {
                    if (_comm != null && _comm.BeginTransaction())
                    {
                        try
                        {
                            _comm.Flush();
                            _comm.WriteLine(kMemoryInfo);
                            string memString = _comm.Read();
                            memString = memString.Trim();
                            // A reply longer than ten characters is not looked up; instead the
                            // XMODEM transfer is cancelled, and the next attempt repeats the
                            // query.
                            if (memString.Length > 10)
                            {
                                _xModem.CancelFileTransfer();
                            }
                            else if (_memoryInfos.ContainsKey(memString))
                            {
                                _memoryInfo = _memoryInfos[memString];
                                if (_memoryInfo != null)
                                {
                                    memInfoSuccess = true;
                                    break;
                                }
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
            catch (Exception)
            {
                memInfoSuccess = false;
                _memoryInfo = null;
            }
            return memInfoSuccess;
        }

        /// <summary>
        /// Fetches one whole block into stream and reports success only when exactly BlockSize
        /// bytes arrived with end-of-file; stream is never null on return, even on failure. Up to
        /// three attempts run inside one transaction.
        /// </summary>
        protected bool GetBlock(int blockNumber, out MemoryStream stream)
        {
            bool success = false;
            stream = new MemoryStream();
            try
            {
                if (_comm.BeginTransaction())
                {
                    try
                    {
                        int retries = 3;
                        for (int i = 0; i < retries && !success; ++i)
                        {
                            bool reset = false;
                            // Clears bytes from a failed attempt so a retry starts empty.
                            stream.SetLength(0);

                            _comm.Flush();
                            // Requests BlockSize bytes from the block's start address; block 3
                            // with 4096-byte blocks gives "^XMODEM_SEND 12288 4096".
                            string command = String.Format("{0} {1} {2}", kXModemSend, blockNumber * _memoryInfo.BlockSize, _memoryInfo.BlockSize);
                            _comm.WriteLine(command);
                            string acknowledgeOrInvalid = _comm.Read();
                            if (acknowledgeOrInvalid.Contains(kAcknowledge))
                            {
                                // A CommTCPV2 link is switched to streaming only for the XMODEM
                                // receive and switched back after it.
                                if (_comm is CommTCPV2)
                                    ((CommTCPV2)_comm).Streaming = true;
                                s_logger.Info("Calling xmodem Receive on {0}", _comm.PortName);
                                XMODEM_FullDotNET.TerminationReasonEnum retval = _xModem.Receive(stream);
                                s_logger.Info("xmodem Receive ended on {0}", _comm.PortName);
                                if (_comm is CommTCPV2)
                                    ((CommTCPV2)_comm).Streaming = false;
                                if (retval == XMODEM_FullDotNET.TerminationReasonEnum.EndOfFile)
                                {
                                    // A block that is too short or too long is logged and retried
                                    // without a device reset.
                                    if (stream.Length == _memoryInfo.BlockSize)
                                    {
                                        success = true;
                                        break; // exit since we have success
                                    }
                                    else
                                    {
                                        s_logger.Error("Stream Length is not blocksize. Length={0}.  BlockSize={1}", stream.Length, _memoryInfo.BlockSize);
                                    }
                                }
                                else
                                {
                                    s_logger.Error("Not End Of File on {0}", _comm.PortName);
                                    reset = true;
                                }
                            }
                            else
                            {
                                s_logger.Error("GetBlock response was not {0} on Seat {2}.  Reply was {1}", kAcknowledge, acknowledgeOrInvalid, _comm.PortName);
                                reset = true;
                            }
                            // In the reset path, up to five tries each set a 2000 ms read timeout,
                            // send a reset command six times and wait for a reply containing the
                            // expected banner, then query the module. Any other reply, or an
                            // exception, closes and reopens the port before the next try.
                            if(reset)
                            {
                                bool readyForPowerCycle = false;
                                for (int j = 0; j < 5 && !readyForPowerCycle; ++j)
                                {
                                    try
                                    {
                                        _comm.ReadTimeout = 2000;
                                        _comm.Flush();
                                        _comm.Write("!RST\r!RST\r!RST\r!RST\r!RST\r!RST\r");
                                        string moduleName = _comm.Read();
                                        if (moduleName.Contains("CalFixtureHPC -"))
                                        {
                                            _comm.Write("?MODULE\r");
                                            moduleName = _comm.Read();
                                            s_logger.Trace(String.Format("InitComm !RST Success Reply={1} Comm={0} {2}", _comm.PortName, moduleName, DateTime.UtcNow));
                                            readyForPowerCycle = true;
                                        }
                                        else
                                        {
                                            s_logger.Error(String.Format("InitComm !RST Failed Reply={0} Comm={1} {2}", moduleName, _comm.PortName, DateTime.UtcNow));
                                            _comm.Close();
                                            _comm.Open();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        s_logger.Error("InitComm !RST Exception Comm=" + _comm.PortName);
                                        s_logger.ErrorException(ex.Message, ex);
                                        _comm.Close();
                                        _comm.Open();
                                    }
                                }
                            }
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
                else
                {
                    s_logger.Error("comm BeginTransaction returned false");
                }
            }
            catch (Exception)
            {
            }
            return success;
        }
        
        /// <summary>
        /// Sizes are in bytes; Key holds the numeric form of the dictionary key.
        /// </summary>
        public class MemoryInfo
        {
            public int Key;
            public int BlockSize;
            public int NumberOfBlocks;
            public int TypeSize;
            public int LengthSize;
            public int CRCSize;
            public int IndexSize;
        }

    }
}
