/*
 * Runs an update check and download for the application and the connected chassis, and shows the
 * results. The constructor wraps the FirmwareManager in a BackgroundUpdateCheck and subscribes to
 * its three events. Loading the window starts a one-second timer that animates the status text and
 * starts the check, or replays the completion handler if the check already finished. The
 * completion handler runs on the UI thread, then either fills the update list and release notes or
 * shows the no-connection or no-updates state. The Download command then calls DownloadAllAsync,
 * and its progress and completion events drive the progress bar and the installer prompt.
 * Unloading unsubscribes, cancels and nulls the checker, after which every CanExecute handler
 * reports false.
 */
using GarvoNia.Common.Util;
using GarvoNia.Common.Util.WPF;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.PeldeLia.Properties;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using Application = System.Windows.Application;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;


namespace GarvoNia.PeldeLia
{
    public partial class CheckForUpdatesWindow : Window 
    {
        private enum UpdateAction
        {
            Download,
            Close
        }

        /// <summary>
        /// Maps each list box index, as returned by Items.Add, to the UpdateInfo shown at that
        /// index; cleared at the start of every completion pass.
        /// </summary>
        private Hashtable _htUpdateList = new Hashtable();
        /// <summary>
        /// Set to null in Window_Unloaded; the completion handler returns early and all CanExecute
        /// handlers report false once it is null.
        /// </summary>
        private BackgroundUpdateCheck _backgroundUpdateCheck;
        private FirmwareManager _firmwareManager;
        /// <summary>
        /// Makes sure the installer prompt is shown at most once, even if DownloadComplete is
        /// raised more than once.
        /// </summary>
        private bool _bAskToLaunchInstaller = true;
        /// <summary>
        /// Started in Window_Loaded and stopped by the completion handler when the window is
        /// visible.
        /// </summary>
        DispatcherTimer _timer = new DispatcherTimer();
        private ChassisBase _chassis;
        /// <summary>
        /// Set by the completion handler, so that Window_Loaded replays the stored result instead
        /// of checking again when a check started before the window was shown.
        /// </summary>
        private bool _checkForUpdatesComplete;

        /// <summary>
        /// The three subscriptions made here are removed in Window_Unloaded.
        /// </summary>
        public CheckForUpdatesWindow(FirmwareManager firmwareManager)
        {
            InitializeComponent();
            _firmwareManager = firmwareManager;
            _backgroundUpdateCheck = new BackgroundUpdateCheck(_firmwareManager);
            _backgroundUpdateCheck.DownloadComplete += _backgroundUpdateCheck_DownloadComplete;
            _backgroundUpdateCheck.DownloadProgress += _backgroundUpdateCheck_DownloadProgress;

            _backgroundUpdateCheck.UpdatesCheckComplete += _backgroundUpdateCheck_UpdatesCheckComplete;
        }

        /// <summary>
        /// Read by CheckForUpdatesAsync to choose which products to check, so it must be set before
        /// the check starts to have any effect.
        /// </summary>
        public ChassisBase Chassis
        {
            get
            {
                return _chassis;
            }
            set
            {
                _chassis = value;
            }
        }

        /// <summary>
        /// Does nothing while a check is running. Otherwise it rebuilds the product list: "CC"
        /// always, and for a ChassisnVision also "NV" plus one code per recognised module. For
        /// example, an nVision chassis with a PM and an RTD module gives CC, NV, PM, RTD100.
        /// Modules with other product IDs add nothing.
        /// </summary>
        public void CheckForUpdatesAsync()
        {
            if (!_backgroundUpdateCheck.CheckForUpdatesInProgress)
            {
                _backgroundUpdateCheck.Clear();
                _backgroundUpdateCheck.Add("CC");
                if (_chassis != null && _chassis is ChassisnVision)
                {
                    _backgroundUpdateCheck.Add("NV");
                    foreach (var module in _chassis.Modules)
                    {
                        switch (module.ProductID)
                        {
                            case ProductIDs.BAROModule:
                                _backgroundUpdateCheck.Add("BARO");
                                break;
                            case ProductIDs.MA20Module:
                                _backgroundUpdateCheck.Add("MA20");
                                break;
                            case ProductIDs.PMModule:
                                _backgroundUpdateCheck.Add("PM");
                                break;
                            case ProductIDs.RTDModule:
                                _backgroundUpdateCheck.Add("RTD100");
                                break;
                        }
                    }
                }
                _backgroundUpdateCheck.CheckForUpdatesAsync();
            }
        }

