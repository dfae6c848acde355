/*
 * Queries an HTTPS update service for newer firmware and software releases of a set of product
 * models, then downloads, resumes and MD5-checks the chosen files. Callers register model names
 * with Add or AddRange and run CheckForUpdates or CheckForUpdatesAsync, which fill the firmware
 * and software lists from the service's XML reply. DownloadAllAsync then sizes each file, fetches
 * software first and firmware second, and raises DownloadProgress and DownloadComplete. The two
 * lists are shared between checking and downloading and are guarded by locks on the list objects,
 * while _products has its own lock. A check also starts by itself when the firmware manager
 * reports an added file and automatic checks are enabled in settings.
 */
using System;
using System.Collections.Generic;
using GarvoNia.Chassis.Common.Util;
using System.Threading;
using System.Net;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using GarvoNia.Common.Util;
using GarvoNia.Chassis.Common;
using System.Collections;
using System.Collections.ObjectModel;
using GarvoNia.PeldeLia.Properties;
using System.Diagnostics;
using System.Reflection;

namespace GarvoNia.PeldeLia
{
    public class BackgroundUpdateCheck : IDisposable
    {
        #region Delegates and Events
        public delegate void DownloadUpdatesProgressHandler(MultipartProgress progress);
        /// <summary>
        /// Handlers receive the same MultipartProgress object for the whole DownloadAll run,
        /// updated in place with the current release name and byte count before each call.
        /// </summary>
        public event DownloadUpdatesProgressHandler DownloadProgress;
        /// <summary>
        /// Raised with null event args from DownloadAll's finally block, so it fires after success,
        /// cancellation or failure alike, once the task field and token source have been cleared.
        /// </summary>
        public event EventHandler<EventArgs> DownloadComplete;
        public delegate void UpdatesCheckCompleteHandler(BackgroundUpdateCheck sender);
        /// <summary>
        /// Raised from DoUpdateCheck's finally block on whatever thread ran the check, including
        /// early returns and swallowed failures, so handlers should read FirmwareUpdateList and
        /// SoftwareUpdateList rather than assume results exist.
        /// </summary>
        public event UpdatesCheckCompleteHandler UpdatesCheckComplete;
        #endregion

        /// <summary>
        /// When true, both download loops sleep after a chunk whenever the average rate since the
        /// loop started exceeds 8192 bytes per second.
        /// </summary>
        bool _limitDownloadSpeed = false;

        /// <summary>
        /// Queried per product in DoUpdateCheck for locally held firmware versions, and its
        /// FirmwareChanged event triggers automatic checks.
        /// </summary>
        GarvoNia.Chassis.Common.Util.FirmwareManager _firmwareManager;  // to see if firmware is already downloaded

        /// <summary>
        /// Tested between network steps and once per XML element, so a cancel takes effect at the
        /// next test point, and the outer catch in DoUpdateCheck swallows the resulting exception.
        /// </summary>
        CancellationTokenSource _cancelUpdateCheck;
        /// <summary>
        /// Created by DownloadAllAsync for each download run and set back to null in DownloadAll's
        /// finally block.
        /// </summary>
        CancellationTokenSource _cancelDownload;

        /// <summary>
        /// Results of the last check, rebuilt from scratch by each DoUpdateCheck; entries are
        /// UpdateInfo structs, so changing one means writing the copy back by index.
        /// </summary>
        List<UpdateInfo> _listFirmware = new List<UpdateInfo>();
        List<UpdateInfo> _listSoftware = new List<UpdateInfo>();

        /// <summary>
        /// Model names joined into the service query; Add and AddRange refuse duplicates, and the
        /// mutating methods and the query builder lock the list object itself.
        /// </summary>
        List<string> _products = new List<string>();        // where to we check for what

        // janky
        Hashtable _htProductIDMap = new Hashtable();

        /// <summary>
        /// Set only by CheckForUpdatesAsync and cleared at the end of DoUpdateCheck;
        /// CheckForUpdatesInProgress and Cancel test whether it is non-null.
        /// </summary>
        System.Threading.Tasks.Task _task;
        /// <summary>
        /// Non-null while DownloadAll runs; DownloadAllAsync refuses to start a second run until
        /// DownloadAll's finally resets it.
        /// </summary>
        System.Threading.Tasks.Task _taskDownloadAll;
        string _userAgent = "PeldeLia ?.?.?.?";

        /// <summary>
        /// Keeps DateTime.MaxValue until a check gets through the service request and XML
        /// processing; a check that returns early or throws before the end leaves it unchanged.
        /// </summary>
        DateTime _dtLastCheck = DateTime.MaxValue;
        
