/*
 * Connects to a device over a CommBase link, identifies it, sets its baud rate and protocol
 * version, and keeps a background thread that polls its status and downloads recorded runs into
 * the shared _runs list. Connect checks the line with a ":" command that must get a reply starting
 * with "|", then picks a protocol version from the firmware version. Setting MonitorChassis to
 * true starts MonitorChassisFunc. That loop reconciles the device's run count with _runs, updates
 * point counts, pulls missing points in chunks through ReadRunPoints, and caches each run that
 * gains points. Cached runs are zip files holding a BinaryFormatter image, and their name is built
 * from kRunDataFolder, SerialNumber and the run start time. Disconnect stops the thread, tries to
 * return the device to DefaultBaudRate, clears _runs and closes the port.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

using ICSharpCode.SharpZipLib.Zip;


using GarvoNia.Common;
using GarvoNia.Common.Communication;
using GarvoNia.Modules;

using GarvoNia.Common.Util;

using System.IO.Ports;
using System.Diagnostics;

namespace GarvoNia.Chassis
{
    public partial class ChassisnVision : ChassisBase
    {
        #region MonitorThread

        /// <summary>
        /// True while a monitor thread object is held. Setting true when stopped starts a
        /// below-normal-priority thread on MonitorChassisFunc, and setting false when running stops
        /// it. Setting true while running, or false while stopped, does nothing.
        /// </summary>
        public bool MonitorChassis
        {
            get { return _monitorChassisThread != null; }
            set
            {
                // Stopping signals the exit event and waits for the thread to end, unless called
                // from the monitor thread itself.
                if (_monitorChassisThread != null && value == false)
                {
                    // The loop tests this event between steps and waits on it at the end of each
                    // pass, so setting it wakes a one-second idle wait at once.
                    _monitorChassisExitEvent.Set();
                    if (_monitorChassisThread != Thread.CurrentThread)
                    {
                        _monitorChassisThread.Join();
                    }
                    // When the monitor thread stops itself, as Disconnect does after a failed
                    // Ping, there is no join and the thread ends when the loop next sees the
                    // event.
                    _monitorChassisThread = null;
                }
                else if (_monitorChassisThread == null)
                {
                    if (value == true)
                    {
                        // Reset before starting, so an event left set by an earlier stop does not
                        // end the new loop on its first check.
                        _monitorChassisExitEvent.Reset();
                        _monitorChassisThread = new Thread(this.MonitorChassisFunc);
                        _monitorChassisThread.Priority = ThreadPriority.BelowNormal;
                        _monitorChassisThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Sends two commands in one ReadStrings call: the Helpers.ToUnixTimeLocal value as 8
        /// uppercase hex digits, and the UTC offset in minutes, negated, as 4 hex digits. For UTC+2
        /// the offset is 120, minutesOffset is -120, and the short formats as FF88. For UTC-5 it is
        /// 300, formatted as 012C.
        /// </summary>
        public override void SyncTime()
        {
            int unixTime = Helpers.ToUnixTimeLocal(DateTime.Now);
            
            TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
            short minutesOffset = (short)(-1 * offset.TotalMinutes);
            ReadStrings(new string[] { string.Format(kWriteTimeFormatHEX, unixTime.ToString("X8")), string.Format(kWriteTimezoneOffsetHEX, minutesOffset.ToString("X4")) });
        }

        /// <summary>
        /// Runs the teardown only while Connected, and swallows any exception it raises. Closing
        /// the port at the end happens either way, but _comm is set to null only when it was still
        /// open.
        /// </summary>
        public override void Disconnect()
        {
			
			_diagMode = false;
            if (Connected)
            {
                try
                {
                    // The monitor is stopped first, so its commands cannot interleave with the
                    // baud switch and teardown below.
                    MonitorChassis = false;
                    // The device is moved back to DefaultBaudRate because Connect and
                    // GetStateWithVER try that rate first. A failed switch is ignored so the
                    // disconnect still completes.
                    if (_comm.BaudRate != DefaultBaudRate)
                    {
                        try
                        {
                            SwitchBaud(_comm, _comm.BaudRate, DefaultBaudRate);
                        }
                        catch
                        { }
                    }

                    base.Disconnect();

                    ClearChanges();

                        // Taken under the same lock the monitor uses around its cache reads and
                        // saves.
                        lock (_runs)
                        {
                            _runs.Clear();
                        }
                    
                }
                catch (Exception ex)
                {
                }
            }
            if (_comm != null)
            {
                if (_comm.IsOpen)
                {
                    _comm.Close();
                    _comm = null;
                }
            }
        }

		/// <summary>
		/// Runs until the exit event is set. Each pass refreshes status at most once per second,
		/// reconciles runs, updates the newest run's point counts, downloads at most a bounded set
		/// of points, and checks the link. The next pass starts at once when newDataFound is set,
		/// otherwise after one second.
		/// </summary>
		public void MonitorChassisFunc()
		{
            // Downloads start enabled every time the monitor starts, whatever SuspendDownloads was
            // before.
            SuspendDownloads = false;
            bool abort = false;
            bool needCheckRunCount = true;
            bool isRecordingPrev = false;
            int wait = 2000;
            DateTime now;
            DateTime start = DateTime.Now;
            DateTime lastCheck = DateTime.Now;
            DateTime lastUISettingsSync = DateTime.MinValue;
            TimeSpan uiSettingsSyncPeriod = new TimeSpan(0, 0, 1);
            // Chunk size per point request. Firmware 7.11 and later uses kMaxBINPointsV7_11, older
            // firmware kMaxBINPoints. ReadRunPoints still caps each request at kMaxBINPoints.
            int maxBINPoints = kMaxBINPoints;
            if ((FirmwareVersionMajor > 7) || ((FirmwareVersionMajor == 7) && (FirmwareVersionMinor >= 11)))
            {
                maxBINPoints = kMaxBINPointsV7_11;
            }
            
            while (!abort)
            {
                now = DateTime.Now;
                bool newDataFound = false;
                
                // Even when the loop spins with no wait, the status block below runs at most once
                // per uiSettingsSyncPeriod (one second).
                if (now - lastUISettingsSync > uiSettingsSyncPeriod)
                {
                    lastUISettingsSync = now;
                    bool _oldIsScreenLocked = IsScreenLocked;
                    bool _isScreenLocked = Convert.ToBoolean(ReadByte(kReadIsScreenLockedHEX, (byte)(_oldIsScreenLocked ? 1 : 0)));
                    if (_isScreenLocked != _oldIsScreenLocked)
                    {
                        // Each status property is assigned only when the value read differs from
                        // the current one.
                        IsScreenLocked = _isScreenLocked;
                    }
                    bool _oldIsMemoryFull = IsMemoryFull;
                    bool _isMemoryFull = Convert.ToBoolean(ReadByte(kReadIsMemoryFullHEX, (byte)(_oldIsMemoryFull ? 1 : 0)));
                    if (_isMemoryFull != _oldIsMemoryFull)
                    {
                        IsMemoryFull = _isMemoryFull;
                    }

                    {
                        // read and fix # runs
                        int _oldNumRuns = NumRuns;
                        int _newNumRuns = ReadInt32(kReadNumRunsHEX, 0);
                        // A larger non-zero count adds placeholders and then reads headers newest
                        // first. For example, old 2 and new 5 adds three empty Runs and reads
                        // indices 4, 3 and 2. A drop to a smaller non-zero count, such as 5 to 3,
                        // also enters here, but both loops run zero times and only newDataFound is
                        // set.
                        if (_oldNumRuns != _newNumRuns && _newNumRuns > 0)
                        {
                            // extend the list
                            for (int addExistingRunIndex = _newNumRuns - 1; addExistingRunIndex >= _oldNumRuns; addExistingRunIndex--)
                            {
                                _runs.Add(new Run());
                            }

                            // read the existing runs
                            for (int existingRunIndex = _newNumRuns - 1; existingRunIndex >= _oldNumRuns; existingRunIndex--)
                            {
                                int numPointsFound = 0;
                                Run readRun;
                                // LoadCachedRun returns the cached copy, or the header run itself
                                // when no cache can be read. If the module counts match, the
                                // device's point counts override the cached ones and the result
                                // replaces the placeholder. On a mismatch the cache file is
                                // deleted and the empty placeholder stays in the list.
                                if (ReadRunHeader(existingRunIndex, out readRun))
                                {
                                    lock (_runs)
                                    {
                                        Run runFromDisk = LoadCachedRun(readRun);
                                        if (runFromDisk.modules.Count == readRun.modules.Count)
                                        {
                                            // fix numPoints if it looks wrong
                                            for (int fixpointsIndex = 0; fixpointsIndex < runFromDisk.modules.Count; fixpointsIndex++)
                                            {
                                                if (runFromDisk.modules[fixpointsIndex].numPoints != readRun.modules[fixpointsIndex].numPoints)
                                                {
                                                    runFromDisk.modules[fixpointsIndex].numPoints = readRun.modules[fixpointsIndex].numPoints;
                                                }
                                                // Ends holding the last module's count, so the
                                                // NewPoints event below depends on that module
                                                // alone.
                                                numPointsFound = runFromDisk.modules[fixpointsIndex].numPoints;
                                            }

                                            _runs[existingRunIndex] = runFromDisk;
                                        }
                                        else
                                        {
                                            DeleteCachedRun(readRun);
                                        }
                                    }
                                }
                                if (numPointsFound > 0)
                                {
                                    FireUploadEvent(UploadRunsEvent.UploadStatus.NewPoints, existingRunIndex);
                                }
                            }
                            newDataFound = true;
                        }
                        else if (_oldNumRuns != 0 && _newNumRuns == 0)
                        {
                            lock (_runs)
                            {
                                _runs.Clear();
                                FireUploadEvent(UploadRunsEvent.UploadStatus.ClearedRuns, 0);
                            }
                            try
                            {
                                string[] toDelete = Directory.GetFiles(kRunDataFolder, "*.nvr");
                                foreach (string deleteFile in toDelete)
                                {
                                    File.Delete(deleteFile);
                                }
                            }
                            catch
                            {
                            }
                        }
                        else if ((_oldNumRuns == _newNumRuns) & needCheckRunCount)
                        {
                            needCheckRunCount = false;
                            // delete obsolete cached runs on startup...
                            try
                            {
                                List<string> cachedRuns = new List<string>();
                                cachedRuns.AddRange(Directory.GetFiles(kRunDataFolder, "*.nvr"));
                                for (int delCachedRunIndex = 0; delCachedRunIndex < _runs.Count; delCachedRunIndex++)
                                {
                                    // This name pattern is repeated in SaveCacheRun,
                                    // DeleteCachedRun and LoadCachedRun, and all four must match
                                    // exactly. Files whose names match none of them are deleted
                                    // below, including files of other serial numbers. The "MMM"
                                    // part uses the current culture's month abbreviation.
                                    string fileName = string.Format("{0}{1}-{2}.nvr", kRunDataFolder, SerialNumber, _runs[delCachedRunIndex].startTime.ToString("yyyy-MMM-dd-HH-mm-ss"));
                                    cachedRuns.Remove(fileName);
                                }
                                foreach (string deleteFile in cachedRuns)
                                {
                                    File.Delete(deleteFile);
                                }
                            }
                            catch 
                            {
                            }
                        }
                    }

                    // Read after the run count: a run started between the two reads is then seen
                    // recording, so its count is followed until it stops.
                    bool _oldIsRecording = IsRecording;
                    bool _isRecording = Convert.ToBoolean(ReadByte(kReadIsRecordingHEX, (byte)(_oldIsRecording ? 1 : 0)));
                    if (_isRecording != _oldIsRecording)
                    {
                        IsRecording = _isRecording;
                    }
                }
                // A zero-timeout poll, so a pending stop skips the header refresh below.
                abort = _monitorChassisExitEvent.WaitOne(0, false);
                // The newest run's header is re-read while recording, while new data was just
                // found, and on one extra pass after either ends (isRecordingPrev). That extra
                // pass picks up final counts after recording stops.
                if (!abort & (IsRecording | isRecordingPrev | newDataFound) && _runs.Count > 0)
                {
                    Run readRun;
                    if (ReadRunHeader(_runs.Count - 1, out readRun))
                    {
                        Run toFix = _runs[_runs.Count - 1];
                        for (int fixIndex = 0; fixIndex < toFix.modules.Count; fixIndex++)
                        {
                            // newDataFound is raised only when a count grows, but every count is
                            // copied, including smaller ones. The loop indexes readRun.modules by
                            // toFix's module count, so the header is expected to list at least as
                            // many modules.
                            if (readRun.modules[fixIndex].numPoints > toFix.modules[fixIndex].numPoints)
                            {
                                newDataFound = true;
                            }
                            toFix.modules[fixIndex].numPoints = readRun.modules[fixIndex].numPoints;
                        }
                    }

                    // Fires on every refresh pass, even when no count grew.
                    FireUploadEvent(UploadRunsEvent.UploadStatus.NewPoints, _runs.Count - 1);
                }

                if (IsRecording | newDataFound)
                {
                    isRecordingPrev = true;
                }
                else
                {
                    isRecordingPrev = false;
                }

                abort = _monitorChassisExitEvent.WaitOne(0, true);
                // With SuspendDownloads set, the download loop below does not run in this pass.
                bool moreDataToDownload = !SuspendDownloads;
                int maxPointsCurrentRequest = maxBINPoints;
                int maxPointsCurrentRequestCreep = maxPointsCurrentRequest;
                // Runs are walked from newest to oldest. For each module with fewer downloaded
                // points than numPoints, the request starts at the current point count. For
                // example, with 1000 points on the device and 300 held, it asks for min(chunk,
                // 700) starting at 300.
                for (int checkIndexCtr = _runs.Count - 1; moreDataToDownload & (checkIndexCtr >= 0) & !abort; checkIndexCtr--)
                {
                    int numModules = _runs[checkIndexCtr].modules.Count;
                    if (_runs[checkIndexCtr].download && _runs[checkIndexCtr].modules.Count > 0)
                    {
                        int pointsOnThisPass = 0;
                        for (int moduleCtr = 0; moduleCtr < _runs[checkIndexCtr].modules.Count && !abort; moduleCtr++)
                        {
                            if (_runs[checkIndexCtr].modules[moduleCtr].sensor.Points.Count < _runs[checkIndexCtr].modules[moduleCtr].numPoints)
                            {
                                int startPoint = _runs[checkIndexCtr].modules[moduleCtr].sensor.Points.Count;
                                int pointsRequested = Math.Min(maxPointsCurrentRequestCreep, _runs[checkIndexCtr].modules[moduleCtr].numPoints - startPoint);
                                pointsOnThisPass += ReadRunPoints(checkIndexCtr, moduleCtr, startPoint, pointsRequested, _runs[checkIndexCtr].modules[moduleCtr].sensor.Points);
                                // Records whether this module still has points left to fetch after
                                // this request.
                                newDataFound = _runs[checkIndexCtr].modules[moduleCtr].sensor.Points.Count < _runs[checkIndexCtr].modules[moduleCtr].numPoints;
                                newDataFound = newDataFound | (checkIndexCtr < _runs.Count);
                                // While recording with more than one run, a short request on the
                                // newest run halves the chunk for the rest of this pass and keeps
                                // the walk going, so older runs also get served.
                                if (IsRecording && pointsRequested < (maxPointsCurrentRequest / 2) && _runs.Count > 1 &&  checkIndexCtr == _runs.Count - 1)
                                {
                                    moreDataToDownload = !SuspendDownloads;
                                    maxPointsCurrentRequestCreep = (maxPointsCurrentRequest / 2);
                                }
                                else
                                {
                                    // Otherwise the walk ends after the first run that yielded any
                                    // points, though its remaining modules are still read. The
                                    // loop then comes back at once because newDataFound is set.
                                    moreDataToDownload = moreDataToDownload & (pointsOnThisPass <= 0);
                                }
                            }
                            // The exit event is checked after each module, so a stop request waits
                            // for at most one point request.
                            abort = _monitorChassisExitEvent.WaitOne(0, true);
                        }
                        if (pointsOnThisPass > 0)
                        {
                            FireUploadEvent(UploadRunsEvent.UploadStatus.NewPoints, checkIndexCtr);

                            // Bounds-checked under the lock, since the list may have been cleared
                            // while points were being read. The cache is written only for runs
                            // that gained points in this pass.
                            lock (_runs)
                            {
                                if (_runs.Count > checkIndexCtr)
                                {
                                    SaveCacheRun(_runs[checkIndexCtr]);
                                }
                            }
                        }
                    }
                }

                // If nothing has been read for longer than _maxNoReadTime, the link is tested with
                // Ping. On failure Disconnect runs from this thread: it sets the exit event
                // without joining, so the wait below returns true and the loop ends.
                if ((DateTime.Now - _comm.LastReadDataTime) > (_maxNoReadTime))
                {
                    if (!Ping())
                    {
                        Disconnect();
                    }
                }

                // The wait is on the exit event rather than a sleep, so a stop ends a one-second
                // idle wait immediately.
                wait = newDataFound ? 0 : 1000;
                abort = _monitorChassisExitEvent.WaitOne(wait, true);
            }
        }
		#endregion
        
        /// <summary>
        /// The monitor reads this before each download pass and again inside it while recording.
        /// MonitorChassisFunc resets it to false when it starts.
        /// </summary>
        public bool SuspendDownloads
        {
            get;
            set;
        }


        /// <summary>
        /// Writes the run as one zip entry, named like the file itself, holding its BinaryFormatter
        /// image. LoadCachedRun looks up the entry by that same name. The folder is created when
        /// missing, and any failure is swallowed.
        /// </summary>
        private void SaveCacheRun(Run runToSave)
        {
            string fileName = string.Format("{0}{1}-{2}.nvr", kRunDataFolder, SerialNumber, runToSave.startTime.ToString("yyyy-MMM-dd-HH-mm-ss"));
            try
            {
                if (!Directory.Exists(kRunDataFolder))
                {
                    Directory.CreateDirectory(kRunDataFolder);
                }
                // FileMode.Create overwrites the earlier cache of a run with the same start time.
                ZipOutputStream zipper = new ZipOutputStream(File.Open(fileName, FileMode.Create));
                ZipEntry entry = new ZipEntry(Path.GetFileName(fileName));
                zipper.PutNextEntry(entry);

                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(zipper, runToSave);

                zipper.Close();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Removes a run's cache file by the shared name pattern, and ignores any error.
        /// </summary>
        private void DeleteCachedRun(Run runToDelete)
        {
            try
            {
                string fileName = string.Format("{0}{1}-{2}.nvr", kRunDataFolder, SerialNumber, runToDelete.startTime.ToString("yyyy-MMM-dd-HH-mm-ss"));
                File.Delete(fileName);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns the deserialized Run when the file, its entry and the data all read, and
        /// otherwise returns runToLoad unchanged. The monitor tells the two apart only by comparing
        /// module counts.
        /// </summary>
        private Run LoadCachedRun(Run runToLoad)
        {
            Run ret = runToLoad;
            string fileName = string.Format("{0}{1}-{2}.nvr", kRunDataFolder, SerialNumber, runToLoad.startTime.ToString("yyyy-MMM-dd-HH-mm-ss"));
            try
            {
                ZipFile zip = new ZipFile(fileName);
                ZipEntry entry = zip.GetEntry(Path.GetFileName(fileName));
                BinaryFormatter formatter = new BinaryFormatter();

                ret = (Run)formatter.Deserialize(zip.GetInputStream(entry));
                zip.Close();
            }
            catch (Exception ex)
            {
            }
            return ret;
        }

        #region Run Reading
        /// <summary>
        /// Appends the points it receives to list and returns how many it added, or 0 for an empty
        /// or rejected reply. The reply is one count byte followed by 4-byte floats read with
        /// BitConverter in the machine's byte order.
        /// </summary>
        private int ReadRunPoints(int runNumber, int sensorNumber, int startPoint, int numPoints, List<float> list)
        {
            int actualPoints = 0;
            int numAdded = 0;
            // Never asks for more than kMaxBINPoints, even when the caller's chunk is larger.
            int maxPointsToRead = Math.Min(kMaxBINPoints, numPoints);
            string strRequest = string.Format(kReadRunDataFormatBIN, runNumber, sensorNumber, startPoint, maxPointsToRead);
            // Every request string is written to the trace at error level.
            System.Diagnostics.Trace.TraceError(strRequest);
            byte[] responseBINBytes = ReadBinary(strRequest);
            if (responseBINBytes.Length > 0)
            {
                actualPoints = responseBINBytes[0];
                // A reply is accepted only when the count byte equals the number requested and
                // (length - 1) / 4 equals it too. For 10 points, a 41-byte reply passes. A 43-byte
                // reply also passes, because 42 / 4 is 10 in integer division, and the guard below
                // skips the 2 trailing bytes.
                if (!((maxPointsToRead != actualPoints) || (((responseBINBytes.Length - 1) / 4) != actualPoints)))
                {
                    try
                    {
                        for (int pointsIndex = 1; pointsIndex < (responseBINBytes.Length); pointsIndex += 4)
                        {
                            // Leaves out a trailing fragment shorter than 4 bytes, so ToSingle
                            // never reads past the end.
                            if ((pointsIndex + 4) <= responseBINBytes.Length)
                            {
                                try
                                {
                                    float newPoint = BitConverter.ToSingle(responseBINBytes, pointsIndex);
                                    list.Add(newPoint);
                                    numAdded++;
                                }
                                catch (Exception ex)
                                {
                                    Trace.TraceError(ex.Message);
                                }
                            }

                        }
                    }
                    catch (Exception)
                    {
                        // In the monitor, list is the sensor's whole Points list, so clearing it
                        // here also drops points added by earlier calls.
                        numAdded = 0;
                        list.Clear();
                    }
                }
                else
                {
                    Trace.TraceInformation(string.Format("ReadRunPoints Run={0}, sensorNumber={1}, numRequested={2}, numReceived={3}, numBytes = {4}", runNumber, sensorNumber, maxPointsToRead, actualPoints, responseBINBytes.Length));
                    numAdded = 0;
                }
            }
            return numAdded;
        }
        #endregion
        #region VerifyResponse
        /// <summary>
        /// Tries DefaultBaudRate and then _R080005MaxBaudRate, with two attempts each, and stops at
        /// the first success. Each attempt locks comm, sets a 100 ms read timeout, reopens the port
        /// at the rate under test when it differs, and sends "VER?". State is written only on
        /// success. Exceptions end the attempt silently.
        /// </summary>
        private static void GetStateWithVER(CommBase comm, ref ChassisState state, ref bool success)
        {
            int[] baudRatesToCheck = new int[] { DefaultBaudRate, _R080005MaxBaudRate };
            for (int baudIndex = 0;(baudIndex < baudRatesToCheck.Length) && !success; baudIndex++)
            {
                int tryIndex = 0;
                while ((tryIndex < 2) && !success)
                { 
                lock (comm)
                {
                    comm.ReadTimeout = 100;

                        try
                        {
                            if (comm.BeginTransaction())
                            {
                                try
                                {
                                    if (comm.BaudRate != baudRatesToCheck[baudIndex])
                                    {
                                        comm.Close();
                                        comm.BaudRate = baudRatesToCheck[baudIndex];
                                        comm.Open();
                                    }
                                    if (comm.IsOpen)
                                    {
                                        int errorCode;
                                        comm.Write("VER?\r\n");

                                        string response = comm.Read();
                                        errorCode = 0;
                                        string value;
                                        if (response.Length > 0)
                                        {
                                            if (!s_VerifyResponse(response, out errorCode, out value))
                                            {
                                                // A reply that fails verification and does not start
                                                // with "R08" is answered with "T\r\n" before the
                                                // error code is checked.
                                                if (!response.StartsWith("R08"))
                                                {
                                                    comm.Write("T\r\n");
                                                }
                                            }
                                        }

                                        // An error code with this low-20-bit pattern counts as
                                        // found but leaves the state Unknown. The break leaves the
                                        // retry loop, and success stops the baud loop.
                                        if ((errorCode < 0) && ((errorCode & 0xFFFFF) == 0x10C))
                                        {
                                            success = true;
                                            state = ChassisState.Unknown;
                                            break;
                                        }
                                        // For example, a reply of "R080003.01" gives productid 8,
                                        // numeric 3 and version 1. Since numeric is below 5, the
                                        // device is taken as "NV" without sending "MOD?".
                                        Match match = Regex.Match(response, @"R(\d{2})(\d{4})\.(\d{2})");
                                        if ((errorCode >= 0) && (match.Groups.Count == 4))
                                        {
                                            Int32 productid = Convert.ToInt32(match.Groups[1].Value);
                                            Int32 numeric = Convert.ToInt32(match.Groups[2].Value);
                                            Int32 version = Convert.ToInt32(match.Groups[3].Value);

                                            string feedback = "Unknown";
                                            if (productid == 8)
                                            {
                                                if (numeric < 5)
                                                {
                                                    feedback = "NV";
                                                }
                                                else
                                                {
                                                    Thread.Sleep(50);
                                                    comm.Write("MOD?\r\n");
                                                    response = comm.Read();
                                                    // For numeric 5 and up, the model comes from the
                                                    // "MOD?" reply. If that reply fails verification,
                                                    // feedback stays "Unknown" and the attempt does not
                                                    // succeed.
                                                    if (s_VerifyResponse(response, out errorCode, out value))
                                                    {
                                                        feedback = value;
                                                    }
                                                }
                                                if (errorCode >= 0)
                                                {
                                                    if (feedback.StartsWith("NV") || feedback.StartsWith("NL"))
                                                    {
                                                        success = true;
                                                        state = ChassisState.Operational;

                                                        Trace.TraceInformation(@"Identified nVision ("+feedback+") " + DateTime.Now.ToLongTimeString());

                                                        // A device found at the higher rate is moved back to
                                                        // DefaultBaudRate before returning, so the next
                                                        // Connect can start at the default rate.
                                                        if (comm.BaudRate != DefaultBaudRate)
                                                        {
                                                            SwitchBaud(comm, comm.BaudRate, DefaultBaudRate);
                                                        }
                                                        
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                                finally
                                {
                                    // Runs on every path out of the transaction, including both
                                    // break statements.
                                    comm.EndTransaction();
                                }
                            }
                        }
                        catch (IOException iox)
                        {
                        }
                        catch (Exception ex)
                        {
                        }

                    }
                    tryIndex++;
                }
            }
        }
        #endregion
        #region Diag
        /// <summary>
        /// Because of Conditional("FACTORY"), calls to this method are compiled only in builds that
        /// define FACTORY. Like Connect, it handshakes with ":" and requires a reply starting with
        /// "|", but it sets no protocol version and reads no summary. It throws
        /// InvalidOperationException to its caller on a bad reply.
        /// </summary>
        [Conditional("FACTORY")]
        public void ConnectDiag(bool switchBaud)
        {
            if (BeginTransaction())
            {
                try
                {
                    _comm.ReadTimeout = 500;
                    _comm.WriteTimeout = 350;
                    _comm.DataBits = 8;
                    _comm.BaudRate = DefaultBaudRate;
                    _comm.Parity = System.IO.Ports.Parity.None;
                    _comm.StopBits = System.IO.Ports.StopBits.One;
                    _comm.NewLine = kTerminator;
                    _comm.DTR = false;
                    _comm.RTS = false;
                }
                catch
                {
                }
                finally
                {
                    EndTransaction();
                }
            }
            if (!_comm.IsOpen)
            {
                _comm.Open();
            }
            if (_comm.IsOpen)
            {
                _comm.Flush();
                _comm.Write(":\r\n");
                System.Threading.Thread.Sleep(250);

                string response = _comm.Read();
                if (!response.StartsWith("|"))
                {
                    throw new InvalidOperationException();
                }

                if (switchBaud)
                {
                    // Asks the device for 460800 baud, reopens at that rate and repeats the
                    // handshake. RLE is enabled only after the check passes.
                    _comm.Write("BAUD! 460800\r\n");
                    _comm.Close();
                    _comm.BaudRate = 460800;
                    _comm.Open();

                    _comm.Flush();
                    _comm.Write(":\r\n");
                    System.Threading.Thread.Sleep(250);
                    response = _comm.Read();
                    if (!response.StartsWith("|"))
                    {
                        throw new InvalidOperationException();
                    }
                    _comm.RLESupported = true;
                }

                _comm.Flush();
                Connected = true;
                // _diagMode is cleared again by both Connect and Disconnect.
                _diagMode = true;
                State = ChassisState.Operational;
            }
        }
        #endregion

        #region Connect
        /// <summary>
        /// The work depends on State. Operational runs the full handshake and setup, PowerOff only
        /// reads the summary, and ProgramCorrupt only opens the port. retVal is true only when this
        /// call opened the port or ReadSummary returned true. Any exception leaves Connected and
        /// retVal false, and the port is then closed.
        /// </summary>
        public override bool Connect(bool bReadSummary, bool bReadDetails)
        {
            bool retVal = false;
            _diagMode = false;
            try
            {
                if (State == ChassisState.Operational)
                {
                    if (BeginTransaction())
                    {
                        try
                        {
                            _comm.ReadTimeout = 500;
                            _comm.WriteTimeout = 350;
                            _comm.DataBits = 8;
                            _comm.Parity = System.IO.Ports.Parity.None;
                            _comm.StopBits = System.IO.Ports.StopBits.One;
                            _comm.NewLine = ChassisnVision.NewLine;
                            _comm.DTR = false;
                            _comm.RTS = false;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            EndTransaction();
                        }
                    }
                    if (!_comm.IsOpen)
                    {
                        // retVal comes from Open only when the port was closed. A port already
                        // open leaves it false unless ReadSummary succeeds.
                        retVal = _comm.Open();
                    }
                    if (_comm.IsOpen)
                    {
                        _comm.Flush();
                        _comm.Write(":\r\n");
                        System.Threading.Thread.Sleep(250);

                        string response = _comm.Read();
                        if (!response.StartsWith("|"))
                        {
                            throw new InvalidOperationException();
                        }

                        _comm.Flush();
                        
                        // Protocol version 2 is set right after the handshake, ahead of the
                        // per-index calls and the summary read. It is raised further down
                        // according to firmware version.
                        WriteString(kSetProtocolVersion2);

                        // The same pair of calls is made for each index 1, 2 and 3.
                        DisableBootloadMode(1);
                        SensorToChassis(1);

                        DisableBootloadMode(2);
                        SensorToChassis(2);

                        DisableBootloadMode(3);
                        SensorToChassis(3);

                        Connected = true;

                        if (bReadSummary | bReadDetails)
                        {
                            retVal = retVal | ReadSummary();
                        }

                        // The faster rate is used only for firmware major 5 or more, a CommSerial
                        // link, and a _R080005MaxBaudRate no higher than MaxBaud. SwitchBaud falls
                        // back to the old rate when the device does not confirm the new one.
                        if ((FirmwareVersionMajor >= 5) & (_comm is CommSerial) && (_R080005MaxBaudRate <= MaxBaud))
                        {
                            SwitchBaud(_comm, DefaultBaudRate, _R080005MaxBaudRate);
                        }
                        _comm.RLESupported = true;
                        // Firmware 12 and up gets version 6, and 8 to 11 gets version 5. 7.11 and
                        // later 7.x gets version 4. 6.2 up to 7.10 gets version 3 with RLE turned
                        // off, so 7.5, for example, gets version 3. Anything older keeps version 2
                        // with RLE on.
                        if (FirmwareVersionMajor >= 12)
                        {
                            WriteString(kSetProtocolVersion6);
                        }
                        else if (FirmwareVersionMajor >= 8)
                        {
                            WriteString(kSetProtocolVersion5);
                        }
                        else if ((FirmwareVersionMajor > 7) || ((FirmwareVersionMajor == 7) && (FirmwareVersionMinor >= 11)))
                        {
                            WriteString(kSetProtocolVersion4);
                        }
                        else if (((FirmwareVersionMajor > 6) || ((FirmwareVersionMajor == 6) && (FirmwareVersionMinor >= 2))))
                        {
                            WriteString(kSetProtocolVersion3);
                            _comm.RLESupported = false;
                        }

                        // Details are read only when retVal is already true, so a failed summary
                        // read skips them.
                        if (retVal & bReadDetails)
                        {
                            ReadDetails();
                        }

                        // Runs after setup, so the handler is attached only when the Operational
                        // handshake got this far.
                        foreach (ModuleBase m in _Modules)
                        {
                            m.LANMEREX_PropertyChanged += new LANMEREX_PropertyChangedEventHandler(module_PropertyChanged);
                        }
                    }
                }
                else if (State == ChassisState.PowerOff)
                {
                    if (bReadSummary)
                    {
                        retVal = ReadSummary();
                    }
                }
                else if (State == ChassisState.ProgramCorrupt)
                {
                    retVal = _comm.Open();
                    Connected = retVal;
                }
            }
            catch (InvalidOperationException)
            {
                Connected = false;
                retVal = false;
            }
            catch (TimeoutException)
            {
                Connected = false;
                retVal = false;
            }
            catch (NullReferenceException)
            {
                Connected = false;
                retVal = false;
            }
            catch (Exception ex)
            {
                Connected = false;
                retVal = false;
            }
            // Any path that ends not connected closes the port, so the next attempt reopens it
            // with fresh settings.
            if (!Connected && _comm != null && _comm.IsOpen)
            {
                _comm.Close();
            }
            return retVal;
        }
        #endregion
        /// <summary>
        /// Sends "BAUD! n" at the current rate. If that write succeeds, it reopens at newBaud and
        /// confirms with "BAUD?". When confirmation fails, it waits one second, reopens at
        /// currentBaud and confirms that rate, throwing if that fails too. Every exception,
        /// including that throw, is caught and the method returns silently, leaving the port at the
        /// rate it last opened.
        /// </summary>
        private static void SwitchBaud(CommBase comm, int currentBaud, int newBaud)
        {
            try
            {
                if (s_WriteString(comm, string.Format("BAUD! {0}", newBaud), false))
                {
                    int realBaud = comm.BaudRate;
                    comm.Close();
                    comm.BaudRate = newBaud;
                    comm.Open();

                    int errorCode;
                    string value;
                    s_ReadString(comm, "BAUD?", string.Empty, out errorCode, out value);
                    // The reply must parse as the exact rate asked for. An error code below zero
                    // counts as failure too.
                    if ((errorCode < 0) || (Convert.ToInt32(value) != newBaud))
                    {
                        comm.Close();
                        System.Threading.Thread.Sleep(1000);
                        comm.BaudRate = currentBaud;
                        comm.Open();

                        s_ReadString(comm, "BAUD?", string.Empty, out errorCode, out value);
                        if ((errorCode < 0) || (Convert.ToInt32(value) != currentBaud))
                        {
                            throw new InvalidOperationException();
                        }
                        Trace.TraceError(string.Format("Baud switch failed from {0} to {1}", currentBaud, newBaud));
                    }
                    else
                    {
                        Trace.TraceInformation(string.Format("Baud successfully swiched from {0} to {1}", currentBaud, newBaud));
                    }
                }
            }
            catch (Exception ex)
            {
                return;
            }
        }
    }
}