        /// <summary>
        /// True when either list has at least one entry; only meaningful after a check has
        /// completed.
        /// </summary>
        public bool UpdatesAvailable
        {
            get
            {
                return _backgroundUpdateCheck.FirmwareUpdateList.Count > 0 ||
                _backgroundUpdateCheck.SoftwareUpdateList.Count > 0;
            }
        }

        #region Window members
        /// <summary>
        /// Resets the animation, status text and progress bar each time the window loads, then
        /// starts the dot timer before starting or replaying the check.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _image.Image = Properties.Resources.CC_GUI_CheckUpdate_ANIMATE_240G;
            _tbStatus.Text = Properties.Resources.CheckingForUpdates;
            _pbDownload.Value = 0;
            _timer.Tick += new EventHandler(_timer_Tick);
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Start();

            if (!_checkForUpdatesComplete)
            {
                CheckForUpdatesAsync();
            }
            else
            {
                // The check already finished while the window was not loaded, so the UI is filled
                // from the lists the checker still holds.
                _backgroundUpdateCheck_UpdatesCheckComplete(_backgroundUpdateCheck);
            }
        }

        /// <summary>
        /// Appends one dot per second while the check runs, so after three ticks the status reads
        /// the checking text followed by " . . .".
        /// </summary>
        void _timer_Tick(object sender, EventArgs e)
        {
            if (_backgroundUpdateCheck != null && _backgroundUpdateCheck.CheckForUpdatesInProgress)
            {
                _tbStatus.Text += " .";
            }
        }

        public event EventHandler CheckForUpdatesComplete;