        #region Construction
        /// <summary>
        /// Creates a background update check class for determining is the version our firmware or software is out of date.
        /// </summary>
        /// <param name="firmwareManager">Used to validate if our firmware is out of date.</param>
        public BackgroundUpdateCheck(FirmwareManager firmwareManager)
        {
            _firmwareManager = firmwareManager;
            // create a user agent string to identify who is checking for updates
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            // GetEntryAssembly is used, so the reported name and version are those of the
            // launching executable rather than of the assembly holding this class.
            _userAgent = string.Format("{0} {1}", fvi.ProductName, fvi.ProductVersion);

            // create a mapping for the products we're interested in
            _htProductIDMap.Add("CC", ProductIDs.PeldeLia);
            // Keys are the Model attribute values the service returns; for a model missing from
            // this table the lookup yields null, the enum cast in DoUpdateCheck throws, and that
            // XML element is skipped.
            _htProductIDMap.Add("NV", ProductIDs.nVChassis);
            _htProductIDMap.Add("PM", ProductIDs.PMModule);
            _htProductIDMap.Add("RTD100", ProductIDs.RTDModule);
            _htProductIDMap.Add("MA20", ProductIDs.MA20Module);

            // Through this subscription any FileAdded event from the firmware manager can run a
            // synchronous check on the thread that raised the event.
            firmwareManager.FirmwareChanged += new FirmwareManager.FirmwareEventHandler(firmwareManager_FirmwareChanged);
            Settings.Default.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Default_PropertyChanged);

        }

