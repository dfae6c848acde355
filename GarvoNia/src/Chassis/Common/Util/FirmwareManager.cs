/*
 * Indexes firmware files found in registered folders and keeps that index current as files change.
 * Callers register folders with Add and chassis types in ScanFilter, then call StartScan, which
 * queues one pool work item per folder. Each work item collects the folder and two levels below
 * it, parses every candidate file through ScanFile, and then installs FileSystemWatcher instances
 * whose handlers rescan, drop or re-key entries. The shared Hashtable is keyed by file path and
 * guarded by locking on itself, and it keeps one file per product, version and debug flag,
 * preferring the newest write time. Queries read the table under the same lock, and
 * FirmwareChanged reports additions, removals and the end of the last folder scan.
 */
using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using GarvoNia.Common.Util;
using NLog;
using Enum = System.Enum;

namespace GarvoNia.Chassis.Common.Util
{
    /// <summary>
    /// Disposal only tears down the watchers; the index and the event subscribers remain.
    /// </summary>
    public class FirmwareManager : IDisposable
	{
        public FirmwareManager()
        {
            AllowAllFirmwareUpdates = false;
        }
        #region PUBLIC FIELDS

        public bool AllowAllFirmwareUpdates { get; set; }
        #endregion
        #region PRIVATE DATA

        /// <summary>
        /// Number of queued folder scans not yet finished; the scan that brings it to zero raises
        /// DirectoryScanFinished.
        /// </summary>
        private int _numFolderScanThreads;
        /// <summary>
        /// One watcher per scanned folder and extension, created by the background scans and torn
        /// down by Dispose.
        /// </summary>
        private readonly List<FileSystemWatcher> _aWatchers = new List<FileSystemWatcher>();
	    /// <summary>
	    /// Maps a full file path to its FirmwareFileInfo, and is also the lock object for every
	    /// read or write of the table.
	    /// </summary>
	    private readonly Hashtable _htFirmware = new Hashtable();
        /// <summary>
        /// Chassis types tried in order when a file is recognised as BIN; a type contributes only
        /// if its instance is a ChassisBase.
        /// </summary>
        private readonly List<Type> _scanFilter = new List<Type>();
		/// <summary>
		/// Folders given to Add. StartScan reads them, so a folder added afterwards is scanned only
		/// by a later StartScan.
		/// </summary>
		private readonly List<string> _scanFolders = new List<string>();

        #endregion

        #region EVENTS

        public delegate void FirmwareEventHandler(object sender, FirmwareEventArgs e);

        public event FirmwareEventHandler FirmwareChanged;

        #endregion

        #region PUBLIC PROPERTIES
        /// <summary>
        /// Returns the live list, so callers add types to it directly.
        /// </summary>
        public List<Type> ScanFilter
        {
            get { return _scanFilter; }
        }
        #endregion



