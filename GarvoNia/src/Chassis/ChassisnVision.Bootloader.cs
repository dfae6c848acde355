/*
 * Drives a module's serial bootstrap loader through the chassis pass-through channel to erase,
 * program, read and password-unlock its flash, and exposes firmware-update, CPLD and screen-list
 * settings that depend on the unit's firmware version. Every loader packet goes through the byte
 * overload of DirectWriteToModule, which announces the byte count with an XSCD:PASSX text command
 * before writing the raw bytes. Each loader command first calls SyncBSL and then judges a single
 * reply byte, 0x90 meaning acknowledged. EraseAppCode and ProgramAppCode share _fwProgressCounter
 * and raise progress events, erase scaling the counter by 1/6.30 and programming reporting from 20
 * percent upward. Screen order and enabled-screen lists are stored in PropBag and can only be set
 * on firmware 7.12 or later.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Schema;
using GarvoNia.Chassis.Common.Properties;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using static GarvoNia.Common.Util.FlashMagic;
using GarvoNia.Modules;
using NLog;
using System.Diagnostics;
using System.Linq;

namespace GarvoNia.Chassis
{
    public partial class ChassisnVision : ChassisBase
    {
        #region Binary Support Methods

        /// <summary>
        /// Sends the sync byte 0x80 and waits for 0x90, making up to 10 tries; a NAK (0xA0), an
        /// unknown byte or a read timeout only logs and moves on to the next try. A failed
        /// pass-through write is not retried: its InvalidOperationException escapes the inner
        /// catch, which only takes TimeoutException, and ends the loop with false.
        /// </summary>
        private bool SyncBSL(int moduleNumber)
        {
            bool ok = false;
            int retries;

            try
            {
                //First do any serial port stuff to get into the BSL mode
                byte[] txBytes = { 0x80 };

                for (retries = 0; ((retries < 10) && !ok); retries++)
                {
                    try
                    {
                        if (!DirectWriteToModule(moduleNumber, txBytes))
                            throw new InvalidOperationException();

                        byte responseByte = _comm.ReadByte();

                        // One 0x0A ahead of the reply is discarded; a second 0x0A falls through to
                        // the unknown-response branch.
                        if (responseByte == 0x0A) // skip
                        {
                            responseByte = _comm.ReadByte();
                        }

                        if (responseByte == 0x90)
                        {
                            ok = true;
                        }
                        else if (responseByte == 0xA0)
                        {
                            Trace.TraceError("SyncBSL NAK");
                        }
                        else
                        {
                            Trace.TraceError("SyncBSL Unknown Response " + responseByte.ToString("X2"));
                        }
                    }
                    catch (TimeoutException)
                    {
                        Trace.TraceError("SyncBSL Timeout");
                    }
                }
            }
            catch (InvalidOperationException)
            {
                Trace.TraceError("SyncBSL - InvalidOperationException)");
            }
            catch (Exception)
            {
                Trace.TraceError("SyncBSL - Exception)");
            }

            return ok;
        }


        /// <summary>
        /// Writes the five XSCD commands in the listed order for this module, then waits and
        /// flushes. Returns false when any WriteString fails, which the catch treats as a unit
        /// without a bootloader; IOException is passed on, and any other exception also reaches the
        /// caller.
        /// </summary>
        internal override bool ResetBSL(int moduleNumber)
        {
            bool ok = false;

            try
            {
                // Each step waits its SleepTime of 10 ms before its command is written, not after
                // it.
                var cmds = new COMMANDSTEP[] { new COMMANDSTEP("XSCD:PARNone " + moduleNumber, 10),
                                               new COMMANDSTEP("XSCD:RSTHIGH " + moduleNumber, 10),
                                               new COMMANDSTEP("XSCD:TCKHIGH " + moduleNumber, 10),
                                               new COMMANDSTEP("XSCD:RSTLOW " + moduleNumber, 10),
                                               new COMMANDSTEP("XSCD:RSTHIGH " + moduleNumber, 10)
                };

                // Clears pending serial data so the replies read by later loader commands start
                // fresh.
                _comm.Flush();

                foreach (COMMANDSTEP cmd in cmds)
                {
                    System.Threading.Thread.Sleep(cmd.SleepTime);
                    if (!WriteString(cmd.Command))
                        throw new InvalidOperationException();
                }

                // Microcontroller has 250ms clock cycle.. Wait 250mS atleast for EntryBSL() Sequence to complete entirely.
                System.Threading.Thread.Sleep(250);
                _comm.Flush();
                ok = true;
            }
            catch (IOException e)
            {
                throw e;
            }
            catch (InvalidOperationException)
            {
                // do nothing, just means this is not version that has BSL
                // ok is already false... 
            }

            return ok;
        }


        /// <summary>
        /// Walks the image in 0x40-byte frames from 0x1100 up to MaxAddress and sends each frame
        /// that holds a byte other than 0xFF through RxDataBlock, retrying once after 300 ms. A
        /// second failure stops programming and returns false; IOException is rethrown. The final
        /// 100 percent event is raised whether or not programming succeeded, and without the
        /// firmware version.
        /// </summary>
        private bool ProgramAppCode(int moduleNumber, HEXFileReader hexReader, string firmwareVersion)
        {
            bool ok = true;
            int framesWritten = 0;
            try
            {
                for (int address = 0x1100; address < hexReader.MaxAddress; address += 0x40)
                {
                    _fwProgressCounter++;
                    // Progress runs from 20 to 100 percent in proportion to bytes sent:
                    // framesWritten counts bytes, not frames, so with 8000 loaded bytes and 4000
                    // sent it reports 20 + 4000*80/8000 = 60. Skipped and blank frames still bump
                    // _fwProgressCounter but add nothing here.
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 20 + (float)(framesWritten * 80) / hexReader.LoadedBytes, moduleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, firmwareVersion));
                    // Setting address to 0xF800 and continuing lets the loop step add 0x40, so the
                    // next frame read is 0xF840: frames from 0xF400 through 0xF83F are never
                    // written. EraseAppCode likewise never erases 0xF400 to 0xF7FF.
                    if (address >= 0xF400 && address < 0xF800)   // skip between F400 and F83F 
                    {
                        address = 0xF800;
                        continue;
                    }

                    byte[] frame = hexReader.GetBytes(address, 0x40);

                    // is the frame all 0xFF? no need to write
                    bool allFF = true;
                    foreach (byte b in frame)
                    {
                        if (b != 0xFF)
                        {
                            allFF = false;
                            break;
                        }
                    }

                    // A frame of only 0xFF bytes is not sent and does not count toward
                    // framesWritten.
                    if (!allFF)
                    {
                        if (!RxDataBlock(moduleNumber, address, frame))
                        {
                            System.Threading.Thread.Sleep(300);
                            if (!RxDataBlock(moduleNumber, address, frame))
                                throw new InvalidOperationException();
                        }

                        framesWritten += frame.Length;
                    }
                }
            }
            catch (IOException e)
            {
                throw e;
            }
            catch (Exception)
            {
                ok = false;
            }

            FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100, moduleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update));

            return ok;
        }

        /// <summary>
        /// Writes one data block to module flash at address, allowing two failed attempts before
        /// returning false, each attempt resyncing with SyncBSL first. The packet is an 8-byte
        /// header, the data, then AddChecksum's bytes; for 64 bytes at 0x1100 the header is 80 12
        /// 00 44 00 11 40 00, the length fields holding the data size plus 4 and the address going
        /// low byte first.
        /// </summary>
        internal override bool RxDataBlock(int moduleNumber, int address, byte[] aBytes)
        {
            bool ok = false;
            int retries = 2;

            while (!ok && retries > 0)
            {
                try
                {
                    if (!SyncBSL(moduleNumber))
                        throw new InvalidOperationException("SyncBSL failed");

                    // Only the low byte of aBytes.Length goes into the seventh header byte, so a
                    // block must stay under 256 bytes; ProgramAppCode sends 0x40.
                    byte[] txBytes = { 0x80, 0x12, (byte)(((aBytes.Length + 4) >> 8) & 0xFF), (byte)((aBytes.Length + 4) & 0xFF), (byte)(address & 0xFF), (byte)((address >> 8) & 0xFF), (byte)(aBytes.Length), 0x00 };
                    int origLength = txBytes.Length;
                    Array.Resize(ref txBytes, txBytes.Length + aBytes.Length);
                    Array.Copy(aBytes, 0, txBytes, origLength, aBytes.Length);

                    // add checksum
                    AddChecksum(ref txBytes);

                    if (!DirectWriteToModule(moduleNumber, txBytes))
                        throw new InvalidOperationException("DirectWriteToModule failed");

                    try
                    {
                        // check return value
                        byte responseByte = _comm.ReadByte();

                        // 0x90 acknowledges and 0xA0 is handled as a NAK by the inner catch; any
                        // other byte raises InvalidOperationException, which skips the inner
                        // catches and is logged with the address by the outer one. Each of these
                        // paths uses up one attempt.
                        if (responseByte == 0x90)
                            ok = true;
                        else if (responseByte == 0xA0)
                        {
                            throw new NAKException("RxDataBlock - NAK");
                        }
                        else
                            throw new InvalidOperationException(string.Format("RxDataBlock - {0}", responseByte.ToString("X2")));
                    }
                    catch (NAKException)
                    {
                        retries--;
                        Trace.TraceError("NAK");
                    }
                    catch (TimeoutException)
                    {
                        retries--;
                    }
                }
                catch (InvalidOperationException e)
                {

                    Trace.TraceError(e.Message + " - address = " + address.ToString("X4"));
                    retries--;
                }
                catch (Exception)
                {
                }
            }

            return ok;
        }

        /// <summary>
        /// Erases the application area one segment at a time through EraseSegment: 0xFE00, 0xF800,
        /// 0xFA00 and 0xFC00 first, then every 0x200 step from 0x1200 to 0xF200, and 0x1100 last.
        /// Any failed segment stops the erase and returns false; IOException is rethrown.
        /// </summary>
        private bool EraseAppCode(int moduleNumber)
        {
            bool ok = true;

            try
            {
                if (!EraseSegment(moduleNumber, 0xFE00))
                    throw new InvalidOperationException();
                _fwProgressCounter++;
                // Each step reports _fwProgressCounter / 6.30 percent; if the counter starts at
                // zero, the 4 fixed segments plus the 113 in the loop give 117 / 6.30, about 18.6,
                // and the 0x1100 fallback can add two more for about 18.9, below the 20 percent
                // where ProgramAppCode starts.
                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, (float)(1.0 / 6.30) * _fwProgressCounter, moduleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                                                        FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase));

                if (!EraseSegment(moduleNumber, 0xF800))
                    throw new InvalidOperationException();
                _fwProgressCounter++;
                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, (float)(1.0 / 6.30) * _fwProgressCounter, moduleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                                                        FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase));

                if (!EraseSegment(moduleNumber, 0xFA00))
                    throw new InvalidOperationException();
                _fwProgressCounter++;
                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, (float)(1.0 / 6.30) * _fwProgressCounter, moduleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                                                        FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase));

                if (!EraseSegment(moduleNumber, 0xFC00))
                    throw new InvalidOperationException();
                _fwProgressCounter++;
                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, (float)(1.0 / 6.30) * _fwProgressCounter, moduleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                                                        FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase));

                // The loop runs (0xF400 - 0x1200) / 0x200 = 113 times, ending at 0xF200; the
                // UInt16 counter cannot wrap because the largest value it reaches is 0xF400.
                for (UInt16 i = 0x1200; i < 0xF400; i += 0x200)
                {
                    if (!EraseSegment(moduleNumber, i))
                        throw new InvalidOperationException();
                    _fwProgressCounter++;
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, (float)(1.0 / 6.30) * _fwProgressCounter, moduleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase));
                }

                // Old S4 modules have issues with erasing 0x1100 sector,
                // so if erasing fails, check that the sector is blank instead
                if (!EraseSegment(moduleNumber, 0x1100))
                {
                    // Progress advances for 0x1100 only when its erase fails and the blank check
                    // runs, by two steps; a successful erase of 0x1100 adds none. The check covers
                    // 0xFF bytes from 0x1100.
                    _fwProgressCounter++;
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, (float)(1.0 / 6.30) * _fwProgressCounter, moduleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase));
                    if (!EraseCheck(moduleNumber, 0x1100, 0xFF))
                        throw new InvalidOperationException();
                    _fwProgressCounter++;
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, (float)(1.0 / 6.30) * _fwProgressCounter, moduleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess,
                                                                            FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase));
                }
            }
            catch (IOException e)
            {
                throw e;
            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Sends one segment-erase command for address after syncing, then reads the reply up to 10
        /// times, because a read may time out before the module answers. The packet is 80 16 04 04,
        /// the address low byte first, then 02 A5 and the checksum. Every failure, IOException
        /// included, returns false and nothing is thrown to the caller.
        /// </summary>
        private bool EraseSegment(int moduleNumber, UInt16 address)
        {
            bool ok = true;

            try
            {
                if (!SyncBSL(moduleNumber))
                    throw new InvalidOperationException();

                byte[] tx2B = { 0x80, 0x16, 0x04, 0x04, (byte)(address & 0xFF), (byte)((address >> 8) & 0xFF), 0x02, 0xA5 };

                // add checksum
                AddChecksum(ref tx2B);

                if (!DirectWriteToModule(moduleNumber, tx2B))
                    throw new InvalidOperationException();

                // read repeatedly, as a response may only arrive after several timeouts
                bool responded = false;
                for (int trys = 0; trys < 10 && !responded; trys++)
                {
                    try
                    {
                        byte responseByte0 = _comm.ReadByte();

                        if (responseByte0 == 0x0A) // skip
                        {
                            responseByte0 = _comm.ReadByte();
                        }


                        switch (responseByte0)
                        {
                            // A reply of 0x90 ends the wait, and ok stays true. Any other, the
                            // NAK 0xA0 included, fails the erase.
                            case 0x90:
                                responded = true;
                                break;
                            default:
                                throw new InvalidOperationException();
                        }
                    }
                    catch (TimeoutException)
                    {
                        Trace.TraceError(string.Format("EraseSegment timeout {0}", trys));
                    }
                }

                if (!responded)
                    throw new InvalidOperationException();
            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Sends the check command for numBytes bytes from address and succeeds only on a single
        /// 0x90 reply. The last two header bytes carry numBytes + 4, high byte first: for 0xFF that
        /// is 0x0103, sent as 01 03. Timeouts and IOException are caught like any other failure and
        /// give false.
        /// </summary>
        private bool EraseCheck(int moduleNumber, UInt16 address, UInt16 numBytes)
        {
            bool ok = true;

            try
            {
                if (!SyncBSL(moduleNumber))
                    throw new InvalidOperationException();

                byte[] tx2B = { 0x80, 0x1C, 0x04, 0x04, (byte)(address & 0xFF), (byte)((address >> 8) & 0xFF), (byte)(((numBytes + 4) >> 8) & 0xFF), (byte)((numBytes + 4) & 0xFF) };

                AddChecksum(ref tx2B);

                if (!DirectWriteToModule(moduleNumber, tx2B))
                    throw new InvalidOperationException();

                // check return value
                if (_comm.ReadByte() != 0x90)
                    throw new InvalidOperationException();
            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Reads receiveBuf.Length bytes of module memory from address into receiveBuf, refusing
        /// buffers over 250 bytes. The reply is read as a fixed receiveBuf.Length + 6 bytes; its
        /// first byte must equal kMaxBINPoints and VerifyChecksum must pass before the data is
        /// copied out from offset 4. Any failure returns false.
        /// </summary>
        internal override bool TxDataBlock(int moduleNumber, int address, ref byte[] receiveBuf)
        {
            bool ok = true;

            try
            {
                if (receiveBuf.Length > 250)
                    throw new InvalidOperationException();

                if (!SyncBSL(moduleNumber))
                    throw new InvalidOperationException();

                // Unlike RxDataBlock's header, the length bytes here are the fixed 04 04 and the
                // requested count sits in the seventh byte, so only counts below 256 can be
                // expressed.
                byte[] txBytes = { 0x80, 0x14, 0x04, 0x04, (byte)(address & 0xFF), (byte)((address >> 8) & 0xFF), (byte)(receiveBuf.Length), 0x00 };

                AddChecksum(ref txBytes);

                if (!DirectWriteToModule(moduleNumber, txBytes))
                    throw new InvalidOperationException();

                byte[] returnBytes = _comm.ReadBytes(receiveBuf.Length + 6);

                if (returnBytes[0] != kMaxBINPoints)
                    throw new InvalidOperationException();
                if (!VerifyChecksum(returnBytes))
                    throw new InvalidOperationException();
                Array.Copy(returnBytes, 4, receiveBuf, 0, receiveBuf.Length);
            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Sends the fixed 8-byte header 80 10 24 24 78 78 78 78, then aPassword and the checksum,
        /// requires one 0x90 reply, and flushes the port on success. IOException is rethrown; any
        /// other failure returns false.
        /// </summary>
        internal override bool SetPassword(int moduleNumber, byte[] aPassword)
        {
            bool ok = true;

            try
            {
                if (!SyncBSL(moduleNumber))
                    throw new InvalidOperationException();

                byte[] txBytes = { 0x80, 0x10, 0x24, 0x24, 0x78, 0x78, 0x78, 0x78 };
                int origLength = txBytes.Length;
                Array.Resize(ref txBytes, txBytes.Length + aPassword.Length);
                Array.Copy(aPassword, 0, txBytes, origLength, aPassword.Length);

                AddChecksum(ref txBytes);

                if (!DirectWriteToModule(moduleNumber, txBytes))
                    throw new InvalidOperationException();

                // check return value
                if (_comm.ReadByte() != 0x90)
                    throw new InvalidOperationException();

                _comm.Flush();
            }
            catch (IOException e)
            {
                throw e;
            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Forwards raw bytes to a module: it flushes the port, sends XSCD:PASSX with the module
        /// number and byte count, waits on older firmware, then writes the bytes. Any failure
        /// returns false instead of throwing, and is logged only when it arises as
        /// InvalidOperationException, such as a failed WriteString.
        /// </summary>
        private bool DirectWriteToModule(int moduleNumber, byte[] bytesToSend)
        {
            bool ok = false;
            string command = string.Empty;
            try
            {
                _comm.Flush();

                command = "XSCD:PASSX " + moduleNumber + " " + bytesToSend.Length;
                if (!WriteString(command))
                {
                    throw new InvalidOperationException("WriteString - " + command + " failed");
                }

                // added sleep as we need time for nVision to stabilize frequncy to deliever accruate 
                // signals for 9600 <-> 125000
                if (FirmwareVersionMajor < 7 || (FirmwareVersionMajor == 7 && FirmwareVersionMinor < 18))
                {
                    System.Threading.Thread.Sleep(300);
                }

                _comm.WriteBytes(bytesToSend);
                ok = true;
            }
            catch (InvalidOperationException e)
            {
                Trace.TraceError("DirectWriteToModule Failed - " + e.Message);
            }
            catch (Exception)
            {
                //do nothing
            }

            return ok;
        }


        /// <summary>
        /// Text form of the pass-through: it announces command.Length, waits on firmware below 7.18
        /// like the byte overload, writes the command and gathers the reply. Unlike the byte
        /// overload it does not flush first, and a failed header write throws
        /// InvalidOperationException instead of returning false; exceptions from the port also
        /// reach the caller.
        /// </summary>
        private bool DirectWriteToModule(int moduleNumber, string command, out string response)
        {
            response = string.Empty;

            // before packing the command, add the passthru header on top
            if (!WriteString("XSCD:PASSX " + moduleNumber + " " + command.Length))
            {
                throw new InvalidOperationException();
            }

            // added sleep as we need time for nVision to stabilize frequncy to deliever accruate 
            // signals for 9600 <-> 125000
            if (FirmwareVersionMajor < 7 || (FirmwareVersionMajor == 7 && FirmwareVersionMinor < 18))
            {
                System.Threading.Thread.Sleep(300);
            }

            _comm.Write(command);

            // Up to three reads, 100 ms apart, stop at the first that leaves the reply ending in a
            // carriage return, line feed or kTerminator, and only then is it trimmed. If no
            // terminator arrives, the gathered text is kept untrimmed and still counts as success
            // when it is not empty.
            for (int i = 0; i < 3; i++)
            {
                response += _comm.Read();
                if (response.EndsWith("\r") || response.EndsWith("\n") || response.EndsWith(kTerminator) || response.EndsWith("\n\r"))
                {
                    response = response.Trim();
                    break;
                }
                Thread.Sleep(100);
            }

            return (response.Length > 0);
        }

        #endregion


        /// <summary>
        /// Turns a firmware-manager progress report into a chassis update event carrying 100 minus
        /// its percentage, so 30 becomes 70. e.UserState must be a FirmwareFileInfo or the cast
        /// throws; its module number and text form go into the event.
        /// </summary>
        void _fm_ProgressChanged(object sender, CEProgressChangedEventArgs e)
        {
            GarvoNia.Chassis.Common.Util.FirmwareManager.FirmwareFileInfo info = (GarvoNia.Chassis.Common.Util.FirmwareManager.FirmwareFileInfo)e.UserState;
            FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(sender, 100 - e.ProgressPercentage, info.ModuleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, info.ToString()));
        }

        #region FirmwareUpdate

        /// <summary>
        /// Runs UpdateFirmwareThread on a new thread and returns it, or returns null without
        /// starting anything when _firmwareList is null or empty, so callers must check for null
        /// before joining.
        /// </summary>
        public override System.Threading.Thread UpdateFirmware()
        {
            Thread t = null;
            if (_firmwareList != null && _firmwareList.Count > 0)
            {
                t = new System.Threading.Thread(UpdateFirmwareThread);
                t.Start();
            }

            return t;
        }

        public byte CPLDVersion
        {
            get
            {
                // _CPLDVersion is only exposed on firmware 4.4 or later: 4.3 throws
                // NotSupportedException, while 4.4 and 5.0 return the value.
                if (this.FirmwareVersionMajor > 4 || (this.FirmwareVersionMajor == 4 && FirmwareVersionMinor >= 4))
                    return _CPLDVersion;
                else
                    throw new NotSupportedException(string.Format("Firmware version {0} does to support CPLD version", this.FirmwareVersion));
			}
		}
		#endregion FirmwareUpdate

		/// <summary>
		/// Checks if firmware update is allowed for this unit
		/// </summary>
		/// <returns></returns>
		public override bool FirmwareUpdateAllowed()
        {
            // Never allowed while recording. When the unit has runs and the list holds a file
            // under key 0, an update that would cross major version 4 or 7 in either direction is
            // refused: a 6.x unit with a 7.x file is refused, a 5.x unit with a 6.x file is
            // allowed. With no runs, no version check is made.
            bool allowed = !IsRecording;

            if (allowed && NumRuns > 0 && _firmwareList.ContainsKey(0))
            {
                GarvoNia.Chassis.Common.Util.FirmwareManager.FirmwareFileInfo fi = _firmwareList[0];

                // we don't support upgrading units from older firmware to new DF compatible firmware (version 4 is 1.3 and above -ver 4 is when DF bitfield was forced to 8 bit for all modules and commands)
                // similarly we don't support upgrading S16A to S16B or vice versa (more screens and persistant storage)
                if ((fi.MajorVersion < 4 && FirmwareVersionMajor >= 4) ||
                    (fi.MajorVersion >= 4 && FirmwareVersionMajor < 4) ||
                    (fi.MajorVersion < 7 && FirmwareVersionMajor >= 7) ||
                    (fi.MajorVersion >= 7 && FirmwareVersionMajor < 7))
                {
                    allowed = false;
                }
            }

            return allowed;
        }

        /// <summary>
        /// Formats the time spanned by numPoints samples taken sampleInteral milliseconds apart,
        /// which is numPoints - 1 intervals, since n points bound n - 1 gaps. Each unit appears
        /// only when nonzero and is pluralised above 1: two points 90061000 ms apart give 1 day 1
        /// hour 1 minute 1 second. Zero or negative numPoints give an empty string, spans under a
        /// second give &lt; 1 s, and leftover milliseconds are dropped.
        /// </summary>
        private string FormatDuration(long numPoints, long sampleInteral)
        {
            string duration = "";

            if (numPoints > 0)
            {
                long full_s = (numPoints - 1) * sampleInteral;

                // if under sampling point exit early
                if(full_s < 1000){
                    return  "< 1 s";
                }

                if (full_s >= 86400000)
                {
                    long days = full_s / 86400000;
                    full_s = full_s - (days * 86400000);
                    duration += string.Format("{0} day", days);
                    if (days > 1)
                        duration += "s";
                    duration += " ";
                }

                if (full_s >= 3600000)  
                {
                    long hours = full_s / 3600000;
                    full_s = full_s - (hours * 3600000);
                    duration += string.Format("{0} hour", hours);
                    if (hours > 1)
                        duration += "s";
                    duration += " ";
                }

                if (full_s >= 60000)  
                {
                    long minutes = full_s / 60000;
                    full_s = full_s - (minutes * 60000);
                    duration += string.Format("{0} minute", minutes);
                    if (minutes > 1)
                        duration += "s";
                    duration += " ";
                }

                // When the seconds part is zero the text keeps the trailing space added after the
                // previous unit: 3601 points 1000 ms apart give "1 hour " with a space at the end.
                if (full_s >= 1000)  
                {
                    long seconds = full_s / 1000;
                    full_s = full_s - (seconds * 1000);
                    duration += string.Format("{0} second", seconds);
                    if (seconds > 1)
                        duration += "s";
                }
            }

            return duration;
        }
        #region Screen functions

        #region Public Methods
        /// <summary>
        /// Returns available screen list
        /// </summary>
        public ReadOnlyCollection<ScreenID> AvailableScreenList
        {
            get
            {
                // Firmware before 7.12 has no screen list: 7.11 throws NotSupportedException,
                // while 7.12 returns a read-only view of _availableScreenList.
                if (this.FirmwareVersionMajor < 7 || (this.FirmwareVersionMajor == 7 && this.FirmwareVersionMinor < 12))
                    throw new NotSupportedException();
                return _availableScreenList.AsReadOnly();
            }
        }

        /// <summary>
        /// Returns the default screen list order
        /// </summary>
        public ReadOnlyCollection<ScreenID> DefaultScreenListOrder
        {
            get
            {
                // Reads AvailableScreenList, so the same 7.12 firmware check applies here. The
                // result keeps the order of _defaultScreenList, drops default screens the unit
                // does not offer, and leaves out available screens that have no place in the
                // default list.
                List<ScreenID> availableScreensCopy = new List<ScreenID>(AvailableScreenList);

                List<ScreenID> screenList = new List<ScreenID>();
                foreach (ScreenID defaultID in _defaultScreenList)
                {
                    if (availableScreensCopy.Contains(defaultID))
                    {
                        screenList.Add(defaultID);
                    }
                }

                return screenList.AsReadOnly();
            }
        }
        #endregion Public methods
        #region Public properties
        /// <summary>
        /// Backed by PropBag under PROPKEY_SCREENORDER and read as null until a value has been
        /// stored; setting it creates the entry if needed and raises HasChanges.
        /// </summary>
        private List<ScreenID> _screenOrder
        {
            get
            {
                if (PropBag.Contains(PROPKEY_SCREENORDER))
                    return ((List<ScreenID>)(PropBag.GetCurrentValue(PROPKEY_SCREENORDER)));
                return null;
            }
            set 
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropEnumList), PROPKEY_SCREENORDER, false, value);
                this.OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// Returns/Sets the screen's order
        /// </summary>
        public List<ScreenID> ScreenOrder
        {
            get 
            {
                if (this.FirmwareVersionMajor < 7 || (this.FirmwareVersionMajor == 7 && this.FirmwareVersionMinor < 12))
                    throw new NotSupportedException();

                return _screenOrder; 
            }
            set 
            {
                if (this.FirmwareVersionMajor < 7 || (this.FirmwareVersionMajor == 7 && this.FirmwareVersionMinor < 12))
                    throw new NotSupportedException();

                // Duplicates are checked before anything is stored, so a rejected list leaves the
                // stored order unchanged, and a null list fails in the foreach. Storing raises
                // HasChanges through _screenOrder, then a ScreenOrder change event.
                Dictionary<ScreenID, bool> validator = new Dictionary<ScreenID, bool>();
                foreach (ScreenID id in value)  // throw error if duplicate exists, will throw an exception if same ID already exists
                {
                    if (validator.ContainsKey(id))
                        throw new InvalidDataException();
                    validator.Add(id, true);
                }

                _screenOrder = value;
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.ScreenOrder, value));
             }
        }

        #region Screen Enabled

        /// <summary>
        /// Follows the same PropBag pattern as _screenOrder, under PROPKEY_SCREENS_ENABLED, and
        /// reads as null until set.
        /// </summary>
        private List<ScreenID> _screensEnabled
        {
            get
            {
                if (PropBag.Contains(PROPKEY_SCREENS_ENABLED))
                    return ((List<ScreenID>)(PropBag.GetCurrentValue(PROPKEY_SCREENS_ENABLED)));
                return null;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropEnumList), PROPKEY_SCREENS_ENABLED, false, value);
                this.OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// Returns/Sets a list of enabled screens
        /// </summary>
        public List<ScreenID> ScreensEnabled
        {
            get 
            {
                List<ScreenID> enabled = new List<ScreenID>();
                // Below 7.12 nothing is stored, so the list is built from installed modules: slot
                // 1 adds the upper single-reading screen, slot 2 the lower one, and other slots
                // add nothing. From 7.12 on the stored list is returned, which is null when none
                // was set.
                if (this.FirmwareVersionMajor < 7 || (this.FirmwareVersionMajor == 7 && this.FirmwareVersionMinor < 12))
                {
                    foreach(ModuleBase module in Modules){
                        if(module.SlotNumber == 1){
                            enabled.Add(ScreenID.WID_SingleReadingUpper);
                        }
                        else if (module.SlotNumber == 2){
                            enabled.Add(ScreenID.WID_SingleReadingLower);
                        }
                    }
                }
                else
                    enabled = _screensEnabled;

                return enabled; 
            }
            set 
            {
                // Setting is refused below 7.12 even though the getter answers there; duplicate
                // checking and change events follow the ScreenOrder setter.
                if (this.FirmwareVersionMajor < 7 || (this.FirmwareVersionMajor == 7 && this.FirmwareVersionMinor < 12))
                    throw new NotSupportedException();

                Dictionary<ScreenID, bool> validator = new Dictionary<ScreenID, bool>();
                foreach (ScreenID id in value)  // throw error if duplicate exists, will throw an exception if same ID already exists
                {
                    if (validator.ContainsKey(id))
                        throw new InvalidDataException();
                    validator.Add(id, true);
                }

                _screensEnabled = value; 
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.ScreensEnabled, value));
            }
         }
        #endregion Screen Enabled
        #endregion Public Properties
        #region General Methods
        /// <summary>
        /// Maps a screen ID to its localised display name, mostly by filling StrScreenNameFormat
        /// with a view type and a sensor position; an ID with no case here returns an empty string.
        /// </summary>
        public static string GetScreenName(ScreenID id)
        {
            string name = string.Empty;
            switch (id)
            {
                case ScreenID.WID_AverageMeasurementLower:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrAverageReading, Resources.StrLower);
                    break;
                case ScreenID.WID_AverageMeasurementUpper:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrAverageReading, Resources.StrUpper);
                    break;
                case ScreenID.WID_SingleReadingBARO:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrNumericalReading, Resources.StrBARO);
                    break;
                case ScreenID.WID_DifferentialReading:
                    name = Resources.StrDifferentialReading;
                    break;
                case ScreenID.WID_DualReading:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrNumericalDualReading, Resources.StrUpperLower);
                    break;
                case ScreenID.WID_DualGraphUpperLower:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrGraphDual, Resources.StrUpperLower);
                    break;
                case ScreenID.WID_SingleGraphLower:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrGraph, Resources.StrLower);
                    break;
                case ScreenID.WID_SingleGraphAverageLower:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrGraphAverage, Resources.StrLower);
                    break;
                case ScreenID.WID_SingleGraphUpper:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrGraph, Resources.StrUpper);
                    break;
                case ScreenID.WID_SingleGraphAverageUpper:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrGraphAverage, Resources.StrUpper);
                    break;
                case ScreenID.WID_SingleGraphDifferential:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrGraph, Resources.StrDifferentialReading);
                    break;
                case ScreenID.WID_SingleReadingLower:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrNumericalReading, Resources.StrLower);
                    break;
                case ScreenID.WID_SingleReadingUpper:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrNumericalReading, Resources.StrUpper);
                    break;
                
                case ScreenID.WID_SingleGraphBARO:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrGraph, Resources.StrBARO);
                    break;
                case ScreenID.WID_DualGraphBAROUpper:
                    name = string.Format(Resources.StrScreenNameFormat,Resources.StrGraphDual, Resources.StrBAROUpper);
                    break;
                case ScreenID.WID_DualGraphBAROLower:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrGraphDual, Resources.StrBAROLower);
                    break;
                case ScreenID.WID_SingleNumPointsMeasurementLower:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrNumRecordedPoints, Resources.StrLower);
                    break;
                case ScreenID.WID_SingleNumPointsMeasurementUpper:
                    name = string.Format(Resources.StrScreenNameFormat, Resources.StrNumRecordedPoints, Resources.StrUpper);
                    break;
            }

            return name;
        }
        #endregion General Methods
        #endregion
    }
}
