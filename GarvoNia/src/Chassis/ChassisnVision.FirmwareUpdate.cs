/*
 * Updates the firmware of an nVision chassis and its plug-in modules on a worker thread, holding a
 * lock on _firmwareList for the whole run. Entry 0 of that list, if it holds chassis firmware, is
 * flashed first. The serial port is closed and handed to FlashMagic, then reopened, and
 * WaitForReboot polls VER? until the chassis answers. Module entries are then flashed in slot
 * order 2, 1, 3 through a byte-level bootstrap loader reached by XSCD pass-through commands and
 * framed by the checksum helpers at the end, with a PM-module EEPROM rewrite and CRC recalculation
 * in between. Progress and results are reported through FireFirmwareUpdateProgress events, while
 * State moves through UpdatingFirmware, the reboot wait and Operational.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Xml;

using GarvoNia.Common;
using GarvoNia.Common.Communication;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Common.Util;
using GarvoNia.Modules;
using ICSharpCode.SharpZipLib.Zip;
using System.Text;
using NLog;

namespace GarvoNia.Chassis
{
    public partial class ChassisnVision : ChassisBase
    {
        /// <summary>
        /// The thread entry point for updating the firmware
        /// </summary>
        private void UpdateFirmwareThread()
        {
            // Stays true unless an exception escapes to the outer catch blocks. Per-module flash
            // failures are reported through the final event instead and leave it true, so the
            // chassis is still marked Operational at the end.
            bool success = true;
            try
            {
                // The whole update runs while holding _firmwareList, so other code locking it
                // waits until every entry has been processed. The list is cleared only after this
                // lock is released.
                lock (_firmwareList)
                {
                    // The state from before the update is saved in _firmwareUpdateStartState
                    // before State switches to UpdatingFirmware.
                    _firmwareUpdateStartState = State;
                    State = ChassisState.UpdatingFirmware;

                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0F, 0,   FirmwareUpdateEventArgs.FirmwareUpdateState.Starting, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, String.Empty, string.Empty));

                    // Key 0 holds the chassis firmware itself. Module firmware is keyed by slot
                    // number, as the loop over 2, 1, 3 below shows.
                    if (_firmwareList.ContainsKey(0))
                    {
                        FirmwareManager.FirmwareFileInfo fwInfo = _firmwareList[0];
                        // Only nVChassis firmware is flashed from key 0; any other product ID
                        // stored there is skipped without an event.
                        if (fwInfo.ProductID == ProductIDs.nVChassis)
                        {
                            // tmpHexFileName stays empty unless a zipped image was extracted, and
                            // the finally block uses its length to decide whether there is a temp
                            // file to delete.
                            string tmpHexFileName = string.Empty;
                            string realHexFileName = string.Empty;
                            try
                            {
                                // A plain HEX text file is used in place, and a zipped file is
                                // extracted into a fresh temp file. If extraction fails,
                                // realHexFileName stays empty and the File.Exists check below
                                // throws.
                                if (HEXFileReader.IsHEXTextFile(fwInfo.FileName))
                                {
                                    realHexFileName = fwInfo.FileName;
                                }
                                else if (HEXFileReader.ISHEXZipFile(fwInfo.FileName))
                                {
                                    tmpHexFileName = System.IO.Path.GetTempFileName();
                                    if (HEXFileReader.ExtractHexFile(fwInfo.FileName, tmpHexFileName))
                                    {
                                        realHexFileName = tmpHexFileName;
                                    }
                                }
                                else
                                {
                                    throw new System.IO.InvalidDataException(
                                        string.Format("{0} is not a valid .cef or .hex file!", fwInfo.FileName));
                                }
                                if (!File.Exists(realHexFileName))
                                {
                                    throw new System.IO.InvalidDataException(String.Format("{0} does not exist!", realHexFileName));
                                }

                                // Set the Chassis interface into bootload mode
                                if (!EnableBootloadMode())
                                {
                                    throw new InvalidOperationException("EnableBootloadMode failed");
                                }

                                //close the port so the FM can access it
                                _comm.DTR = true; // initiate reset of serial IO
                                // DTR is pulsed high then low before closing. The port must be
                                // closed here because FlashMagic opens the same port by name.
                                _comm.DTR = false;
                                _comm.Close();

                                //here is where you talk to the BSL and update the chassis interface

                                LANMEREXStopwatch connectTimeout = LANMEREXStopwatch.StartNew();
                                // Connection is retried every 100 ms for up to 10 seconds while
                                // the board comes up in bootloader mode; for example, a board that
                                // is ready after 1.5 s is reached after about 15 retries.
                                FlashMagic.SResults hr = _fm.Connect(_comm.PortName, FlashMagic.Device.LPC2468);
                                while (!FlashMagic.Succeeded(hr) && connectTimeout.Elapsed < TimeSpan.FromSeconds(10))
                                {
                                    System.Threading.Thread.Sleep(100);
                                    hr = _fm.Connect(_comm.PortName, FlashMagic.Device.LPC2468);
                                }
                                if (!FlashMagic.Succeeded(hr))
                                {
                                    throw new System.InvalidOperationException(String.Format("_fm.Connect({0},FlashMagic.Device.LPC2468) Failed", _comm.PortName));
                                }

                                // Notify the UI of the module's slot number
                                fwInfo.ModuleNumber = 0;
                                // The progress handler is attached before Program so that
                                // FlashMagic progress reaches _fm_ProgressChanged while the image
                                // is being written.
                                _fm.ProgressChanged += new FlashMagic.CEProgressChangedEventHandler(_fm_ProgressChanged);
                                hr = _fm.Program(realHexFileName, fwInfo);
                                if (!FlashMagic.Succeeded(hr))
                                {
                                    throw new System.InvalidOperationException(String.Format("_fm.Program({0}, fwInfo) Failed", realHexFileName));
                                }

                                // Notify the UI that this module is complete
                                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0F, fwInfo.ModuleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcessRequiresReset, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, fwInfo.ToString(), string.Empty));

                                // FlashMagic releases the port so that _comm can reopen it at
                                // DefaultBaudRate for the application firmware.
                                _fm.Disconnect();

                                // Reconnect to the app mode
                                _comm.BaudRate = DefaultBaudRate;
                                if (!_comm.Open())
                                {
                                    throw new System.InvalidOperationException(String.Format("_comm.Open() Failed {0}", _comm.PortName));
                                }
                                // RTS is driven low and DTR pulsed, then both buffers are flushed
                                // so that bytes left from the bootloader are not read as the reply
                                // to the VER? polling in WaitForReboot.
                                _comm.RTS = false;
                                _comm.DTR = true;
                                _comm.DTR = false;
                                _comm.Flush(true, true);
                                // WaitForReboot leaves the port as it found it, so it is still
                                // open here and is closed explicitly; it is reopened after the
                                // chassis section.
                                State = WaitForReboot(_comm);
                                _comm.Close();

                                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0F, fwInfo.ModuleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset, fwInfo.ToString(), string.Empty));

                                // State goes back to UpdatingFirmware after the reboot check,
                                // because the module updates still follow.
                                State = ChassisState.UpdatingFirmware;
                            }
                            catch (Exception ex)
                            {
                                // A chassis flash failure is logged and reported as Failed but
                                // does not stop the module updates below.
                                Logger.Error("An exception was thrown while updating the nVision firmware");
                                Logger.Error(ex);
                                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0F, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.Failed, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, fwInfo.ToString(), ex.Message));
                            }
                            finally
                            {
                                // Make sure that any open resources are closed!
                                try
                                {
                                    // Disconnect runs on both paths, so after a successful update
                                    // it is called a second time. Temp-file deletion is handed to
                                    // a BackgroundWorker that retries for up to 10 seconds, so
                                    // this thread does not wait on it.
                                    _fm.Disconnect();
                                    if (tmpHexFileName.Length > 0)
                                    {
                                        // Kick off a thread to get try to delete the temp file
                                        if (System.IO.File.Exists(tmpHexFileName))
                                        {
                                            System.ComponentModel.BackgroundWorker workerDeleteFile = new System.ComponentModel.BackgroundWorker();
                                            workerDeleteFile.DoWork += new System.ComponentModel.DoWorkEventHandler(workerDeleteFile_DoWork);
                                            workerDeleteFile.RunWorkerAsync(tmpHexFileName);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Cleanup errors are only logged, so an exception here does
                                    // not replace the outcome of the chassis update.
                                    NLog.LogManager.GetCurrentClassLogger().ErrorException(ex.Message, ex);
                                }
                            }
                        }
                    }

                    try
                    {
                        // The port is reopened for the module updates whether or not the chassis
                        // section ran. An IOException here is only traced, and the module loop
                        // still runs.
                        _comm.Open();
                    }
                    catch (System.IO.IOException ex)
                    {
                        Trace.TraceError(ex.StackTrace);
                        Trace.TraceError(ex.Message);
                    }

                    // Update the firmware in the physical modules
                    bool updatedModules = false;
                    bool failedModules = false;
                    // Module slots are flashed in the fixed order 2, 1, 3, and slots with no entry
                    // in _firmwareList are skipped.
                    int[] moduleFWOrder = { 2, 1, 3 };
                    for (int moduleOrderIndex = 0; moduleOrderIndex < moduleFWOrder.Length; moduleOrderIndex++)
                    {
                        if (_firmwareList.ContainsKey(moduleFWOrder[moduleOrderIndex]))
                        {
                            FirmwareManager.FirmwareFileInfo fwInfo = _firmwareList[moduleFWOrder[moduleOrderIndex]];
                            // Only the four module product IDs listed here are flashed. Any other
                            // ID falls to default and is ignored without setting updatedModules.
                            switch (fwInfo.ProductID)
                            {
                                case ProductIDs.RTDModule:
                                case ProductIDs.PMModule:

                                case ProductIDs.MA20Module:
                                case ProductIDs.BAROModule:
                                    // module stays null when no entry in Modules has the slot
                                    // number given by fwInfo.ModuleNumber.
                                    ModuleBase module = null;
                                    foreach (ModuleBase selection in Modules)
                                    {
                                        if (selection.SlotNumber == fwInfo.ModuleNumber)
                                        {
                                            module = selection;
                                            break;
                                        }
                                    }
                                    // UpdateModuleFirmware sends its own Failed event only for a
                                    // HEX read error. Its other failures are traced inside it and
                                    // show up here only through failedModules.
                                    if (UpdateModuleFirmware(module, fwInfo))
                                    {
                                        FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0F, fwInfo.ModuleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, fwInfo.ToString(), string.Empty));
                                    }
                                    else
                                    {
                                        failedModules = true;
                                    }
                                    // updatedModules is set after every attempt, successful or
                                    // not, so a chassis reset follows even when every module
                                    // failed.
                                    updatedModules = true;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    if (updatedModules)
                    {
                        FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0F, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.NeedsReset, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset, string.Empty, string.Empty));
                        // Chassis firmware with a major version up to 3 is reset through the
                        // bootloader: enter bootload mode, close the port, then call FlashMagic
                        // Reset. Newer firmware uses Reset(). The FlashMagic return values are not
                        // examined on this path.
                        if (FirmwareVersionMajor <= 3)
                        {
                            if (EnableBootloadMode())
                            {
                                _comm.Close();
                                _fm.Connect(_comm.PortName, FlashMagic.Device.LPC2468);
                                _fm.Reset();
                                _fm.Disconnect();
                            }
                        }
                        else
                        {
                            Reset();
                        }
                    }
                    // This Reset-phase InProcess event is sent whether or not any module was
                    // updated.
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0F, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset, string.Empty, string.Empty));


                    // DTR and RTS are driven low and the baud rate restored before waiting up to
                    // 20 seconds for the chassis to answer VER?.
                    _comm.DTR = false;
                    _comm.RTS = false;
                    _comm.BaudRate = DefaultBaudRate;
                    State = WaitForReboot(_comm);
                    // The last-summary time is cleared to DateTime.MinValue before the summary is
                    // read again, and only when the chassis came back Operational.
                    if (State == ChassisState.Operational)
                    {
                        _dtSummaryRead = DateTime.MinValue;
                        ReadSummary();
                    }
                    // A module that failed to flash ends the update as Failed, after the same reset.
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0F, 0, failedModules ? FirmwareUpdateEventArgs.FirmwareUpdateState.Failed : FirmwareUpdateEventArgs.FirmwareUpdateState.Success , FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, String.Empty, string.Empty));
                }
                // The list is emptied even if modules failed, so a later update must queue its
                // files again. A Firmware property change is then raised.
                _firmwareList.Clear();
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.Firmware, false));
            }
            catch (System.IO.IOException ex)
            {
                // An IOException reports Failed to listeners, while other exceptions are only
                // traced. On both paths the list is not cleared, and the final Operational state
                // and property removal are skipped.
                success = false;
                Trace.TraceError(ex.StackTrace);
                Trace.TraceError(ex.Message);
                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0F, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.Failed, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, ex.Message));
            }
            catch (Exception ex)
            {
                success = false;
                Trace.TraceError(ex.StackTrace);
                Trace.TraceError(ex.Message);
            }
            // The chassis is set Operational and PROPKEY_HAS_FIRMWARE_UPDATE is removed whenever
            // no exception escaped, regardless of what WaitForReboot returned above.
            if (success)
            {
                State = ChassisState.Operational;
                PropBag.RemoveProperty(PROPKEY_HAS_FIRMWARE_UPDATE);
            }
        }

        /// <summary>
        /// Runs on a BackgroundWorker with the temp file path as its argument. It tries to delete
        /// the file every 750 ms for up to 10 seconds. Once the file is gone, stopping the
        /// stopwatch ends the loop and freezes the elapsed time reported in the trace. Delete
        /// errors are ignored because the File.Exists check decides success, and the outcome is
        /// traced at error level either way.
        /// </summary>
        private void workerDeleteFile_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                string filename = (string)e.Argument;
                Stopwatch sw = new Stopwatch();
                sw.Start();
                while (sw.IsRunning && sw.ElapsedMilliseconds < 10000)
                {
                    try
                    {
                        File.Delete(filename);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        if (!File.Exists(filename))
                        {
                            sw.Stop();
                        }
                        else
                        {
                            Thread.Sleep(750);
                        }
                    }
                }
                if (File.Exists(filename))
                {
                    Trace.TraceError(String.Format("File not deleted {0}", filename));
                }
                else
                {
                    Trace.TraceError(String.Format("{0} deleted in {1} ms", filename, sw.ElapsedMilliseconds));
                }
            }
            catch
            {
            }
        }




        /// <summary>Wait for the chassis to reboot</summary>
        /// <param name="maxTimeoutMS">The maximum amount of time (in ms) to wait for the chassis to appear</param>
        public void WaitForReboot(int maxTimeoutMS)
        {
            // Public wrapper that stores the result of the timed wait in State, so a timeout
            // leaves State as Unknown.
            State = WaitForReboot(_comm, maxTimeoutMS);
        }

        /// <summary>Wait for the chassis to reboot</summary>
        /// <param name="_comm">The comm interface to use</param>
        private static ChassisBase.ChassisState WaitForReboot(CommBase _comm)
        {
            // Uses a default wait of 20,000 ms; this overload serves both the wait after chassis
            // flashing and the wait after the final reset.
            return WaitForReboot(_comm, 20000);
        }

        /// <summary>Wait for the chassis to reboot</summary>
        /// <param name="_comm">The comm interface to use</param>
        /// <param name="maxTimeoutMS">The maximum amount of time (in ms) to wait for the chassis to appear</param>
        private static ChassisBase.ChassisState WaitForReboot(CommBase _comm, int maxTimeoutMS)
        {
            // Remembers the caller's baud rate and whether the port was closed. The finally block
            // then restores the baud rate and closes the port only if this method opened it.
            int orgBaudRate = _comm.BaudRate;
            ChassisBase.ChassisState newState = ChassisBase.ChassisState.Unknown;
            bool reopen = false;
            try
            {
                reopen = !_comm.IsOpen;

                // Polling always happens at DefaultBaudRate, whatever rate the caller had set.
                _comm.BaudRate = DefaultBaudRate;
                _comm.Open();
                Stopwatch time = new Stopwatch();
                time.Start();
                // Sets a 500 ms read timeout on the port for the VER? polls.
                _comm.ReadTimeout = 500;
                // The loop ends when the time limit passes or when a reply is accepted and the
                // stopwatch is stopped. newState stays Unknown on a timeout.
                while (time.IsRunning && (time.ElapsedMilliseconds <= maxTimeoutMS))
                {
                    try
                    {
                        // Both buffers are flushed before every VER? so that stale bytes from an
                        // earlier poll or from booting are not read as the reply.
                        _comm.Flush(true, true);
                        int localReadRC;
                        string localReadString;
                        //check the version string with regex
                        if (s_ReadString(_comm, "VER?\r\n", string.Empty, out localReadRC, out localReadString) && (localReadRC >= 0) && Regex.Match(localReadString, @"R(\d{2})(\d{4})\.(\d{2})").Groups.Count == (1 + 3))
                        {
                            time.Stop();
                            Trace.TraceError(String.Format("WaitForReboot - received version {0} in {1} ms", localReadString, time.ElapsedMilliseconds));
                            newState = ChassisState.Operational;
                        }
                    }
                    catch (System.TimeoutException) { }
                    catch (Exception ex)
                    {
                        // Timeouts are ignored while the chassis is still booting; other errors
                        // are traced and polling continues until the time limit.
                        Trace.TraceError(ex.StackTrace);
                        Trace.TraceError(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.StackTrace);
                Trace.TraceError(ex.Message);
            }
            finally
            {
                // The resulting state is traced on every exit, including Unknown after a timeout.
                Trace.TraceError(String.Format("WaitForReboot - state = {0}", Enum.GetName(typeof(ChassisBase.ChassisState), newState)));
                try
                {
                    _comm.BaudRate = orgBaudRate;
                    if (reopen)
                    {
                        _comm.Close();
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.StackTrace);
                    Trace.TraceError(ex.Message);
                }
            }
            return newState;
        }

        /// <summary>
        /// Flashes one module through its MSP430-style bootstrap loader: direct link, password, BSL
        /// entry, erase, program, EEPROM fix-up, reset. Failures inside are traced, not thrown, and
        /// return false.
        /// </summary>
        private bool UpdateModuleFirmware(ModuleBase module, FirmwareManager.FirmwareFileInfo fwInfo)
        {
            // The module's firmware state is read before flashing, and _fwProgressCounter is
            // shared with the erase and program steps.
            Trace.TraceInformation(String.Format("UpdateModuleFirmware({0})", fwInfo.ModuleNumber));
            bool success = false;
            HEXFileReader hexReader = new HEXFileReader();
            Trace.TraceInformation(String.Format("hexReader.Read({0})", fwInfo.FileName));
            // The HEX image is parsed before the module is touched. If Read fails, a Failed event
            // with "HexRead Error" is sent and false is returned without entering bootload mode.
            if (hexReader.Read(fwInfo.FileName))
            {

                try
                {
                    Trace.TraceInformation("EnableBootloadMode");
                    // Requests bootload mode for this slot; its return value is not examined
                    // before the next step.
                    EnableBootloadMode(fwInfo.ModuleNumber);
                    DateTime start = DateTime.Now;
                    // _fwProgressCounter is zeroed before each phase, and its value is traced
                    // after erase and after programming.
                    _fwProgressCounter = 0;


                    // Sends XSCD:SNSTOPC for the slot; the finally block below sends
                    // XSCD:SNSTOChassis back on every exit path.
                    SensorToPC(fwInfo.ModuleNumber);

                    // Only a module already running operational firmware is probed with ?VEX, for
                    // up to 10 seconds with no pause between attempts. If no probe succeeds, the
                    // method throws and the update of this slot fails.
                    if (module.FirmwareState == ModuleBase.ModuleFirmwareState.Operational)
                    {
                        success = false;
                        Stopwatch timer = new Stopwatch();
                        timer.Start();
                        while (timer.IsRunning && timer.ElapsedMilliseconds < 10000 && !success)
                        {
                            string verStr;
                            if (DirectWriteToModule(fwInfo.ModuleNumber, "?VEX\r", out verStr) && Regex.Match(verStr, @"R(\d{2})(\d{4})\.(\d{2})").Groups.Count == (1 + 3))
                            {
                                success = true;
                                timer.Stop();
                            }
                        }
                        if (!success)
                        {
                            throw new System.InvalidOperationException("Cannot establish direct module communications");
                        }
                    }

                    // The 32-byte password later sent to the BSL comes from ?PWD when the module
                    // type is known and the module is running. Otherwise all 32 bytes are 0xFF.
                    byte[] newPassword = new byte[32];
                    if (module.Type != ModuleBase.ModuleTypes.Unknown && module.FirmwareState == ModuleBase.ModuleFirmwareState.Operational)
                    {
                        success = false;
                        // Makes up to 10 ?PWD attempts. A reply is accepted only if every
                        // character is one of the hex digits in hexAlphabet, and it is then
                        // converted with AsciiHex.ToBytesLittleEndian. A FormatException waits 50
                        // ms before the next try, and other conversion errors retry at once.
                        for (int retryCount = 0; !success && retryCount < 10; retryCount++)
                        {
                            string resultStr;
                            if (DirectWriteToModule(fwInfo.ModuleNumber, "?PWD\r", out resultStr))
                            {
                                try
                                {
                                    string hexAlphabet = "abcdefABCDEF0123456789";
                                    bool alphaCheck = true;
                                    for (int index = 0; alphaCheck && index < resultStr.Length; index++)
                                    {
                                        if (hexAlphabet.IndexOf(resultStr[index]) < 0)
                                        {
                                            alphaCheck = false;
                                        }
                                    }
                                    if (alphaCheck)
                                    {
                                        newPassword = AsciiHex.ToBytesLittleEndian(resultStr);
                                        success = true;
                                    }
                                }
                                catch (System.FormatException)
                                {
                                    System.Threading.Thread.Sleep(50);
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }
                        if (!success)
                        {
                            throw new System.InvalidOperationException("?PWD Failed");
                        }
                    }
                    else
                    {
                        newPassword = new byte[32];
                        for (int index = 0; index < newPassword.Length; index++)
                        {
                            newPassword[index] = 0xFF;
                        }
                    }

                    // enter the bootstrap loader to update the image
                    if (!InvokeBSL(fwInfo.ModuleNumber))
                    {
                        // InvokeBSL must return true before anything is sent to the loader.
                        throw new System.InvalidOperationException("InvokeBSL Failed");
                    }
                    // sync to the BSL
                    ushort deviceFamily, bslVersion;
                    // GetBSLVersion is called again here after InvokeBSL has already checked the
                    // version. Each call starts with SyncBSL.
                    if (!GetBSLVersion(fwInfo.ModuleNumber, out deviceFamily, out bslVersion))
                    {
                        throw new System.InvalidOperationException("GetBSLVersion failed");
                    }
                    // set the new password
                    if (!SetPassword(fwInfo.ModuleNumber, newPassword))
                    {
                        // SetPassword must succeed before EraseAppCode. This exception carries no
                        // custom text, so the catch below traces the default message.
                        throw new InvalidOperationException();
                    }

                    DateTime firstPhaseEnd = DateTime.Now;
                    Trace.TraceInformation(String.Format("First phase took {0}ms", (firstPhaseEnd - start).TotalMilliseconds));

                    // Erase, program and EEPROM fix-up run in that order. FixModuleEE runs between
                    // ProgramAppCode and ResetBSL and reads and writes data blocks on the same
                    // slot.
                    if (!EraseAppCode(fwInfo.ModuleNumber))
                    {
                        throw new System.InvalidOperationException("EraseAppCode failed");
                    }

                    DateTime EraseAppCodeEnd = DateTime.Now;
                    Trace.TraceInformation(String.Format("Erase took {0}ms {1}", (EraseAppCodeEnd - firstPhaseEnd).TotalMilliseconds, _fwProgressCounter));


                    _fwProgressCounter = 0;
                    if (!ProgramAppCode(fwInfo.ModuleNumber, hexReader, fwInfo.ToString()))
                    {
                        throw new System.InvalidOperationException("ProgramAppCode failed");
                    }

                    DateTime programAppCodeEnd = DateTime.Now;
                    Trace.TraceInformation(String.Format("Programming took {0}ms {1} {2}bytes", (programAppCodeEnd - EraseAppCodeEnd).TotalMilliseconds, _fwProgressCounter, hexReader.LoadedBytes));
                    // FixModuleEE throws only IOException. Its other failures are traced inside it
                    // and leave this update counted as successful.
                    FixModuleEE(fwInfo);

                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0F, fwInfo.ModuleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.NeedsReset, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset, fwInfo.ToString(), string.Empty));

                    // The NeedsReset and InProcess Reset events bracket ResetBSL, and success
                    // becomes true only after both have been sent.
                    if (!ResetBSL(fwInfo.ModuleNumber))
                    {
                        throw new InvalidOperationException("ResetBSL failed");
                    }
                    FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0F, fwInfo.ModuleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset, fwInfo.ToString(), string.Empty));
                    success = true;
                }
                catch (System.InvalidOperationException ex)
                {
                    // InvalidOperationException messages are traced; for any other exception only
                    // the stack trace is traced.
                    success = false;
                    Trace.TraceError(ex.Message);
                }
                catch (Exception ex)
                {
                    success = false;
                    Trace.TraceError(ex.StackTrace);
                }
                finally
                {
                    hexReader = null;
                    // Switches the slot back with XSCD:SNSTOChassis only while the port is open.
                    // The WriteString result is ignored here, unlike SensorToChassis, which throws
                    // when the write fails.
                    if (_comm != null && _comm.IsOpen)
                    {
                        WriteString(string.Format("XSCD:SNSTOChassis {0}", fwInfo.ModuleNumber));
                    }
                }
            }
            else
            {
                FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100.0F, fwInfo.ModuleNumber, FirmwareUpdateEventArgs.FirmwareUpdateState.Failed, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, fwInfo.ToString(), "HexRead Error"));
            }
            return success;
        }

        /// <summary>
        /// Rewrites the EEPROM area of a PM module when it moves from a major version below 3 to 3
        /// or above. Module-specific and model-specific entries come from ModuleData.cemrd, and the
        /// current 1024 bytes from 0xF400 are read back from the module and patched. Header length
        /// 384 and byte 4 are then written and two CRCs recomputed. The area is erased and
        /// rewritten only when a CRC byte differs from what the module holds.
        /// </summary>
        private void FixModuleEE(FirmwareManager.FirmwareFileInfo fwInfo)
        {
            try
            {
                if (fwInfo.ProductID == ProductIDs.PMModule)
                {

                    // _Modules is indexed by slot number minus one, so slot 1 is _Modules[0]. The
                    // version compared here is the module's current one, against the new file's
                    // MajorVersion.
                    if (_Modules[fwInfo.ModuleNumber - 1].FirmwareVersionMajor < 3 && fwInfo.MajorVersion >= 3)
                    {

                        // The archive is opened by a relative path, so it is resolved against the
                        // process's current directory. It must contain an entry with the same
                        // name.
                        ZipFile zipFile = new ZipFile("ModuleData.cemrd");
                        ZipEntry zipEntry = zipFile.GetEntry("ModuleData.cemrd");
                        XmlElement moduleNode = null;
                        XmlElement modelData = null;
                        if (zipEntry.CanDecompress)
                        {
                            Stream zipStream = zipFile.GetInputStream(zipEntry);

                            XmlDocument xDoc = new XmlDocument();
                            xDoc.Load(zipStream);

                            // Module entries sit under /ModuleData/Modules/SN plus the serial
                            // number. That node's Model attribute names the element under
                            // /ModuleData/Models that supplies the model-wide entries.
                            moduleNode = (XmlElement)xDoc.SelectSingleNode("/ModuleData/Modules/SN" + fwInfo.ModuleSerialNumber);
                            modelData = (XmlElement)xDoc.SelectSingleNode("/ModuleData/Models/" + moduleNode.GetAttribute("Model"));
                        }

                        // Child entries in either node are enough to start the rewrite.
                        if (moduleNode.ChildNodes.Count > 0 || modelData.ChildNodes.Count > 0)
                        {
                            byte[] curModuleEEPROM = new byte[1024]; // 1024 for PM
                            byte[] buffer = new byte[kMaxBINPoints];    // 128 for pm
                            int start = 0xF400;
                            // Reads the 1024-byte area in buffer-sized blocks from 0xF400; with a
                            // 128-byte buffer that is 8 blocks at F400, F480 and so on up to F780.
                            // Each block gets one retry before the method throws.
                            while (start < (0xF400 + curModuleEEPROM.Length))
                            {
                                if (!TxDataBlock(fwInfo.ModuleNumber, start, ref buffer) &&
                                    !TxDataBlock(fwInfo.ModuleNumber, start, ref buffer))
                                {
                                    throw new InvalidOperationException("TxDataBlock failed at " + start.ToString("X4"));
                                }
                                Array.Copy(buffer, 0, curModuleEEPROM, start - 0xF400, buffer.Length);
                                start += buffer.Length;
                            }

                            // Patches go into a copy so the original bytes stay available for the
                            // CRC comparison below.
                            byte[] fixedModuleEEPROM = new byte[curModuleEEPROM.Length];
                            Array.Copy(curModuleEEPROM, fixedModuleEEPROM, curModuleEEPROM.Length);
                            // BitConverter writes 384 (0x0180) in host byte order into bytes 2 and
                            // 3, giving 0x80 then 0x01 on a little-endian host. These bytes and
                            // byte 4 are set after the XML patches, so XML entries cannot override
                            // them.
                            ushort newLength = 384;
                            byte[] arrtmp = BitConverter.GetBytes(newLength);

                            foreach (XmlElement elem in moduleNode.ChildNodes)
                            {
                                // 62464 is 0xF400, the base address of the image, so an element
                                // with Address F410 patches offset 0x10.
                                UpdateEEImage(fixedModuleEEPROM, 62464, elem);
                            }
                            foreach (XmlElement elem in modelData.ChildNodes)
                            {
                                UpdateEEImage(fixedModuleEEPROM, 62464, elem);
                            }

                            fixedModuleEEPROM[2] = arrtmp[0];
                            fixedModuleEEPROM[3] = arrtmp[1];
                            fixedModuleEEPROM[4] = 4;

                            byte highByte, lowByte, highByteOrg, lowByteOrg;
                            // The first CRC covers offsets 2 up to 511 with 384 real bytes, so
                            // offsets 386 to 511 count as 0xFF; it is stored high byte first at
                            // offsets 0 and 1. The second CRC covers 512 up to 765 with
                            // kMaxBINPointsV7_11 real bytes and is stored at 766 and 767.
                            CalcCRC16(fixedModuleEEPROM, newLength, 2, 512, out lowByte, out highByte);
                            CalcCRC16(fixedModuleEEPROM, kMaxBINPointsV7_11, 512, 766, out lowByteOrg, out highByteOrg);
                            fixedModuleEEPROM[0] = highByte;
                            fixedModuleEEPROM[1] = lowByte;
                            fixedModuleEEPROM[766] = highByteOrg;
                            fixedModuleEEPROM[767] = lowByteOrg;

                            // The area is erased and rewritten only when one of the four CRC bytes
                            // differs from the module's current bytes. A patch that leaves both
                            // CRCs unchanged is not written.
                            if (highByte != curModuleEEPROM[0] || lowByte != curModuleEEPROM[1] || highByteOrg != curModuleEEPROM[766] || lowByteOrg != curModuleEEPROM[767])
                            {
                                // Erase segments
                                for (ushort seg = 0xF400; seg < 0xF800; seg += 0x200)
                                {
                                    // Erases the two 0x200-byte segments at F400 and F600, each
                                    // with one retry, before any block is written.
                                    if (!EraseSegment(fwInfo.ModuleNumber, seg) &&
                                         !EraseSegment(fwInfo.ModuleNumber, seg))
                                    {
                                        throw new InvalidOperationException("EraseSegment failed at " + seg.ToString("X4"));
                                    }
                                }
                                // Send the new image only if changed
                                // Send the new EEPROM Image
                                start = 0xF400;
                                // Writes the patched image back block by block, with one retry
                                // each, in the same buffer-sized steps used for reading.
                                while (start < (0xF400 + fixedModuleEEPROM.Length))
                                {
                                    Array.Copy(fixedModuleEEPROM, start - 0xF400, buffer, 0, buffer.Length);
                                    if (!RxDataBlock(fwInfo.ModuleNumber, start, buffer) &&
                                         !RxDataBlock(fwInfo.ModuleNumber, start, buffer))
                                    {
                                        throw new InvalidOperationException("RxDataBlock failed at " + start.ToString("X4"));
                                    }
                                    start += buffer.Length;
                                }
                            }
                        }
                    }
                }
            }
            catch (System.IO.IOException ex)
            {
                // IOException is rethrown to the caller, so a missing ModuleData.cemrd file
                // (FileNotFoundException) fails the module update. Any other error, such as a
                // missing archive entry or XML node, is traced and the update carries on.
                throw ex;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.StackTrace);
                Trace.TraceError(ex.Message);
            }
        }

        /// <summary>
        /// Computes a 16-bit CRC over eeProm from crcStart up to crcEnd in a register split into
        /// crcHigh:crcLow, starting at 0xFFFF. Each data bit, most significant first, shifts into
        /// the low end. When the bit shifted out of the top is 1, 0x8005 is XORed in (0x80 into
        /// high, 0x05 into low). The final 16 zero-input shifts flush the register.
        /// </summary>
        private void CalcCRC16(byte[] eeProm, ushort eeSize, ushort crcStart, ushort crcEnd, out byte crcLow, out byte crcHigh)
        {
            crcLow = 0xFF;
            crcHigh = 0xFF;
            for (ushort i = crcStart; i < crcEnd; i++)
            {
                byte data;
                // Positions at or past crcStart + eeSize read as 0xFF. For example, crcStart 2
                // with eeSize 384 reads real bytes only for i up to 385.
                if ((i - crcStart) < eeSize)
                {
                    data = eeProm[i];
                }
                else
                {
                    data = 0xFF;
                }
                int bitIndex = 8;
                while (bitIndex-- > 0)
                {
                    byte didX8, x15x2x0, x15x2;
                    didX8 = (byte)(data & 0x80);
                    data <<= 1;
                    x15x2x0 = (byte)(crcLow & 0x80);
                    crcLow <<= 1;
                    if (didX8 != 0)
                        crcLow++;
                    didX8 = x15x2x0;
                    x15x2 = (byte)(crcHigh & 0x80);
                    crcHigh <<= 1;
                    if (didX8 != 0)
                        crcHigh++;
                    didX8 = x15x2;

                    if (didX8 != 0)
                    {
                        crcHigh ^= 0x80;
                        crcLow ^= 0x05;
                    }
                }
            }
            // The 16 extra shifts feed zero bits and apply the same 0x8005 feedback, so the result
            // covers the message followed by 16 zero bits.
            int bitRPIndex = 16;
            while (bitRPIndex-- > 0)
            {
                byte x15, x0, x15x2;
                x15 = (byte)(crcLow & 0x80);
                crcLow <<= 1;
                x15x2 = (byte)(crcHigh & 0x80);
                crcHigh <<= 1;
                if (x15 != 0)
                    crcHigh++;
                if (x15x2 != 0)
                {
                    crcHigh ^= 0x80;
                    crcLow ^= 0x05;
                }
            }
        }

        /// <summary>
        /// Copies one XML entry into the image. Address is parsed as hex and offset by
        /// eeStartAddress, and DataLength is decimal. For HEX format DataLength counts hex
        /// characters, two per byte, so DataLength 4 with Data 12AB writes 0x12 and 0xAB. For BIN
        /// it counts bytes, taking each character's code and padding with spaces. Other formats
        /// write nothing.
        /// </summary>
        private void UpdateEEImage(byte[] eeFixed, ushort eeStartAddress, XmlElement element)
        {
            try
            {
                ushort address = Convert.ToUInt16(element.GetAttribute("Address"), 16);
                byte dataLength = Convert.ToByte(element.GetAttribute("DataLength"));
                String strValue = element.GetAttribute("Data");
                String format = element.GetAttribute("Format");
                switch (format)
                {
                    case "HEX":
                        for (int index = address, dataIndex = 0; dataIndex < dataLength; index++, dataIndex += 2)
                        {
                            eeFixed[index - eeStartAddress] = Convert.ToByte(strValue.Substring(dataIndex, 2), 16);
                        }
                        break;
                    case "BIN":
                        for (int index = address, dataIndex = 0; dataIndex < dataLength; index++, dataIndex++)
                        {
                            if (dataIndex < strValue.Length)
                            {
                                // Convert.ToByte throws for a character above 255. Any error here
                                // or later is traced by the catch, and bytes already written stay
                                // in the image.
                                eeFixed[index - eeStartAddress] = Convert.ToByte(strValue[dataIndex]);
                            }
                            else
                            {
                                eeFixed[index - eeStartAddress] = Convert.ToByte(' ');
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.StackTrace);
                Trace.TraceError(ex.Message);
            }
        }

        /// <summary>
        /// Sends XSCD:SNSTOPC for the slot and throws if the write fails. SensorToChassis below
        /// sends the matching XSCD:SNSTOChassis in the same way.
        /// </summary>
        internal override void SensorToPC(int moduleNumber)
        {
            if (!WriteString(string.Format("XSCD:SNSTOPC {0}", moduleNumber)))
            {
                throw new System.InvalidOperationException();
            }
        }

        internal override void SensorToChassis(int moduleNumber)
        {
            if (!WriteString(string.Format("XSCD:SNSTOChassis {0}", moduleNumber)))
            {
                throw new System.InvalidOperationException();
            }
        }

        /// <summary>
        /// Drives the slot into its bootstrap loader with nine XSCD commands that set even parity
        /// and toggle the RST and TCK lines. It then requires the BSL to report device family
        /// 0xF169 and version 0x161 exactly. IOException propagates; any other failure returns
        /// false.
        /// </summary>
        internal override bool InvokeBSL(int moduleNumber)
        {
            bool success = true;
            ChassisnVision.COMMANDSTEP[] commandSteps = {new ChassisnVision.COMMANDSTEP(string.Format("XSCD:PAREVEN {0}", moduleNumber),0),
															 new ChassisnVision.COMMANDSTEP(string.Format("XSCD:RSTHigh {0}", moduleNumber),0),
															 new ChassisnVision.COMMANDSTEP(string.Format("XSCD:TCKHIGH {0}", moduleNumber),0),
															 new ChassisnVision.COMMANDSTEP(string.Format("XSCD:RSTLOW {0}", moduleNumber),250),
															 new ChassisnVision.COMMANDSTEP(string.Format("XSCD:TCKLOW {0}", moduleNumber),100),
															 new ChassisnVision.COMMANDSTEP(string.Format("XSCD:TCKHIGH {0}", moduleNumber),100),
															 new ChassisnVision.COMMANDSTEP(string.Format("XSCD:TCKLOW {0}", moduleNumber),100),
															 new ChassisnVision.COMMANDSTEP(string.Format("XSCD:RSTHIGH {0}", moduleNumber),100),
															 new ChassisnVision.COMMANDSTEP(string.Format("XSCD:TCKHIGH {0}", moduleNumber),100)	};

            try
            {
                _comm.Flush();
                foreach (ChassisnVision.COMMANDSTEP step in commandSteps)
                {
                    // Each step's delay runs before its command, giving 0, 0, 0, 250, 100, 100,
                    // 100, 100 and 100 ms, 750 ms in total, plus 250 ms after the last write.
                    Thread.Sleep(step.SleepTime);
                    if (!WriteString(step.Command))
                    {
                        throw new InvalidOperationException();
                    }
                }
                Thread.Sleep(250);

                // _comm is flushed again after the line sequence so bytes produced during the
                // reset are not taken as the version reply.
                _comm.Flush();

                ushort deviceFamily;
                ushort bslVersion;
                if (!GetBSLVersion(moduleNumber, out deviceFamily, out bslVersion) || deviceFamily != 0xF169 || bslVersion != 0x161)
                {
                    throw new InvalidOperationException();
                }
            }
            catch (System.IO.IOException ex)
            {
                throw ex;
            }
            catch (System.InvalidOperationException)
            {
                success = false;
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Syncs the BSL, sends the 8-byte version request with its two checksum bytes appended,
        /// and reads a fixed 22-byte reply. deviceFamily is taken from bytes 4 and 5 and bslVersion
        /// from bytes 14 and 15, both high byte first; for example resp[4] 0xF1 and resp[5] 0x69
        /// give 0xF169. Both outputs stay 0 on failure, and IOException propagates.
        /// </summary>
        private bool GetBSLVersion(int moduleNumber, out ushort deviceFamily, out ushort bslVersion)
        {
            bool success = true;
            deviceFamily = 0;
            bslVersion = 0;

            try
            {
                if (!SyncBSL(moduleNumber))
                {
                    throw new System.InvalidOperationException();
                }

                byte[] getVersionCmd = { 0x80, 0x1E, 0x04, 0x04, (byte)'x', (byte)'x', (byte)'x', (byte)'x' };
                AddChecksum(ref getVersionCmd);
                if (!DirectWriteToModule(moduleNumber, getVersionCmd))
                {
                    throw new InvalidOperationException();
                }
                // The checksum covers the whole 22-byte reply, so a reply whose even or odd XOR
                // does not come to 0xFF is rejected.
                byte[] resp = _comm.ReadBytes(22);
                if (!VerifyChecksum(resp))
                {
                    throw new InvalidOperationException();
                }
                deviceFamily = (ushort)((resp[4] << 8) | resp[5]);
                bslVersion = (ushort)((resp[14] << 8) | resp[15]);
            }
            catch (System.IO.IOException ex)
            {
                throw ex;
            }
            catch (System.InvalidOperationException)
            {
                success = false;
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// XORs the bytes at even indexes and at odd indexes separately. A frame that ends with the
        /// two bytes written by AddChecksum gives 0xFF for both. An odd-length array throws on the
        /// last index + 1 read, which is swallowed, so the result is false.
        /// </summary>
        private bool VerifyChecksum(byte[] aBSLCommand)
        {
            bool result = false;
            try
            {
                byte byteOdd = 0;
                byte byteEven = 0;
                for (int index = 0; index < aBSLCommand.Length; index += 2)
                {
                    byteOdd = (byte)(byteOdd ^ aBSLCommand[index]);
                    byteEven = (byte)(byteEven ^ aBSLCommand[index + 1]);
                }
                result = (byteOdd == 0xFF) && (byteEven == 0xFF);
            }
            catch (Exception)
            { }
            return result;
        }

        /// <summary>
        /// Appends the complements of the even-index XOR and the odd-index XOR, growing the array
        /// by two; ref is needed because Array.Resize replaces the array. For example, if the
        /// even-index bytes XOR to 0x12, 0xED is appended, and 0x12 ^ 0xED is 0xFF as
        /// VerifyChecksum expects. An odd-length input throws before the resize and is left
        /// unchanged.
        /// </summary>
        private void AddChecksum(ref byte[] aBSLCommand)
        {
            try
            {

                byte byteOdd = 0;
                byte byteEven = 0;

                for (int index = 0; index < aBSLCommand.Length; index += 2)
                {
                    byteOdd = (byte)(byteOdd ^ aBSLCommand[index]);
                    byteEven = (byte)(byteEven ^ aBSLCommand[index + 1]);
                }
                Array.Resize(ref aBSLCommand, aBSLCommand.Length + 2);

                aBSLCommand[aBSLCommand.Length - 2] = (byte)~byteOdd;
                aBSLCommand[aBSLCommand.Length - 1] = (byte)~byteEven;
            }
            catch (Exception)
            { }
        }

    }
}