		#region PUBLIC METHODS
        public void Dispose()
        {
            // Each watcher stops raising events before it is disposed; the list itself is left as
            // it is.
            foreach (var w in _aWatchers)
            {
                w.EnableRaisingEvents = false;
                w.Dispose();
            }
        }
		public void Add(string strFolder)
		{
            _scanFolders.Add(strFolder);
		}
		/// <summary>
		/// True when GetFirmwareList finds at least one indexed file for the product that still
		/// exists on disk.
		/// </summary>
		public bool FirmwareAvailable(ProductIDs productID)
		{
			ReadOnlyCollection<FirmwareFileInfo> firmware = GetFirmwareList(productID);

			return firmware.Count > 0;
		}
		/// <summary>
		/// Collects the indexed entries for the product whose file still exists, so files deleted
		/// without a watcher event are left out. It then sorts them ascending by version through
		/// FirmwareFileInfo.CompareTo and wraps the result read-only; the table is not changed.
		/// </summary>
		public ReadOnlyCollection<FirmwareFileInfo> GetFirmwareList(ProductIDs productID)
		{
			List<FirmwareFileInfo> listFirmware = new List<FirmwareFileInfo>();
			lock (_htFirmware)
			{
				foreach (FirmwareFileInfo firmwareFileInfo in _htFirmware.Values)
				{
					if (firmwareFileInfo.ProductID == productID && File.Exists(firmwareFileInfo.FileName))
					{
						listFirmware.Add(firmwareFileInfo);
					}
				}
			}

			listFirmware.Sort();

			return (listFirmware.AsReadOnly());
		}
		/// <summary>
		/// Parses one file without touching the index. HEX files go through the version-string
		/// search and TryParseFirmwareVersion, BIN files go through the scan filter types, and the
		/// result is null if neither yields a version.
		/// </summary>
		public FirmwareFileInfo GetInfo(string strFirmware)
		{
			FirmwareFileInfo info = null;
			if ( HEXFileReader.IsHEXFile(strFirmware) )
			{
                // The write time is recorded in UTC, which matches the comparison in watchChanged.
                FirmwareFileInfo firmwareFile = new FirmwareFileInfo(strFirmware,File.GetLastWriteTimeUtc(strFirmware),ProductIDs.Invalid, 0, 0);
                {
                    HEXFileReader hex = new HEXFileReader();
                    hex.Read(strFirmware);

                    string strFileName = strFirmware;
                    int offsetFirmwareVersion = -1;
                    // first try, boot loader check
                    const string strBootloaderVersionSearch = "=CE BL";
                    int offsetBootloaderVersionString = hex.IndexOf(strBootloaderVersionSearch);
                    const string strFirmwareVersionFormat = "RXXYYYY.ZZ";

                    if (-1 != offsetBootloaderVersionString)
                    {
                        // Matches one word character, six digits, a dot and two digits, the same
                        // ten-character shape as strFirmwareVersionFormat.
                        Regex re = new Regex(@"\w\d{6}\.\d{2}");

                        // Slides a ten-character window forward from the marker one address at a
                        // time. The first window that matches gives the version offset, and the
                        // loop stops ten characters before MaxAddress.
                        for (int i = offsetBootloaderVersionString;
                             i < hex.MaxAddress - strFirmwareVersionFormat.Length;
                             i++)
                        {
                            string strPossibleVersionString = hex.GetString(i, strFirmwareVersionFormat.Length);
                            if (re.Match(strPossibleVersionString).Success)
                            {
                                offsetFirmwareVersion = i;
                                break;
                            }
                        }
                    }

                    // not boot loader, still need to parse the version string manually
                    if (-1 == offsetFirmwareVersion)
                    {
                        const string strflash = "Firmware=";
                        int offsetflash = hex.IndexOf(strflash);
                        if (-1 != offsetflash)
                        {
                            // The version is taken to start one character past the end of the
                            // marker text.
                            offsetFirmwareVersion = offsetflash + strflash.Length + 1;
                        }
                    }

                    // check the build number
                    if (-1 == offsetFirmwareVersion)
                    {
                        // Last fallback: the offset of the first occurrence of this literal is
                        // used as the version start.
                        string strflash = "R13";
                        int offsetflash = hex.IndexOf(strflash);
                        if (-1 != offsetflash)
                        {
                            offsetFirmwareVersion = offsetflash;
                        }
                    }



                    if (-1 != offsetFirmwareVersion)
                    {
                        // Reads 20 characters from the offset; TryParseFirmwareVersion looks for
                        // its pattern anywhere inside them.
                        strFileName = hex.GetString(offsetFirmwareVersion, 20);
                        // The outputs go straight into the FirmwareFileInfo fields. info is set
                        // only when parsing succeeds, so a failed parse returns null.
                        if (TryParseFirmwareVersion(strFileName, out firmwareFile.ProductID,
                                out firmwareFile.MajorVersion, out firmwareFile.MinorVersion, out firmwareFile.Debug))
                        {
                            info = firmwareFile;
                        }
                    }
                }
			}
            else if (BINFileReader.IsBINFile(strFirmware))
            {
                // Filter types are tried in order, and the first non-null result wins.
                foreach (Type pt in _scanFilter)
                {
                    // Each filter type needs a constructor that accepts one null argument;
                    // otherwise CreateInstance throws, and that exception leaves GetInfo.
                    ChassisBase cb = Activator.CreateInstance(pt, new object[] { null }) as ChassisBase;
                    if (null != cb)
                    {
                        info = cb.GetFirmwareInfo(strFirmware);
                        if (null != info)
                        {
                            break;
                        }
                    }

                }
            }
			return (info);
		}
		/// <summary>
		/// Walks the whole table, whether or not the files are still on disk, and keeps the entry
		/// with the highest major version, then the highest minor. On ties the first one enumerated
		/// wins, and the result is null when the product has no entry. Example: 2.9 and 3.1 give
		/// 3.1; 3.1 and 3.4 give 3.4.
		/// </summary>
		public FirmwareFileInfo GetNewestFirmware(ProductIDs productID)
		{
			FirmwareFileInfo newestFirmware = null;

			lock (_htFirmware)
			{
				foreach (FirmwareFileInfo firmwareFileInfo in _htFirmware.Values)
				{
					if (firmwareFileInfo.ProductID == productID)
					{
						if (null == newestFirmware)
						{
							newestFirmware = firmwareFileInfo;
						}
						else if (firmwareFileInfo.MajorVersion > newestFirmware.MajorVersion)
						{
							newestFirmware = firmwareFileInfo;
						}
						else if (firmwareFileInfo.MajorVersion == newestFirmware.MajorVersion && firmwareFileInfo.MinorVersion > newestFirmware.MinorVersion)
						{
							newestFirmware = firmwareFileInfo;
						}
					}
				}
			}

			return (newestFirmware);
		}
        public bool IsFirmwareFile(string strFile)
        {
            return HEXFileReader.IsHEXFile(strFile) || BINFileReader.IsBINFile(strFile);
        }