        /// <summary>
        /// May be raised on a worker thread, so it re-invokes itself synchronously on the
        /// dispatcher and does the work there. The CheckForUpdatesComplete event is raised whether
        /// or not the window is visible. The controls are only updated when the window is visible;
        /// a hidden window just records completion for Window_Loaded to replay.
        /// </summary>
        private void _backgroundUpdateCheck_UpdatesCheckComplete(BackgroundUpdateCheck sender)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(() => _backgroundUpdateCheck_UpdatesCheckComplete(sender)));
                return;
            }
            if (_backgroundUpdateCheck == null)
            {
                return;
            }
            _htUpdateList.Clear();
            _checkForUpdatesComplete = true;

            if (CheckForUpdatesComplete != null)
            {
                CheckForUpdatesComplete(this, null);
            }

            if (Visibility == Visibility.Visible)
            {
                // Asks WPF to re-query every CanExecute now that CheckForUpdatesInProgress has
                // changed, so the Close, Download and Ignore buttons update without waiting for
                // user input.
                CommandManager.InvalidateRequerySuggested();
                _timer.Stop();

                _pbDownload.Value = _pbDownload.Maximum;
                _image.Image = SystemIcons.Information.ToBitmap();
                //No network connection.

                if (!_backgroundUpdateCheck.CanConnect())
                {
                    _tbStatus.Text = Properties.Resources.CannotConnectToUpdateServer;
                    // Rebinds the single action button to Close, so that it dismisses the window
                    // instead of starting a download.
                    _btnDownload.Command = ApplicationCommands.Close;
                    _btnDownload.Content = ApplicationCommands.Close.Text;
                    return;
                }

                //No updates or errors during check and no updates exist - no downloads available.
                if (_backgroundUpdateCheck.SoftwareUpdateList.Count == 0
                    && _backgroundUpdateCheck.FirmwareUpdateList.Count == 0)
                {
                    _tbStatus.Text = Properties.Resources.NoUpdatesAvailable;
                    _btnDownload.Command = ApplicationCommands.Close;
                    _btnDownload.Content = ApplicationCommands.Close.Text;
                    // Hiding the Ignore button also disables IgnoreUpdates, because its CanExecute
                    // tests this visibility.
                    _btnIgnoreUpdates.Visibility = Visibility.Hidden;
                    return;
                }

                _tbStatus.Text = Properties.Resources.UpdatesAvailable;
                // The list and the hashtable are both emptied, so the indexes returned by
                // Items.Add start at 0 again and match the hashtable keys.
                _lbUpdatesAvailable.Items.Clear();
                _rtbReleaseNotes.Document = new FlowDocument();

                // This range covers the whole of the new, empty document.
                TextRange textRange = new TextRange(_rtbReleaseNotes.Document.ContentStart, 
                    _rtbReleaseNotes.Document.ContentEnd);

                foreach (BackgroundUpdateCheck.UpdateInfo info in _backgroundUpdateCheck.SoftwareUpdateList)
                {
                    // Only PeldeLia entries from the software list are shown; other software
                    // entries are neither listed nor added to the hashtable.
                    if (info.productID != ProductIDs.PeldeLia)
                    {
                        continue;
                    }

                    int i = _lbUpdatesAvailable.Items.Add(string.Format("PeldeLia - {0}", info.ReleaseName));
                    // The key is the new item's index; for example, the first item added is stored
                    // under 0.
                    _htUpdateList.Add(i, info);
                  
                    // The RTF text is turned into bytes with the system default code page, then
                    // loaded into textRange, and Load replaces whatever that range covers.
                    MemoryStream memoryStream
                    = new MemoryStream(Encoding.Default.GetBytes(info.ReleaseNotesRTF));
                    textRange.Load(memoryStream, System.Windows.DataFormats.Rtf);


                }
                foreach (BackgroundUpdateCheck.UpdateInfo info in _backgroundUpdateCheck.FirmwareUpdateList)
                {
                    // Stays empty for unknown product IDs, so the length test below skips those
                    // entries.
                    string strTemp = string.Empty;
                    switch (info.productID)
                    {
                        case ProductIDs.nVChassis:
                            strTemp = string.Format("nVision Chassis Firmware - {0}", info.ReleaseName);
                            break;
                        case ProductIDs.PMModule:
                            strTemp = string.Format("Pressure Module Firmware - {0}", info.ReleaseName);
                            break;
                        case ProductIDs.RTDModule:
                            strTemp = string.Format("RTD100 Module Firmware - {0}", info.ReleaseName);
                            break;
                        case ProductIDs.MA20Module:
                            strTemp = string.Format("MA20 Module Firmware - {0}", info.ReleaseName);
                            break;
                        case ProductIDs.BAROModule:
                            strTemp = string.Format("BARO Module Firmware - {0}", info.ReleaseName);
                            break;
                        default:
                            break;
                    }

                    if (strTemp.Length > 0)
                    {
                        int i = _lbUpdatesAvailable.Items.Add(strTemp);
                        _htUpdateList.Add(i, info);
                        // Empty or missing notes are skipped. Other notes are loaded into a
                        // zero-length range at the document end, so they are appended after the
                        // notes already there.
                        if (!string.IsNullOrEmpty(info.ReleaseNotesRTF))
                            new TextRange(_rtbReleaseNotes.Document.ContentEnd, _rtbReleaseNotes.Document.ContentEnd).Load(
                                new MemoryStream(Encoding.Default.GetBytes(info.ReleaseNotesRTF)), System.Windows.DataFormats.Rtf);
                    }
                }

                _lbUpdatesAvailable.SelectedIndex = 0;

                // When the user has chosen not to be asked, the download starts at once by
                // executing the DownloadUpdates command with this window as target.
                if (!Settings.Default.AskToDownloadUpdates)
                {
                    PeldeLiaCommands.DownloadUpdates.Execute(null, this);
                }
            }
        }

        /// <summary>
        /// Marshals onto the UI thread the same way as the completion handler, then copies the
        /// reported value to the progress bar.
        /// </summary>
        void _backgroundUpdateCheck_DownloadProgress(MultipartProgress progress)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(() => _backgroundUpdateCheck_DownloadProgress(progress)));
                return;
            }            
            _pbDownload.Value = progress.Value;
        }

        /// <summary>
        /// Detaches the handlers before cancelling, so no events from the checker reach this window
        /// after it is unloaded.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_backgroundUpdateCheck != null)
            {
                _backgroundUpdateCheck.DownloadComplete -= _backgroundUpdateCheck_DownloadComplete;
                _backgroundUpdateCheck.DownloadProgress -= _backgroundUpdateCheck_DownloadProgress;
                _backgroundUpdateCheck.UpdatesCheckComplete -= _backgroundUpdateCheck_UpdatesCheckComplete;
                _backgroundUpdateCheck.CancelDownload();
                _backgroundUpdateCheck.Cancel();
                _backgroundUpdateCheck = null;
            }
        }

        /// <summary>
        /// Switches the button to Close and reports completion, adding a firmware note when any
        /// firmware was downloaded. The installer is only offered when the first software entry is
        /// PeldeLia, has a local file name, and has not been offered before.
        /// </summary>
        void _backgroundUpdateCheck_DownloadComplete(object sender, EventArgs e)
        {
            CommandManager.InvalidateRequerySuggested();
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(() => _backgroundUpdateCheck_DownloadComplete(sender, e)));
                return;
            }
            _btnDownload.Command = ApplicationCommands.Close;
            _btnDownload.Content = ApplicationCommands.Close.Text;
            _tbStatus.Text = Properties.Resources.DownloadComplete;
            if (_backgroundUpdateCheck.FirmwareUpdateList.Count > 0)
            {
                _tbStatus.Text += "  " + Properties.Resources.DownloadCompleteFirmwareUpdate;
            }
            _pbDownload.Visibility = Visibility.Hidden;
            _pbDownload.Value = _pbDownload.Minimum;
            if (_backgroundUpdateCheck.SoftwareUpdateList.Count > 0 &&
                _backgroundUpdateCheck.SoftwareUpdateList[0].productID == ProductIDs.PeldeLia &&
                _backgroundUpdateCheck.SoftwareUpdateList[0].LocalFileName != null &&
               _bAskToLaunchInstaller)
            {
                // The flag is cleared before the prompt, so a second DownloadComplete arriving
                // during the prompt does not open another one.
                _bAskToLaunchInstaller = false;   // On some PCs this event seems to get triggered twice.
                if (TalviTro.Show(Properties.Resources.UpdateCCNowQuestion, Properties.Resources.UpdateAvailable,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {

                    // Starts the downloaded installer from its local path.
                    ProcessStartInfo startInfo
                        = new ProcessStartInfo(_backgroundUpdateCheck.SoftwareUpdateList[0].LocalFileName);
                    startInfo.WindowStyle = ProcessWindowStyle.Normal;

                    try
                    {
                        // The application is shut down and the installer is launched. Any
                        // exception is swallowed, and the finally block calls Shutdown again while
                        // Application.Current still exists.
                        Application.Current.Shutdown();
                        Process.Start(startInfo);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        if (Application.Current != null)
                        {
                            try
                            {
                                Application.Current.Shutdown();
                            }
                            catch
                            {
                            }
                        }
                    }


                }
            }
        }
        #endregion

        #region UI commands (menu, buttons)
        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Setting DialogResult closes a window that was shown with ShowDialog.
            this.DialogResult = false;
        }

        private void Close_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Closing is blocked while a check runs and after the window has unloaded.
            e.CanExecute = _backgroundUpdateCheck != null && !_backgroundUpdateCheck.CheckForUpdatesInProgress;
        }

        private void DownloadUpdates_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Ignore is hidden once a download starts. Progress and completion then arrive through
            // the checker's events.
            _btnIgnoreUpdates.Visibility = Visibility.Hidden;
            _tbStatus.Text = Properties.Resources.DownloadingUpdates;
            _pbDownload.Value = _pbDownload.Minimum;
            _backgroundUpdateCheck.DownloadAllAsync();
        }

        private void DownloadUpdates_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only when there is something to download and neither a check nor a download
            // is running.
            e.CanExecute = _backgroundUpdateCheck != null &&
                !_backgroundUpdateCheck.DownloadInProgress &&
                !_backgroundUpdateCheck.CheckForUpdatesInProgress &&
                (_backgroundUpdateCheck.SoftwareUpdateList.Count > 0 || _backgroundUpdateCheck.FirmwareUpdateList.Count > 0);
        }

        /// <summary>
        /// Adds the release name of every entry in both lists to UpdatesDeclined, creating the
        /// collection if the setting is null. This includes software entries that the list box did
        /// not show.
        /// </summary>
        private void IgnoreUpdates_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (Settings.Default.UpdatesDeclined == null)
            {
                Settings.Default.UpdatesDeclined = new StringCollection();
            }

            foreach (BackgroundUpdateCheck.UpdateInfo info in _backgroundUpdateCheck.SoftwareUpdateList)
            {
                Settings.Default.UpdatesDeclined.Add(info.ReleaseName);
            }

            foreach (BackgroundUpdateCheck.UpdateInfo info in _backgroundUpdateCheck.FirmwareUpdateList)
            {
                Settings.Default.UpdatesDeclined.Add(info.ReleaseName);
            }
            this.DialogResult = false;
        }

        private void IgnoreUpdates_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Tied to the button's visibility, which the no-updates path and the download command
            // both hide.
            e.CanExecute = _backgroundUpdateCheck != null && 
                _btnIgnoreUpdates.Visibility == Visibility.Visible && !_backgroundUpdateCheck.CheckForUpdatesInProgress;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // OnSourceInitialized is the first point at which the window has a native handle,
            // which hiding the system menu needs.
            WpfWindowHelper.HideSysMenu(this);
            base.OnSourceInitialized(e);
        }
        #endregion

    }
}