        private void Default_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }
        #endregion

        #region Manage product
        /// <summary>
        /// Adds a range of products to be checked for updates.
        /// </summary>
        /// <param name="collection">A list of product names.</param>
        public void AddRange(IEnumerable<string> collection) 
        {
            // The lock is held for the whole loop, so a concurrent query sees the batch all at
            // once; duplicates against existing entries and within the collection are dropped,
            // e.g. adding A,B,A to [B] gives [B,A].
            lock (_products)
            {
                foreach (string s in collection)
                {
                    if (_products.Contains(s) == false)
                        _products.Add(s);
                }
            }
        }

        /// <summary>
        /// Add a product to the list of product names to be checked for updates.
        /// </summary>
        /// <param name="product">The product name to be added.</param>
        public void Add(string product)
        {
            lock (_products)
            {
                // List.Contains uses ordinary string equality, so names that differ only in case
                // are both kept.
                if (_products.Contains(product) == false)
                    _products.Add(product);
            }
        }

        /// <summary>
        /// Removes a product from the list of product names to be checked for updates.
        /// </summary>
        /// <param name="product">The product name to be removed.</param>
        public void Remove(string product)
        {
            lock (_products)
            {
                if (_products.Contains(product))
                    _products.Remove(product);
            }
        }

        /// <summary>
        /// Clears all products to be checked for updates.
        /// </summary>
        public void Clear()
        {
            lock (_products)
                _products.Clear();
        }
        #endregion

        #region Download updated work
        /// <summary>
        /// Checks for updates and creates a list of the updates (firmware and software).
        /// </summary>
        public void CheckForUpdates()
        {
            // A token source is created only when none exists yet; the check then runs on the
            // caller's thread and returns after UpdatesCheckComplete has fired.
            if (_cancelUpdateCheck == null)
                _cancelUpdateCheck = new CancellationTokenSource();
            DoUpdateCheck(null);
        }

        /// <summary>
        /// Checks for updates and creates a list of the updates (firmware and software) asynchronously.
        /// </summary>
        public void CheckForUpdatesAsync()
        {
            // The token source is replaced before the task starts, and DoUpdateCheck reads the
            // field at each cancellation test, so a running check follows whichever source is
            // current.
            _cancelUpdateCheck = new CancellationTokenSource();
            // do an update check in the background
            _task = System.Threading.Tasks.Task.Factory.StartNew(() => DoUpdateCheck(null));
        }

        /// <summary>
        /// Cancels a background update check.
        /// </summary>
        public void Cancel()
        {
            try
            {
                // Acts only while _task is set, which happens only for an asynchronous check; a
                // synchronous CheckForUpdates never sets _task and is not cancelled here. Any
                // exception from Cancel is swallowed.
                if (_task != null && _cancelUpdateCheck != null)
                    _cancelUpdateCheck.Cancel();
            }
            catch { }
        }

        /// <summary>
        /// Returns true if a background update check operation is active.
        /// </summary>
        public bool CheckForUpdatesInProgress
        {
            // True from CheckForUpdatesAsync until DoUpdateCheck's finally clears the field; a
            // synchronous check never makes it true.
            get { return _task != null; }
        }
        #endregion

        #region Software and Firmware Updates Check
        void firmwareManager_FirmwareChanged(object sender, FirmwareManager.FirmwareEventArgs e)
        {
            // look for updates when the user plugs in one of his devices and there's products we should check for updates for
            if (e.Event == FirmwareManager.FirmwareEventArgs.FirmwareEvent.FileAdded)
            {
                // Only FileAdded events start a check, and only when the AutoCheckForUpdates
                // setting is on and at least one product is registered; the check runs
                // synchronously inside this handler.
                if ((GarvoNia.PeldeLia.Properties.Settings.Default.AutoCheckForUpdates == true) && _products.Count > 0)
                {
                    CheckForUpdates();
                }
            }
        }

        /// <summary>
        /// Rebuilds both update lists from one service request, keeping only releases newer than
        /// what is already installed or downloaded and not in the user's declined list. The whole
        /// body runs under the _listFirmware lock, so it waits for a firmware download in progress
        /// and holds off one from starting; every exception, including cancellation, is swallowed,
        /// and UpdatesCheckComplete is raised on every exit.
        /// </summary>
        private void DoUpdateCheck(object foo)
        {
            try
            {
                // Both lists are cleared before the request, so readers see empty lists while a
                // check runs and after a failure that happens before any element is processed.
                lock (_listFirmware)
                {
                    // clear our prior list of firmware to be updated
                    _listFirmware.Clear();
                    // clear prior list of software to be updated
                    _listSoftware.Clear();

                    // build the query from our list of products
                    var uriBuilder = new UriBuilder();
                    uriBuilder.Scheme = Uri.UriSchemeHttps;
                    uriBuilder.Host = "services.example";
                    uriBuilder.Path = "Updates.ashx";
                    lock (_products)
                    {
                        // Returning here is still inside the try, so the finally clears _task and
                        // raises UpdatesCheckComplete, while _dtLastCheck keeps its old value and
                        // both lists stay empty.
                        if (_products.Count == 0)       // nothing to check
                            return;                     // bail

                        // Names are joined with commas in list order, e.g. products [NV, PM] give
                        // the query Models=NV,PM.
                        string s = "Models=";
                        for (int i = 0; i < _products.Count; i++)
                        {
                            if (i > 0)
                                s += ",";
                            s += _products[i];
                        }
                        uriBuilder.Query = s;
                    }
                    // Cancellation is tested just before and just after the blocking request, so a
                    // cancel during the request stops the check before any XML is read.
                    _cancelUpdateCheck.Token.ThrowIfCancellationRequested();
                    // GetResponse returns null on any failure, including an HTTP error status; the
                    // ContentType access below then throws and the outer catch ends the check with
                    // empty lists.
                    HttpWebResponse response = GetResponse(uriBuilder.Uri.ToString());
                    _cancelUpdateCheck.Token.ThrowIfCancellationRequested();
                    // Any content type other than text/xml skips parsing but still counts as a
                    // completed check, updating _dtLastCheck with both lists empty.
                    if (response.ContentType.StartsWith("text/xml", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // get the result
                        XmlDocument xml = new XmlDocument();
                        // With no XmlResolver the load does not fetch external entities or DTDs
                        // referenced by the reply.
                        xml.XmlResolver = null;
                        xml.Load(response.GetResponseStream());

                        // process each pending update
                        foreach (XmlNode node in xml.SelectNodes("/Updates/*"))
                        {
                            // Tested once per update element, so a cancel stops processing between
                            // releases and leaves the lists holding whatever was added so far.
                            _cancelUpdateCheck.Token.ThrowIfCancellationRequested();
                            // A missing attribute, a non-numeric version or an unmapped model
                            // skips only this element. A cancellation thrown inside this try is
                            // caught here too, but the test at the top of the next iteration then
                            // ends the loop.
                            try
                            {
                                // if we're not dealing with an element we previously declined, ...
                                if (GarvoNia.PeldeLia.Properties.Settings.Default.UpdatesDeclined == null ||
                                    (GarvoNia.PeldeLia.Properties.Settings.Default.UpdatesDeclined != null &&
                                     GarvoNia.PeldeLia.Properties.Settings.Default.UpdatesDeclined.Contains(node.Name) == false)
                                    )
                                {
                                    // ...janky way to see if it's software or firmware
                                    ProductIDs productID = (ProductIDs)_htProductIDMap[node.Attributes["Model"].Value];
                                    // The product ID picks the list: the four chassis and module
                                    // IDs are handled as firmware, ProductIDs.PeldeLia as
                                    // software, and any other mapped ID adds nothing.
                                    switch (productID)
                                    {
                                        case ProductIDs.nVChassis:
                                        case ProductIDs.PMModule:
                                        case ProductIDs.RTDModule:
                                        case ProductIDs.MA20Module:
                                            {
                                                // collect firmware release data
                                                int major = Convert.ToInt32(node.Attributes["MajorVersion"].Value);
                                                int minor = Convert.ToInt32(node.Attributes["MinorVersion"].Value);
                                                // Starts true and turns false as soon as any local
                                                // firmware file for the product is at least the
                                                // offered version, which makes the case skip the
                                                // element.
                                                bool foundNoneOrLower = true;

                                                // get a list of firmware for a particular product
                                                ReadOnlyCollection<FirmwareManager.FirmwareFileInfo> listFirmwareFileInfo = _firmwareManager.GetFirmwareList(productID);

                                                // search through that list and see if we have a higher product version
                                                for (int i = 0; i < listFirmwareFileInfo.Count; i++)
                                                {
                                                    // A local file counts as current when its major is
                                                    // higher, or equal with a minor at least as high;
                                                    // e.g. offered 2.5 against a local 2.5 or 3.0 skips
                                                    // the update, while only 2.4 or 1.9 on disk leaves
                                                    // it offered.
                                                    if (listFirmwareFileInfo[i].MajorVersion > major || (listFirmwareFileInfo[i].MajorVersion == major && listFirmwareFileInfo[i].MinorVersion >= minor))
                                                    {
                                                        foundNoneOrLower = false;
                                                        break;
                                                    }
                                                }
                                                // there's nothing to update, skip over this product
                                                if (foundNoneOrLower == false)
                                                    break;

                                                // Fields come straight from the element's
                                                // attributes; the element name serves both as
                                                // ReleaseName and as the key matched against
                                                // UpdatesDeclined, and PatchVersion stays zero for
                                                // firmware.
                                                UpdateInfo update = new UpdateInfo();
                                                update.DownloadURL = node.Attributes["DownloadURL"].Value;
                                                update.ReleaseName = node.Name;
                                                update.productID = productID;
                                                update.MajorVersion = Convert.ToInt32(node.Attributes["MajorVersion"].Value);
                                                update.MinorVersion = Convert.ToInt32(node.Attributes["MinorVersion"].Value);
                                                // Stored as sent and later compared exactly with the
                                                // uppercase hex digest of the downloaded file.
                                                update.MD5 = node.Attributes["MD5"].Value;

                                                _cancelUpdateCheck.Token.ThrowIfCancellationRequested();
                                                // get the release notes for firmware
                                                try
                                                {
                                                    // Release notes are optional: a failed request gives
                                                    // a null response whose use throws, and the catch
                                                    // stores an empty string instead of dropping the
                                                    // update.
                                                    response = GetResponse(node.Attributes["ReleaseNotesURL"].Value);
                                                    StreamReader reader = new StreamReader(response.GetResponseStream());
                                                    update.ReleaseNotesRTF = reader.ReadToEnd();
                                                }
                                                catch (Exception)
                                                {
                                                    update.ReleaseNotesRTF = string.Empty;
                                                }
                                                _cancelUpdateCheck.Token.ThrowIfCancellationRequested();
                                                // The entry is added only after the notes fetch and
                                                // a final cancellation test, so a cancel arriving at
                                                // that point leaves it out.
                                                _listFirmware.Add(update);
                                                break;
                                            }
                                        case ProductIDs.PeldeLia:
                                            {
                                                // see if we have a higher software version
                                                int major = Convert.ToInt32(node.Attributes["MajorVersion"].Value);
                                                int minor = Convert.ToInt32(node.Attributes["MinorVersion"].Value);
                                                // PatchVersion is required for software; a missing
                                                // attribute throws and the per-element catch skips
                                                // the release.
                                                int patch = Convert.ToInt32(node.Attributes["PatchVersion"].Value);
                                                bool foundHigher = false;
                                                // Compared in order major, minor, patch against the
                                                // running executable; e.g. offered 3.1.0 against
                                                // running 3.0.9 is higher because minor 1 beats 0,
                                                // while 3.0.9 against 3.0.9 is not.
                                                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);

                                                // determine if this is a higher version number
                                                if (major > fvi.FileMajorPart)
                                                    foundHigher = true;
                                                else if (major == fvi.FileMajorPart)
                                                {
                                                    if (minor > fvi.FileMinorPart)
                                                        foundHigher = true;
                                                    else if (minor == fvi.FileMinorPart)
                                                    {
                                                        // The patch is compared with ProductPrivatePart, the
                                                        // fourth component of the product version, while
                                                        // major and minor come from the file version.
                                                        if (patch > fvi.ProductPrivatePart)
                                                            foundHigher = true;
                                                    }
                                                }

                                                // there's nothing to update, skip over this product
                                                if (foundHigher == false)
                                                    break;

                                                // Built the same way as a firmware entry, with
                                                // PatchVersion added.
                                                UpdateInfo update = new UpdateInfo();
                                                update.DownloadURL = node.Attributes["DownloadURL"].Value;
                                                update.ReleaseName = node.Name;
                                                update.productID = productID;
                                                update.MajorVersion = Convert.ToInt32(node.Attributes["MajorVersion"].Value);
                                                update.MinorVersion = Convert.ToInt32(node.Attributes["MinorVersion"].Value);
                                                update.PatchVersion = Convert.ToInt32(node.Attributes["PatchVersion"].Value);
                                                update.MD5 = node.Attributes["MD5"].Value;

                                                _cancelUpdateCheck.Token.ThrowIfCancellationRequested();
                                                // get the release notes for software
                                                try
                                                {
                                                    response = GetResponse(node.Attributes["ReleaseNotesURL"].Value);
                                                    StreamReader reader = new StreamReader(response.GetResponseStream());
                                                    update.ReleaseNotesRTF = reader.ReadToEnd();
                                                }
                                                catch (Exception)
                                                {
                                                    update.ReleaseNotesRTF = string.Empty;
                                                }
                                                _cancelUpdateCheck.Token.ThrowIfCancellationRequested();
                                                _listSoftware.Add(update);
                                                break;
                                            }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    // Reached only when the request and processing finish without an exception
                    // escaping, which includes the case of a reply that is not XML.
                    _dtLastCheck = DateTime.Now;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cleared before the event fires, so an UpdatesCheckComplete handler sees
                // CheckForUpdatesInProgress as false and may start another check.
                _task = null;
                if (UpdatesCheckComplete != null)
                    UpdatesCheckComplete(this);
            }
        }

        /// <summary>
        /// Local time of the last completed check, or DateTime.MaxValue when none has completed.
        /// </summary>
        public DateTime LastCheck 
        {
            get { return _dtLastCheck; }
        }

        public ReadOnlyCollection<UpdateInfo> FirmwareUpdateList
        {
            // Returns a read-only wrapper over a fresh array, so a later check or download does
            // not alter a list already handed out; the UpdateInfo values in it are copies taken at
            // the time of the call.
            get { return Array.AsReadOnly(_listFirmware.ToArray()); }
        }
        public ReadOnlyCollection<UpdateInfo> SoftwareUpdateList
        {
            get { return Array.AsReadOnly(_listSoftware.ToArray()); }
        }
        #endregion

        #region Software and firmware download
        /// <summary>
        /// Downloads each software update into App.SoftwarePath under the last segment of its URL,
        /// resuming a partial file already there, and keeps a file only when its MD5 matches. On
        /// success the list entry gets LocalFileName; a mismatch deletes the file and moves on, and
        /// any exception other than a web error ends the whole method silently, leaving later
        /// entries undownloaded.
        /// </summary>
        private void DownloadSoftware(MultipartProgress progress, CancellationTokenSource cancelToken)
        {
            // Declared outside the loop so the finally can close whichever file was open when an
            // exception left the loop.
            FileStream file = null;
            try
            {
                // The lock is held across every network read and file write of all software
                // downloads, so other code locking _listSoftware waits for the whole run.
                lock (_listSoftware)
                {
                    // bytesPerSecond accumulates bytes across all files in this call and the
                    // stopwatch runs from here, so the throttle below works on the average rate of
                    // the whole software run, not of one file.
                    int bytesPerSecond = 0;
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    for (int j = 0; j < _listSoftware.Count; j++)
                    {
                        cancelToken.Token.ThrowIfCancellationRequested();
                        // extract the filename from the download url
                        string filename = _listSoftware[j].DownloadURL.Substring(_listSoftware[j].DownloadURL.LastIndexOf('/') + 1);

                        // setup the http request
                        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(_listSoftware[j].DownloadURL);
                        httpWebRequest.UserAgent = _userAgent;

                        // setup our progress variables
                        long totalWrote = 0;
                        long previousTotal = 0;

                        // deal with an existing file
                        string tempFile = App.SoftwarePath + filename;
                        // Software is written straight to its final name, e.g. a URL ending
                        // /pkg/Setup.msi gives Setup.msi. An existing file is treated as a partial
                        // download: it is opened for append and the request asks only for the
                        // bytes after its current length.
                        if (File.Exists(tempFile))
                        {
                            // open it, setup the resume and progress variables
                            file = File.Open(tempFile, FileMode.Append);
                            // e.g. a 4000-byte partial file sends a Range starting at byte 4000
                            // and starts both counters at 4000, so progress includes what was
                            // already on disk.
                            httpWebRequest.AddRange((int)file.Length);
                            previousTotal = totalWrote = file.Length;
                        }
                        else
                        {
                            // create it
                            file = File.Create(tempFile);
                        }
                        bool bDownloadComplete = false;

                        try
                        {
                            // make the request
                            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                            {
                                cancelToken.Token.ThrowIfCancellationRequested();
                                // update our progress display
                                progress.SetCurrent(_listSoftware[j].ReleaseName, totalWrote);
                                FireProgress(progress);

                                // open a stream to the result
                                Stream httpWebStream = httpWebResponse.GetResponseStream();
                                byte[] data = new byte[1024];
                                // ContentLength is the size of the requested remainder, so the
                                // loop counts only newly written bytes; it also stops when the
                                // stream ends early, and an unknown length of -1 skips the loop
                                // and fails the completeness test below.
                                while (totalWrote - previousTotal < httpWebResponse.ContentLength)
                                {
                                    cancelToken.Token.ThrowIfCancellationRequested();
                                    // Each read asks for at most the 1024-byte buffer or the bytes
                                    // still expected, whichever is smaller.
                                    int wrote = httpWebStream.Read(data, 0, (int)Math.Min(httpWebResponse.ContentLength - (totalWrote - previousTotal), data.Length));
                                    if (wrote == 0)
                                        break;
                                    cancelToken.Token.ThrowIfCancellationRequested();
                                    file.Write(data, 0, wrote);
                                    // Flushing after each chunk keeps the file on disk current,
                                    // and its length is what a later resume measures.
                                    file.Flush();
                                    totalWrote += wrote;

                                    // update our progress display
                                    progress.SetCurrent(_listSoftware[j].ReleaseName, totalWrote);
                                    FireProgress(progress);

                                    bytesPerSecond += wrote;
                                    // Average rate of the run so far, e.g. 40960 bytes after 4
                                    // seconds gives 10240 bytes per second.
                                    double bytesPerSecondRunning = bytesPerSecond / timer.Elapsed.TotalSeconds;

                                    if (_limitDownloadSpeed && bytesPerSecondRunning > 8192)
                                    {
                                        // The sleep in milliseconds equals the excess rate in
                                        // bytes per second; e.g. a running 10240 sleeps 2048 ms,
                                        // pulling the average back toward 8192.
                                        System.Threading.Thread.Sleep((int)(bytesPerSecondRunning - 8192));
                                    }

                                }
                                httpWebStream.Close();
                                // Complete only when the file holds exactly the resumed bytes plus
                                // the remainder; e.g. 4000 on disk and a 6000-byte remainder need
                                // a 10000-byte file, and a short stream leaves the partial file
                                // for a later resume.
                                bDownloadComplete = (previousTotal + httpWebResponse.ContentLength == file.Length);
                                file.Close();
                            }
                        }
                        catch (WebException err)
                        {
                            // An HTTP error status is treated as a finished download, so the
                            // existing file goes straight to the MD5 test, which deletes it if it
                            // does not match; any other web failure deletes the partial file, and
                            // other exception types end the method.
                            if (err.Status == WebExceptionStatus.ProtocolError)
                            {
                                bDownloadComplete = true;
                                if (file != null)
                                    file.Close();
                            }
                            else
                            {
                                if (File.Exists(tempFile))
                                {
                                    if (file != null)
                                        file.Close();
                                    File.Delete(tempFile);
                                }
                            }
                        }
                        // The digest is rendered as two uppercase hex digits per byte, e.g. bytes
                        // 0x0A 0xFF give 0AFF, and compared case-sensitively with the service's
                        // MD5 attribute.
                        if (bDownloadComplete)
                        {
                            // check the md5
                            MD5 md5 = MD5.Create();
                            FileStream fileStream = File.OpenRead(tempFile);
                            byte[] hash = md5.ComputeHash(fileStream);
                            fileStream.Close();

                            string md5HashString = string.Empty;
                            foreach (var b in hash)
                                md5HashString += b.ToString("X2");

                            if (md5HashString != _listSoftware[j].MD5)
                            {
                                // file is not valid, remove it and go to the next
                                File.Delete(tempFile);
                                // On a mismatch the file is deleted and the loop goes on with the
                                // next update.
                                continue;
                            }
                            else
                            {
                                // UpdateInfo is a struct, so the indexer returns a copy; storing
                                // it back at index j is what makes LocalFileName visible in the
                                // list.
                                UpdateInfo info = _listSoftware[j];
                                info.LocalFileName = tempFile;

                                _listSoftware[j] = info;

                                {
                                    // align the progress with the now fully downloaded file
                                    progress.SetCurrent(info.ReleaseName, totalWrote);
                                    FireProgress(progress);
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                // Closes the last opened file if an exception left it open; closing an already
                // closed FileStream has no further effect.
                if (file != null)
                    file.Close();
            }
            }

        /// <summary>
        /// Raises DownloadProgress on the download thread and swallows any handler exception, so a
        /// failing subscriber cannot stop the download.
        /// </summary>
        private void FireProgress(MultipartProgress progress)
        {
            try
            {
                if (DownloadProgress != null)
                    DownloadProgress(progress);
            }
            catch (Exception)
            {
            }
            }

        /// <summary>
        /// True from DownloadAllAsync until DownloadAll's finally clears the field.
        /// </summary>
        public bool DownloadInProgress
        {
            get { return _taskDownloadAll != null; }
        }
        /// <summary>
        /// Cancels the current run through its token, which the download loops notice at their next
        /// test between chunks; any exception, such as when no run is active, is ignored.
        /// </summary>
        public void CancelDownload()
        {
            try
            {
                lock (_cancelDownload)
                {
                    if (_cancelDownload != null)
                        _cancelDownload.Cancel();
                }
            }
            catch { }
        }

        public void DownloadAllAsync()
        {
            // A run starts only when none is active; a second call during a download does nothing
            // rather than queueing.
            if (_taskDownloadAll == null)
            {
                _cancelDownload = new CancellationTokenSource();

                _taskDownloadAll = System.Threading.Tasks.Task.Factory.StartNew(() =>  DownloadAll());
            }
        }

        /// <summary>
        /// Runs the whole download: first one request per update, software then firmware, only to
        /// read ContentLength and register a Progress entry, then DownloadSoftware and
        /// DownloadFirmware with the shared progress object. A failing size request abandons the
        /// run before anything is downloaded, and the finally resets state and raises
        /// DownloadComplete on every exit.
        /// </summary>
        private void DownloadAll()
        {
            try
            {
                var progress = new MultipartProgress();
                // setup the progress for all the downloads
                foreach (UpdateInfo update in _listSoftware)
                {
                    _cancelDownload.Token.ThrowIfCancellationRequested();
                    // extract the filename from the download url
                    string filename = update.DownloadURL.Substring(update.DownloadURL.LastIndexOf('/') + 1);
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(update.DownloadURL);
                    httpWebRequest.UserAgent = _userAgent;

                    // see how large the total download is
                    WebResponse resp = httpWebRequest.GetResponse();

                    // add the downloads
                    progress.Add(update.ReleaseName, new Progress(update.ReleaseName, filename, resp.ContentLength, update));
                    // The response is closed right after its length is read; the body is requested
                    // again by the download methods.
                    resp.Close();
                }
                foreach (UpdateInfo update in _listFirmware)
                {
                    _cancelDownload.Token.ThrowIfCancellationRequested();
                    // extract the filename from the download url
                    string filename = update.DownloadURL.Substring(update.DownloadURL.LastIndexOf('/') + 1);

                    // see how large the total download is
                    WebResponse resp = ((HttpWebRequest)WebRequest.Create(update.DownloadURL)).GetResponse();

                    // add the downloads
                    progress.Add(update.ReleaseName, new Progress(update.ReleaseName, filename, resp.ContentLength, update));
                    resp.Close();
                }

                // Software is downloaded before firmware, and a cancellation between the two skips
                // firmware entirely.
                _cancelDownload.Token.ThrowIfCancellationRequested();
                // download all our software packages first
                DownloadSoftware(progress, _cancelDownload);
                _cancelDownload.Token.ThrowIfCancellationRequested();
                // download all our firmware second
                DownloadFirmware(progress, _cancelDownload);
            }
            catch (OperationCanceledException)
            {
            }
            catch { }
            finally
            {
                // Both fields are cleared before DownloadComplete fires, so its handlers see
                // DownloadInProgress as false and can start a new run.
                lock (_taskDownloadAll)
                    _taskDownloadAll = null;
                lock (_cancelDownload)
                    _cancelDownload = null;
                if (DownloadComplete != null)
                    DownloadComplete(this, null);
            }

        }

        /// <summary>
        /// Downloads each firmware update to a .tmp file in App.FirmwarePath, resuming an existing
        /// one, and only after the MD5 matches moves it over any file with the final name. Unlike
        /// the software path it records no LocalFileName, and exceptions other than web errors end
        /// the method silently.
        /// </summary>
        private void DownloadFirmware(MultipartProgress progress, CancellationTokenSource cancelToken)
        {
            try
            {
                lock (_listFirmware)
                {
                    // The same cumulative rate measurement as in DownloadSoftware, restarted for
                    // the firmware run.
                    int bytesPerSecond = 0;
                    Stopwatch timer = new Stopwatch();
                    timer.Start();

                    foreach (UpdateInfo update in _listFirmware)
                    {
                        cancelToken.Token.ThrowIfCancellationRequested();
                        // extract the filename from the download url
                        string filename = update.DownloadURL.Substring(update.DownloadURL.LastIndexOf('/') + 1);

                        // setup the http request
                        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(update.DownloadURL);
                        httpWebRequest.UserAgent = _userAgent;

                        // setup our progress variables
                        long totalWrote = 0;
                        long previousTotal = 0;

                        // deal with an existing file
                        FileStream file = null;
                        // An unverified download stays under a name different from finished
                        // firmware, e.g. a URL ending /fw/nv_2_5.bin downloads to nv_2_5.bin.tmp.
                        string tempFile = App.FirmwarePath + filename + ".tmp";
                        if (File.Exists(tempFile))
                        {
                            // open it, setup the resume and progress variables
                            file = File.Open(tempFile, FileMode.Append);
                            // Resume works as for software: the Range starts at the partial file's
                            // length and both counters start there.
                            httpWebRequest.AddRange((int)file.Length);
                            previousTotal = totalWrote = file.Length;
                        }
                        else
                        {
                            // create it
                            file = File.Create(tempFile);
                        }
                        bool bDownloadComplete = false;

                        WebResponse httpWebResponse = null;
                        try
                        {
                            // make the request
                            httpWebResponse = httpWebRequest.GetResponse();

                            // open a stream to the result
                            Stream httpWebStream = httpWebResponse.GetResponseStream();

                            // update our progress display
                            progress.SetCurrent(update.ReleaseName, totalWrote);
                            FireProgress(progress);

                            // A 512-byte buffer; each read takes the smaller of that and the bytes
                            // still expected.
                            byte[] data = new byte[512];
                            while (totalWrote - previousTotal < httpWebResponse.ContentLength)
                            {
                                cancelToken.Token.ThrowIfCancellationRequested();
                                int wrote = httpWebStream.Read(data, 0, (int)Math.Min(httpWebResponse.ContentLength - (totalWrote - previousTotal), data.Length));
                                if (wrote == 0)
                                    break;
                                file.Write(data, 0, wrote);
                                file.Flush();
                                totalWrote += wrote;

                                // update our progress display
                                progress.SetCurrent(update.ReleaseName, totalWrote);
                                FireProgress(progress);

                                bytesPerSecond += wrote;
                                double bytesPerSecondRunning = bytesPerSecond / timer.Elapsed.TotalSeconds;

                                if (_limitDownloadSpeed && bytesPerSecondRunning > 8192)
                                {
                                    System.Threading.Thread.Sleep((int)(bytesPerSecondRunning - 8192));
                                }

                            }
                            httpWebStream.Close();
                            // Complete only when the resumed bytes plus the remainder equal the
                            // file length; a short stream leaves the .tmp file for a later resume.
                            bDownloadComplete = (previousTotal + httpWebResponse.ContentLength == file.Length);
                            file.Close();
                        }
                        catch (WebException err)
                        {
                            // An HTTP error status sends the existing .tmp file to the MD5 test as
                            // if finished; other web failures delete it.
                            if (err.Status == WebExceptionStatus.ProtocolError)
                            {
                                bDownloadComplete = true;
                                if (file != null)
                                    file.Close();
                            }
                            else
                            {
                                if (File.Exists(tempFile))
                                {
                                    if (file != null)
                                        file.Close();
                                    File.Delete(tempFile);
                                }
                            }
                        }
                        finally
                        {
                            // Closes the response and file on every path, including a cancellation
                            // thrown from the read loop, before that exception reaches the outer
                            // catch.
                            if (httpWebResponse != null)
                                httpWebResponse.Close();
                            if (file != null)
                                file.Close();
                        }
                        if (bDownloadComplete)
                        {
                            // check the md5
                            MD5 md5 = MD5.Create();
                            FileStream fileStream = File.OpenRead(tempFile);
                            byte[] hash = md5.ComputeHash(fileStream);
                            fileStream.Close();

                            string md5HashString = string.Empty;
                            foreach (var b in hash)
                                md5HashString += b.ToString("X2");

                            // Same uppercase hex comparison as for software; a mismatch deletes
                            // the .tmp file and goes on with the next update.
                            if (md5HashString != update.MD5)
                            {
                                // file is not valid, remove it and go to the next
                                File.Delete(tempFile);
                                continue;
                            }
                            else
                            {
                                string completeFile = App.FirmwarePath + filename;
                                // An existing file with the final name is deleted first, because
                                // File.Move throws when the destination already exists.
                                if (File.Exists(completeFile))
                                    File.Delete(completeFile);
                                File.Move(tempFile, App.FirmwarePath + filename);
                            }
                        }
                    }
                    timer.Stop();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Can ping
        /// <summary>
        /// Sends one ICMP echo to the update host and returns true only for a Success reply; a
        /// failed name lookup or any other exception gives false.
        /// </summary>
        public bool CanConnect()
        {
            bool bCanConnect = false;

            try
            {
                Ping pingSender = new Ping();
                PingReply reply = pingSender.Send("services.example");
                if (reply.Status == IPStatus.Success)
                    bCanConnect = true;
            }
            catch (Exception)
            {
            }
            return bCanConnect;
        }
        #endregion

        #region Web stuff
        HttpWebRequest GetRequest(string uri)
        {
            HttpWebRequest result = null;
            try
            {
                result = (HttpWebRequest)HttpWebRequest.Create(uri);
                result.UserAgent = _userAgent;
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Sends a GET with this instance's user agent and returns the response, or null on any
        /// failure; HttpWebRequest throws WebException for HTTP error statuses, so a 404 also
        /// yields null. Nothing here closes the response.
        /// </summary>
        HttpWebResponse GetResponse(string uri)
        {
            HttpWebResponse result = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);
                request.UserAgent = _userAgent;
                result = (HttpWebResponse)request.GetResponse();
            }
            catch (Exception)
            {
            }
            return result;
        }

        #endregion

        /// <summary>
        /// A value type, so copies handed out by the lists and by foreach loops do not share
        /// changes; a change must be written back into the list by index.
        /// </summary>
        public struct UpdateInfo
        {
            public string ReleaseName;
            public string ReleaseNotesRTF; //rich text format
            public string DownloadURL;

            #region Product info
            public ProductIDs productID;
            public int MajorVersion;
            public int MinorVersion;
            /// <summary>
            /// Set only for software entries; firmware entries keep zero.
            /// </summary>
            public int PatchVersion; // optional 
            /// <summary>
            /// Compared exactly with the uppercase hex digest built in the download methods.
            /// </summary>
            public string MD5;
            #endregion


            /// <summary>
            /// Filled in only by DownloadSoftware after a successful MD5 check, and null otherwise.
            /// </summary>
            public string LocalFileName;
        }
        /// <summary>
        /// Cancels only a running download through CancelDownload; an update check in progress is
        /// not cancelled here.
        /// </summary>
        public void Dispose()
        {
            CancelDownload();
        }
    }
}