        /// <summary>
        /// Parses one file and merges it into the index under the lock, then raises FileRemoved
        /// before FileAdded outside the lock, so handlers run without holding it. Missing files,
        /// HEX files without a parsable version and unrecognised types are ignored silently.
        /// </summary>
        public void ScanFile(string strFirmware)
		{
			if (File.Exists(strFirmware))
			{
				bool added = false, removed = false;
				FirmwareFileInfo fileAdded = null, fileRemoved = null;
				lock (_htFirmware)
				{
                    if (HEXFileReader.IsHEXFile(strFirmware))
                    {
                        FirmwareFileInfo firmwareFile = new FirmwareFileInfo(strFirmware,File.GetLastWriteTimeUtc(strFirmware),ProductIDs.Invalid, 0, 0);

                        HEXFileReader hex = new HEXFileReader();
                        hex.Read(strFirmware);

                        string strFileName = strFirmware;
                        int offsetFirmwareVersion = -1;
                        // first try, boot loader check
                        const string strBootloaderVersionSearch = "=CE BL";
                        int offsetBootloaderVersionString = hex.IndexOf(strBootloaderVersionSearch);
                        const string strFirmwareVersionFormat = "RXXYYYY.ZZ";

                        if (-1 != offsetBootloaderVersionString)
                        {
                            Regex re = new Regex(@"\w\d{6}\.\d{2}");

                            for (int i = offsetBootloaderVersionString;
                                 i < hex.MaxAddress - strFirmwareVersionFormat.Length;
                                 i++)
                            {
                                string strPossibleVersionString = hex.GetString(i, strFirmwareVersionFormat.Length);
                                if (re.Match(strPossibleVersionString).Success)
                                {
                                    offsetFirmwareVersion = i;
                                    break;
                                }
                            }
                        }

                        // not boot loader, still need to parse the version string manually
                        if (-1 == offsetFirmwareVersion)
                        {
                            const string strflash = "Firmware=";
                            int offsetflash = hex.IndexOf(strflash);
                            if (-1 != offsetflash)
                            {
                                offsetFirmwareVersion = offsetflash + strflash.Length + 1;
                            }
                        }

                        // check the build number
                        if (-1 == offsetFirmwareVersion)
                        {
                            string strflash = "R13";
                            int offsetflash = hex.IndexOf(strflash);
                            if (-1 != offsetflash)
                            {
                                offsetFirmwareVersion = offsetflash;
                            }
                        }

                        // When no version marker is found, the table is left untouched; the early
                        // return also releases the lock and skips both events.
                        if (-1 == offsetFirmwareVersion)
                            return;

                        strFileName = hex.GetString(offsetFirmwareVersion, 20);
                        if (TryParseFirmwareVersion(strFileName, out firmwareFile.ProductID,
                            out firmwareFile.MajorVersion, out firmwareFile.MinorVersion, out firmwareFile.Debug) == false)
                            return;


                        // let's see if there's one already
                        bool existing = false;
                        string hashKey = "";
                        // Two entries count as duplicates when product, major, minor and debug
                        // flag all match, whatever their paths; only the first match found is
                        // used.
                        foreach (FirmwareFileInfo fwInfo in _htFirmware.Values.Cast<FirmwareFileInfo>().Where(fwInfo => fwInfo.ProductID == firmwareFile.ProductID
                                                                                                                        && fwInfo.MajorVersion == firmwareFile.MajorVersion
                                                                                                                        && fwInfo.MinorVersion == firmwareFile.MinorVersion
                                                                                                                        && fwInfo.Debug == firmwareFile.Debug))
                        {
                            existing = true;
                            hashKey = fwInfo.FileName;
                            break;
                        }

                        // A version not yet indexed is stored under its own path.
                        if (!existing)
                        {
                            _htFirmware.Add(firmwareFile.FileName, firmwareFile);
                            fileAdded = firmwareFile;

                            added = true;
                        }
                        else
                        {
                            // if this one is older let's remove it
                            FirmwareFileInfo fwInfo = (FirmwareFileInfo) _htFirmware[hashKey];
                            // For a duplicate, the file with the later UTC write time wins; an
                            // older or same-time file is not indexed and raises no event. When the
                            // newer file sits at the same path, the old entry is removed first, so
                            // Add does not meet the same key.
                            if (fwInfo.Modified < firmwareFile.Modified)
                            {
                                _htFirmware.Remove(fwInfo.FileName);
                                removed = true;
                                fileRemoved = fwInfo;

                                _htFirmware.Add(firmwareFile.FileName, firmwareFile);
                                added = true;
                                fileAdded = firmwareFile;

                            }
                        }
                    }
                    else if (BINFileReader.IsBINFile(strFirmware))
                    {
                        // see if we have file checkers in here
                        foreach (var pt  in _scanFilter.ToArray())
                        {
                            try
                            {
                                // Any exception from construction, validation or parsing is
                                // logged, and the next type is tried.
                                var cb = Activator.CreateInstance(pt) as ChassisBase;
                                if (cb.IsValidFirmware(strFirmware))
                                {
                                    var info = cb.GetFirmwareInfo(strFirmware);
                                    // A duplicate version at another path blocks this file
                                    // regardless of write time, and the entry is keyed by the
                                    // scanned path.
                                    if (!_htFirmware.Values.Cast<FirmwareFileInfo>().Any(fwInfo => fwInfo.FileName != info.FileName 
                                        && fwInfo.ProductID == info.ProductID 
                                        && fwInfo.MajorVersion == info.MajorVersion 
                                        && fwInfo.MinorVersion == info.MinorVersion 
                                        && fwInfo.Debug == info.Debug))
                                    {
                                        fileAdded = info;
                                        _htFirmware.Add(strFirmware, info);
                                        added = true;
                                        break;
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                NLog.LogManager.GetCurrentClassLogger().ErrorException(ex.Message, ex);
                            }
                        }
                    }
                }

                // Both events are raised after the lock is released; removal is reported first, so
                // a replacement appears as remove then add.
                if (removed && (null != fileRemoved))
				{
					FireFirmwareEvent(FirmwareEventArgs.FirmwareEvent.FileRemoved, fileRemoved);
				}

				if (added && null!=fileAdded)
				{
					FireFirmwareEvent(FirmwareEventArgs.FirmwareEvent.FileAdded, fileAdded);
				}
			}
		}
		/// <summary>
		/// Each folder is counted before it is queued, so a fast scan cannot bring the counter to
		/// zero while other folders are still being queued.
		/// </summary>
		public void StartScan()
		{
			foreach ( string strFolder in _scanFolders )
			{
				Interlocked.Increment(ref _numFolderScanThreads);
				ThreadPool.QueueUserWorkItem(new WaitCallback(BackgroundScan), strFolder);
			}
		}
		/// <summary>
		/// Returns true when an on-disk file for the product has a higher major version, or the
		/// same major and a higher minor. Example: current 2.5 with files 2.3 and 2.10 returns true
		/// because of 2.10; with only 1.99 it returns false.
		/// </summary>
		public bool UpdateAvailable(ProductIDs productID, int major, int minor)
		{
			bool updateAvailable = false;

			FirmwareFileInfo fwCurrent = new FirmwareFileInfo(productID, major, minor);
			fwCurrent.ProductID = productID;
			fwCurrent.MajorVersion = major;
			fwCurrent.MinorVersion = minor;

			foreach (FirmwareFileInfo fwInfo in GetFirmwareList(fwCurrent.ProductID))
			{
				if ((fwInfo.MajorVersion > fwCurrent.MajorVersion) || ((fwInfo.MajorVersion == fwCurrent.MajorVersion) && (fwInfo.MinorVersion > fwCurrent.MinorVersion)))
				{
					updateAvailable = true;
					break;
				}
			}

			return (updateAvailable);
		}
		#endregion

		#region PRIVATE METHODS

		/// <summary>
		/// Runs on a pool thread for one folder. It builds the folder list, collects candidate
		/// files non-recursively, scans each one, watches every listed folder, and finally
		/// decrements the shared counter.
		/// </summary>
		private void BackgroundScan(object objFolder)
		{
            // These extensions serve both the initial file listing and the watcher filters;
            // ScanFile decides whether a matched file is actually firmware.
            string [] extList = new string[] { "*.hex", "*.cef", "*.zip", "*.bin" };
            string strFolder = objFolder as string;
        
            // A pool thread keeps its name between work items, and a name can be set only once.
            if (Thread.CurrentThread.IsThreadPoolThread && Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = string.Format("FirmwareManager.BackgroundScan({0})", strFolder);
			}

            var fileList = new StringCollection();
            var folderList = new StringCollection();
            // A missing folder leaves the folder list empty, so nothing is scanned or watched, but
            // the counter is still decremented.
            if (Directory.Exists(strFolder))
            {
                try
                {
                    // Depth is fixed at two levels: the root, each child, and each grandchild
                    // whose full path does not contain "archive" in any letter case.
                    var childFolders = Directory.GetDirectories(strFolder, "*", SearchOption.TopDirectoryOnly);
                    folderList.Add(strFolder);
                    foreach (var fld in childFolders)
                    {
                        // A child whose subfolders cannot be listed is skipped together with them,
                        // and the error is swallowed.
                        try
                        {
                            var directories = Directory.GetDirectories(fld, "*", SearchOption.TopDirectoryOnly);
                            folderList.Add(fld);
                            foreach (var dir in directories)
                            {
                                if (-1 == dir.IndexOf("archive", 0, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    folderList.Add(dir);
                                }
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }


                }
                catch (Exception)
                {

                }
            }

            foreach (var fld in folderList)
            {
                foreach (var ext in extList)
                {
                    // Each folder is listed once per extension, so its matches enter the file list
                    // grouped by extension.
                    fileList.AddRange(Directory.GetFiles(fld, ext, SearchOption.TopDirectoryOnly));
                }
            }


            // Files are parsed one by one on this thread; each ScanFile call takes the table lock
            // and may raise events.
            foreach (var file in fileList)
            {
                ScanFile(file);
            }

            foreach (var fld in folderList)
            {
                foreach (var ext in extList)
                {
                    // Watchers start only after the initial scan, and because
                    // IncludeSubdirectories is off, each folder is covered only by its own
                    // watchers.
                    var watcher = new FileSystemWatcher(fld, ext);
                    watcher.IncludeSubdirectories = false;

                    watcher.Changed += new FileSystemEventHandler(watchChanged);
                    watcher.Created += new FileSystemEventHandler(watchChanged);
                    watcher.Deleted += new FileSystemEventHandler(watchChanged);
                    watcher.Renamed += new RenamedEventHandler(watchRenamed);
                    watcher.EnableRaisingEvents = true;
                    // _aWatchers is a plain List added to from several pool threads, so the add
                    // is locked.
                    lock (_aWatchers)
                    {
                        _aWatchers.Add(watcher);
                    }
                }
            }




			// Only the work item that brings the count to zero reports DirectoryScanFinished, and
			// it passes null info.
			if (0 == Interlocked.Decrement(ref _numFolderScanThreads))
			{
				FireFirmwareEvent(FirmwareEventArgs.FirmwareEvent.DirectoryScanFinished, null);
			}
		}
		/// <summary>
		/// Exceptions thrown by subscribers are caught here: ObjectDisposedException silently, the
		/// rest through Trace. This keeps them from reaching the scan thread or the watcher
		/// callback.
		/// </summary>
		private void FireFirmwareEvent(FirmwareEventArgs.FirmwareEvent firmwareEvent, FirmwareFileInfo info)
		{
			try
			{
				if (FirmwareChanged != null)
				{
					FirmwareChanged(this, new FirmwareEventArgs(firmwareEvent, info));
				}
			}
			catch (ObjectDisposedException)
			{
				//Ignore
			}
			catch (Exception e)
			{
				Trace.TraceError(e.Message);
			
			}
		}
        
        /// <summary>
        /// Extracts the version fields with a loose pattern found anywhere in the input: a word
        /// character, two digits for the product id, further digits for major, any single
        /// character, digits for minor, then optional D characters. Example: R050012.07D gives
        /// product 5, major 12, minor 7 and debug true. Input without a match returns false with
        /// all outputs at their defaults.
        /// </summary>
        private bool TryParseFirmwareVersion(string strFWVersion, out ProductIDs productID, out int major, out int minor, out bool debug)
		{
			bool parsed = false;
			productID = ProductIDs.Invalid;
			major = 0;
			minor = 0;
		    debug = false;
			Match m = Regex.Match(strFWVersion, @"\w(\d\d)(\d*).(\d*)(D*)");
			if (m.Success && m.Groups.Count >= 4)
			{
			    Trace.TraceInformation(m.Groups[4].Value);
				productID = (ProductIDs)Convert.ToInt32(m.Groups[1].Value);
				// An empty major or minor capture makes TryParse fail, and the method then returns
				// false.
				if (!int.TryParse(m.Groups[2].Value, out major) || !int.TryParse(m.Groups[3].Value, out minor))
				{
					return (false);
				}

			    // Debug is set only when the trailing capture is exactly one D.
			    if (m.Groups[4].Value == "D")
			    {
			        debug = true;
			    }
			    parsed = true;
			}
			return (parsed);
		}
		/// <summary>
		/// Watcher callback. For an indexed path, Changed with a different write time drops the
		/// entry and rescans the file, and Deleted drops it; for an unindexed path, only Created
		/// triggers a scan. The removal event and the rescan happen outside the lock.
		/// </summary>
		private void watchChanged(object sender, FileSystemEventArgs e)
		{
			string strNewFile = string.Empty;
			bool removed = false;
			FirmwareFileInfo fileRemoved = null;
			lock (_htFirmware)
			{
				if (_htFirmware.Contains(e.FullPath))
				{
					switch (e.ChangeType)
					{
						case WatcherChangeTypes.Changed:
							{
								// Compares against the stored UTC write time, so repeated Changed
								// notifications for an unmodified file do nothing.
								if (((FirmwareFileInfo) _htFirmware[e.FullPath]).Modified != File.GetLastWriteTimeUtc(e.FullPath))
								{
									FirmwareFileInfo fwInfo = (FirmwareFileInfo) _htFirmware[e.FullPath];
									_htFirmware.Remove(e.FullPath);
									removed = true;
									fileRemoved = fwInfo;
									strNewFile = e.FullPath;
								}
							}
							break;
						case WatcherChangeTypes.Deleted:
							{
								FirmwareFileInfo fwInfo = (FirmwareFileInfo) _htFirmware[e.FullPath];
								_htFirmware.Remove(e.FullPath);
								removed = true;
								fileRemoved = fwInfo;
							}
							break;
					}
				}
				else
				{
					//NOT in the hash table
					switch (e.ChangeType)
					{
						case WatcherChangeTypes.Created:
							strNewFile = e.FullPath;
							break;
					}
				}
			}
            if (removed && (null != fileRemoved))
			{
				FireFirmwareEvent(FirmwareEventArgs.FirmwareEvent.FileRemoved, fileRemoved);
			}

            if (strNewFile.Length > 0)
            {
                ScanFile(strNewFile);
            }
		}
		/// <summary>
		/// Re-keys an indexed entry from the old path to the new one, updating its FileName in
		/// place. A new name that was not indexed is scanned instead, outside the lock.
		/// </summary>
		private void watchRenamed(object sender, RenamedEventArgs e)
		{
			string strNewFile = string.Empty;
			bool added = false;
			bool removed = false;
            FirmwareFileInfo fileRemoved = null;
		    lock (_htFirmware)
			{
				bool found = false;
				// The match is against the old path, so an entry stored under the old name moves
				// to the new name.
				foreach (FirmwareFileInfo fwInfo in _htFirmware.Values)
				{
					// The table is modified during enumeration, so the loop must break right away;
					// advancing a Hashtable enumerator after a change throws
					// InvalidOperationException.
					if (fwInfo.FileName == e.OldFullPath)
					{
						removed = true;
						_htFirmware.Remove(e.OldFullPath);
						fwInfo.FileName = e.FullPath;
						_htFirmware[e.FullPath] = fwInfo;
						added = true;
						found = true;
						break;
					}
				}

				// A rename of a file that was not indexed triggers a scan of the new path.
				if (false == found)
				{
					strNewFile = e.FullPath;
				}
			}

			if (removed && (null != fileRemoved))
			{
				FireFirmwareEvent(FirmwareEventArgs.FirmwareEvent.FileRemoved, fileRemoved);
			}
			if (added && (null != fileRemoved))
			{
				FireFirmwareEvent(FirmwareEventArgs.FirmwareEvent.FileAdded, fileRemoved);
			}

            if (strNewFile.Length > 0)
            {
                ScanFile(strNewFile);
            }
		}
		#endregion

        #region NESTED TYPES

        /// <summary>
        /// Info is null for DirectoryScanFinished and holds the affected entry for FileAdded and
        /// FileRemoved.
        /// </summary>
        public class FirmwareEventArgs : EventArgs
        {
            public enum FirmwareEvent
            {
                DirectoryScanFinished = 0,
                FileAdded = 1,
                FileRemoved = 2,
            }

            public FirmwareEventArgs(FirmwareEvent firmwareEvent, FirmwareFileInfo info)
            {
                Event = firmwareEvent;
                Info = info;
            }

            public FirmwareEvent Event { get; private set; }
            public FirmwareFileInfo Info { get; private set; }
        }

        /// <summary>
        /// Version record for one firmware file. Its fields are public and mutable, and
        /// watchRenamed changes FileName on the very instance held in the table.
        /// </summary>
        public class FirmwareFileInfo : IComparable<FirmwareFileInfo>
        {
            public bool Debug;
            public int MajorVersion;
            public int MinorVersion;
            public string FileName = string.Empty;
            public DateTime Modified = DateTime.MinValue;
            /// <summary>
            /// Defaults to -1 and empty; the HEX parsing here leaves both at these values.
            /// </summary>
            public int ModuleNumber = -1;
            public string ModuleSerialNumber = string.Empty;
            public ProductIDs ProductID = ProductIDs.Invalid;

            /// <summary>
            /// Copies every field of the reference instance one by one.
            /// </summary>
            public FirmwareFileInfo(FirmwareFileInfo fwInfoRef)
            {
                FileName = fwInfoRef.FileName;
                Modified = fwInfoRef.Modified;
                ProductID = fwInfoRef.ProductID;
                MajorVersion = fwInfoRef.MajorVersion;
                MinorVersion = fwInfoRef.MinorVersion;
                ModuleNumber = fwInfoRef.ModuleNumber;
                Debug = fwInfoRef.Debug;
                ModuleSerialNumber = fwInfoRef.ModuleSerialNumber;
            }

            /// <summary>
            /// Builds a version-only record with an empty FileName and a MinValue Modified;
            /// UpdateAvailable uses one like this for comparison.
            /// </summary>
            public FirmwareFileInfo(ProductIDs productID, int major, int minor)
            {
                ProductID = productID;
                MajorVersion = major;
                MinorVersion = minor;
            }

            public FirmwareFileInfo(string fileName, DateTime modified, ProductIDs productID, int major, int minor)
            {
                FileName = fileName;
                Modified = modified;
                ProductID = productID;
                MajorVersion = major;
                MinorVersion = minor;
            }

            /// <summary>
            /// Orders by major plus minor divided by 100 as a float, ignoring product, debug flag
            /// and path. Example: 3.05 becomes 3.05f and 3.10 becomes 3.1f, so 3.05 sorts first.
            /// Equal versions compare as 0, so List.Sort leaves their relative order unspecified.
            /// </summary>
            int IComparable<FirmwareFileInfo>.CompareTo(FirmwareFileInfo other)
            {
                int result;
                float thisVersion = MajorVersion + MinorVersion / 100f;
                float otherVersion = other.MajorVersion + other.MinorVersion / 100f;
                if (thisVersion < otherVersion)
                {
                    result = -1;
                }
                else if (thisVersion > otherVersion)
                {
                    result = 1;
                }
                else
                {
                    result = 0;
                }
                return (result);
            }

            public override string ToString()
            {
                // Produces the form that TryParseFirmwareVersion reads: the product as two digits,
                // major as four, minor as two, plus D for debug. Example: product 5, major 12,
                // minor 7 with debug gives R050012.07D.
                return string.Format("R{0}{1}.{2}{3}", ((int)ProductID).ToString("d2"), MajorVersion.ToString("d4"),
                    MinorVersion.ToString("d2"), Debug ? "D" : "");
            }
        }

        #endregion
	}
}
