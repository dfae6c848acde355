/*
 * Lists the runs recorded on a connected chassis, tracks how far each has downloaded, and plots
 * one chosen run on a ZedGraph chart with a left and a right Y axis, each with its own module and
 * unit. A 333 ms timer and the chassis UploadEvent both lead to _checkRunsTimer_Tick on the UI
 * thread, which adds run rows, refreshes dirty ones and appends new points. Choosing a run goes
 * through btnGraph_Click, a 400 ms retry timer and InitGraph, whose combo selections cascade into
 * UpdateGraph. Exports run on STA worker threads while downloads are suspended, and a button
 * starts or stops recording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ZedGraph;
using System.Timers;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;

using GarvoNia.Chassis;
using GarvoNia.Common;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.Windows;
using System.Reflection;
using System.Configuration;

using System.Windows.Forms.Integration;
using NLog;
using System.Drawing;
using static GarvoNia.Common.Util.Helpers;
using GarvoNia.PeldeLia.nVisionDataViewer.Export;
using DevExpress.Spreadsheet;
using Window = System.Windows.Window;
using Application = System.Windows.Application;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using GarvoNia.Common.Util;


namespace GarvoNia.PeldeLia.nVisionDataViewer
{
    public partial class DownloadChassisRunsForm : Form, IDisposable
    {
        /// <summary>
        /// Window-style index and style bits used with the user32 GetWindowLong and SetWindowLong
        /// entry points declared below.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_DISABLED = 0x08000000;
        private const int WS_SYSMENU = 0x00080000;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Parameterless delegates that timer threads pass to Invoke so that Graph,
        /// ShowExportDialog and HideExportDialog run on the UI thread; the instances are created
        /// the first time they are needed.
        /// </summary>
        private delegate void CheckNumPoints();
        private delegate void ShowExportDialogDelegate();
        private delegate void HideExportDialogDelegate();
        /// <summary>
        /// Source of everything shown and exported: run counts, samples, units, precisions and
        /// recording control all come from this chassis object.
        /// </summary>
        private ChassisnVision _chassis;
        /// <summary>
        /// Mirrors of four application settings, read in the constructor and kept current by
        /// settings_PropertyChanged.
        /// </summary>
        private string _nVisionExcelTemplate = string.Empty;
        private string _nVisionExportFolder = string.Empty;
        private DataTimeFormat _dataTimeFormat = new DataTimeFormat(DataTimeFormat.DataFormat.secondsElapsed);
        private bool _autoGraphNewRun = true;
        /// <summary>
        /// Scratch range reused by each UpdateGraph call: it is reset, fed from one or both
        /// modules' MinMax, padded by AdjustYMinMax and then written to an axis scale.
        /// </summary>
        private MinMaxPoint _minMaxScratch = new MinMaxPoint();
        /// <summary>
        /// Time of the graphed run's first sample; InitGraph sets it from RunStartTime, each
        /// plotted X value is this plus an offset, and exports and point tooltips measure elapsed
        /// time from it.
        /// </summary>
        private DateTime _dtStartGraph = new DateTime(2009, 1, 9, 0, 0, 0);

        /// <summary>
        /// Run count seen on the last tick; it starts at -1 so the first tick that finds at least
        /// one run builds the list, and it is 0 after the runs are cleared.
        /// </summary>
        private int _numRuns = -1;
        /// <summary>
        /// Polling timer; it fires on a thread-pool thread, so _timer_Elapsed invokes itself again
        /// on the UI thread.
        /// </summary>
        System.Timers.Timer _timer = new System.Timers.Timer(333);
        /// <summary>
        /// Retries Graph every 400 ms for the run held in _timerRun until that run has points,
        /// counting attempts in _triedToGraph.
        /// </summary>
        System.Timers.Timer _GraphTimer = new System.Timers.Timer(400);
        private int _timerRun = -1;
        /// <summary>
        /// Delays the export wait dialog by two seconds; an export that ends sooner stops the timer
        /// in HideExportDialog, so the dialog never appears.
        /// </summary>
        System.Timers.Timer _exportTimer = new System.Timers.Timer(2000);
        /// <summary>
        /// WPF window reused for every export; ShowExportDialog shows it over the main window and
        /// HideExportDialog only hides it.
        /// </summary>
        private ExportWaitDialog _exportWaitDlg = new ExportWaitDialog();

        private CheckNumPoints _checkNumPoints;
        private ShowExportDialogDelegate _showExportDelegate;
        private HideExportDialogDelegate _hideExportDelegate;

        /// <summary>
        /// Indices of runs whose rows still need CheckRun. The chassis event thread writes it and
        /// the UI thread reads it, so every access locks the list itself, and Contains checks keep
        /// out duplicates.
        /// </summary>
        List<int> _dirtyruns = new List<int>();
        private int _triedToGraph = 0;

        /// <summary>
        /// Record dialog while one is open; ChassisPropertyChangeHandler closes it once the chassis
        /// reports a change of IsRecording.
        /// </summary>
        private RecordDialog _recordDialog;
        private List<GraphModule> _allGraphTypesList = new List<GraphModule>();
        private ReadOnlyCollection<GraphModule> AllGraphTypesList
        {
            get
            {
                return _allGraphTypesList.AsReadOnly();
            }
        }
        /// <summary>
        /// Modules of the graphed run as built by InitGraph; it feeds the module drop-downs, the
        /// swap searches and the BARO lookup for exports.
        /// </summary>
        private List<GraphModule> _runGraphTypesList = new List<GraphModule>();
        private TalviTro _talviTro;

        /// <summary>
        /// One curve and one coloured caption per side. _cbUnit_SelectedIndexChanged creates them
        /// the first time and they are reused across runs; only their points and tags are reset.
        /// </summary>
        private LineItem _leftModuleLine;
        private LineItem _rightModuleLine;
        private TextObj _leftModuleTitle;
        private TextObj _rightModuleTitle;
        /// <summary>
        /// _bAlreadyInSwap stops the module swap from re-entering itself through the other combo's
        /// SelectedIndexChanged. _bInitGraphRunning tells the combo and check-box handlers that
        /// InitGraph is driving them, which turns off swapping and the keep-one-side-checked rule.
        /// </summary>
        private bool _bAlreadyInSwap = false;
        private bool _bInitGraphRunning = false;
        /// <summary>
        /// Whether each side's curve is already in the pane's CurveList; InitGraph clears the list
        /// and these flags together, so UpdateGraph adds each curve once per run.
        /// </summary>
        private bool _bLeftCurveAdded;
        private bool _bRightCurveAdded;


        public enum ExportScale
        {
            Left,
            Right,
            BARO
        }
        /// <summary>
        /// Module and unit shown on each side. _cbModule_SelectedIndexChanged sets the modules and
        /// _cbUnit_SelectedIndexChanged sets the units, and InitGraph reads both to carry the
        /// choice over to the next run.
        /// </summary>
        private GraphModule _leftModule;
        private GraphModule _rightModule;
        private GarvoNia.Common.Unit _leftUnit;
        private GarvoNia.Common.Unit _rightUnit;
        private System.Configuration.ApplicationSettingsBase _settings;
        /// <summary>
        /// Run rows in run order: index i holds run i, which is also its index in
        /// _runsPanel.Controls, because rows are added to both in the same order.
        /// </summary>
        private List<DataViewerRunProgress> _runUIElements = new List<DataViewerRunProgress>();
        /// <summary>
        /// Set for a signed PDF export so that HideExportDialog activates the main window once
        /// afterwards.
        /// </summary>
        private bool bActivate;

        /// <summary>
        /// Reads four settings before InitializeComponent, then hooks the point tooltip, the three
        /// timers and the chassis upload event. Recording can be toggled only with firmware major
        /// version 14 or higher; with older firmware the record button gets a tooltip, which
        /// panel1_MouseMove shows by hand.
        /// </summary>
        public DownloadChassisRunsForm(ref ChassisnVision chassis, ApplicationSettingsBase settings)
        {
            _settings = settings;
            _settings.PropertyChanged += settings_PropertyChanged;
            // Each setting is looked up by name and cast, so each must exist and hold the expected
            // type, otherwise the constructor throws.
            _nVisionExportFolder = (string)_settings.PropertyValues["nVisionExportFolder"].PropertyValue;
            _nVisionExcelTemplate = (string)_settings.PropertyValues["nVisionExcelTemplate"].PropertyValue;
            _dataTimeFormat = new DataTimeFormat((DataTimeFormat.DataFormat)_settings.PropertyValues["DataTimeFormat"].PropertyValue);
            _autoGraphNewRun = (bool)_settings.PropertyValues["AutoGraphNewRun"].PropertyValue;

            _chassis = chassis;
            InitializeComponent();

            _runsPanel.Controls.Clear();

            btnExport.Enabled = false;
            
            _zedGraph.IsShowPointValues = false;
            _zedGraph.PointValueEvent += zedGraph_PointValueEvent;
            _zedGraph.IsZoomOnMouseCenter = false; // this controls the behavior of the mouse wheel and zooming via drag selection

            _runsPanel.Controls.Clear();

            _GraphTimer.Elapsed += _GraphTimer_Elapsed;
            _chassis.UploadEvent += _chassis_UploadEvent;

            _timer.AutoReset = true;
            _timer.Elapsed += _timer_Elapsed;

            _exportTimer.Elapsed += _exportTimer_Elapsed;

            // Makes panel1 the record button's parent, which is where panel1_MouseMove looks for
            // it with GetChildAtPoint.
            _btnToggleRecord.Parent = panel1;
            _btnToggleRecord.Text = Properties.Resources.btnContentRecord;

            if (_chassis.FirmwareVersionMajor >= 14)
            {
                _chassis.PropertyChanged += ChassisPropertyChangeHandler;
                _btnToggleRecord.Enabled = true;
                SetRecordButton();
            }
            else
            {
                // A disabled control raises no mouse events and shows no tooltip of its own, so
                // the tooltip is activated here and shown from panel1_MouseMove instead.
                _tooltipRecord.Active = true;
                _tooltipRecord.ShowAlways = true;
                _tooltipRecord.ToolTipTitle = Properties.Resources.disabledToggleRecordTooltipTitle;
                _tooltipRecord.SetToolTip(_btnToggleRecord, Properties.Resources.disabledToggleRecordTooltip);
            }
        }

        /// <summary>
        /// The chassis can raise this off the UI thread, so the UI work goes through Invoke. A
        /// change of IsRecording refreshes the record button, enables it again after
        /// _btnToggleRecord_Click left it disabled, and closes a record dialog that is still open.
        /// </summary>
        private void ChassisPropertyChangeHandler(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == nameof(_chassis.IsRecording))
            {
                Invoke(new Action(() =>
                {
                    SetRecordButton();

                    _btnToggleRecord.Enabled = true;
                }));
                if (_recordDialog != null)
                {
                    Invoke(new Action(() =>
                    {
                        _recordDialog.Close();
                    }));
                    _recordDialog = null;
                }
            }
        }

        /// <summary>
        /// While recording, shows the flashing icon and the stop caption; otherwise no icon and the
        /// record caption. _btnToggleRecord_Click decides between start and stop by comparing this
        /// caption, so this must run after every state change.
        /// </summary>
        private void SetRecordButton()
        {
            if (_chassis.IsRecording == false)
            {
                _recIconImage.Image = null;
                _btnToggleRecord.Text = Properties.Resources.btnContentRecord;
            }
            else
            {
                _recIconImage.Image = Properties.Resources.FlashingRecIcon;
                _btnToggleRecord.Text = Properties.Resources.btnContentStop;
            }
        }

        /// <summary>
        /// Worker thread body for exports. An ExportHolder writes CSV, xlsx and PDF in that order.
        /// Afterwards the attachment files and their temporary folder are deleted whether or not
        /// the export succeeded.
        /// </summary>
        private void DoExport(Object e)
        {
            try
            {
                // A single exporter passed by btnExport_Click is handled here when it is an
                // ExportBase; the PDF bundle arrives as an ExportHolder instead.
                ExportBase eb = e as ExportBase;
                if (eb != null)
                {
                    eb.Export();
                }

                ExportHolder eh = e as ExportHolder;
                if (eh != null)
                {
                    try
                    {
                        eh._csv.Export();
                        eh._xls.Export();
                        eh._pdf.Export();
                    }
                    finally
                    {
                        try
                        {
                            // ExcelAttachmentPath is set to the same path as the workbook
                            // exporter's DestinationFullPath in btnExport_Click, so the next block
                            // usually finds nothing left. Each deletion has its own try, so one
                            // failure does not stop the others.
                            if (File.Exists(eh._pdf.ExcelAttachmentPath))
                            {
                                File.Delete(eh._pdf.ExcelAttachmentPath);
                            }
                        }
                        catch { }

                        //remove the excel file
                        try
                        {
                            if (File.Exists(eh._xls.DestinationFullPath))
                            {
                                File.Delete(eh._xls.DestinationFullPath);
                            }
                        }
                        catch { }

                        try
                        {
                            if (File.Exists(eh._csv.DestinationFullPath))
                            {
                                File.Delete(eh._csv.DestinationFullPath);
                            }
                        }
                        catch { }

                        try
                        {
                            // Directory.Delete without recursion removes only an empty folder; if
                            // an attachment could not be deleted, it throws and the folder stays.
                            Directory.Delete(Path.GetDirectoryName(eh._csv.DestinationFullPath));
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error while doing export", ex);
            }
            finally
            {
                // Runs on every outcome, so downloads resume and the main window is enabled again
                // even after a failed export.
                HideExportDialogHelper();
            }
        }

        /// <summary>
        /// Starts polling and sets both Y axes to manual scaling, because UpdateGraph writes their
        /// Min and Max itself.
        /// </summary>
        private void DownloadChassisRunsForm_Load(object sender, EventArgs e)
        {
            _timer.Start();

            _zedGraph.GraphPane.YAxis.Scale.MaxAuto = false;
            _zedGraph.GraphPane.YAxis.Scale.MinAuto = false;
            _zedGraph.GraphPane.YAxis.Title.IsVisible = false;

            _zedGraph.GraphPane.Y2Axis.Scale.MaxAuto = false;
            _zedGraph.GraphPane.Y2Axis.Scale.MinAuto = false;
            _zedGraph.GraphPane.Y2Axis.Title.IsVisible = false;

            // With no runs on the chassis, the titles and all three axes stay hidden until a run
            // is graphed.
            if (_chassis.NumRuns == 0)
            {
                _zedGraph.GraphPane.XAxis.Title.Text = string.Empty;
                _zedGraph.GraphPane.Title.Text = string.Empty;
                _zedGraph.GraphPane.YAxis.IsVisible = false;
                _zedGraph.GraphPane.Y2Axis.IsVisible = false;
                _zedGraph.GraphPane.XAxis.IsVisible = false;
            }

            // Adds one entry per DataFormat value and selects the one from the settings, or the
            // first if none matches. Each SelectedIndex assignment raises
            // _cbTimeFormat_SelectedIndexChanged, which writes the choice back to the settings and
            // saves them.
            foreach (DataTimeFormat.DataFormat df in Enum.GetValues(typeof(DataTimeFormat.DataFormat)))
            {
                int i = _cbTimeFormat.Items.Add(new DataTimeFormat(df));
                if(df==_dataTimeFormat.Format)
                {
                    _cbTimeFormat.SelectedIndex = i;
                }
            }
            if(_cbTimeFormat.SelectedIndex==-1)
            {
                _cbTimeFormat.SelectedIndex = 0;
            }
        }

       
        #region download_events
        /// <summary>
        /// Handles chassis events while connected. NewRun and ClearedRuns run the tick at once on
        /// the UI thread, but only when raised off it; NewPoints only records the run index in
        /// _dirtyruns for the next tick to refresh.
        /// </summary>
        private void _chassis_UploadEvent(Object sender, ChassisnVision.UploadRunsEvent e)
        {
            if (_chassis.Connected)
            {
                if (e.Status == ChassisnVision.UploadRunsEvent.UploadStatus.NewRun 
                    || e.Status == ChassisnVision.UploadRunsEvent.UploadStatus.ClearedRuns)
                {
                    if (_runsPanel.InvokeRequired)
                    {
                        try
                        {
                            Invoke(new Action(() =>
                            {
                                _checkRunsTimer_Tick(sender, e);
                            }));
                        }
                        catch (ObjectDisposedException) { }
                        catch (InvalidOperationException) { } //nobody cares. Just an invoked event occurring when form is closing
                    }
                }
                else if (e.Status == ChassisnVision.UploadRunsEvent.UploadStatus.NewPoints)
                {
                    // The index is added at most once, and the tick removes it once that run's row
                    // reports Complete.
                    lock (_dirtyruns)
                    {
                        if (!_dirtyruns.Contains(e.Value))
                        {
                            _dirtyruns.Add(e.Value);
                        }
                    }
                    
                }

            }
        }
        #endregion
        #region graph_methods
        /// <summary>
        /// Applies the chosen time format to the X axis, but only while a run is graphed, which the
        /// chart's Tag marks with a run number of 0 or more. Major and minor units step down one
        /// level: seconds over milliseconds, minutes over seconds, hours over minutes.
        /// </summary>
        private void UpdateXAxis()
        {
            try
            {
                if(_zedGraph.Tag is int && (int)_zedGraph.Tag >= 0)
                {
                    GraphPane graphPane = _zedGraph.GraphPane;
                    graphPane.XAxis.Title.Text = _dataTimeFormat.ToString();
                    switch (_dataTimeFormat.Format)
                    {
                        case DataTimeFormat.DataFormat.secondsElapsed:
                            graphPane.XAxis.Scale.MajorUnit = DateUnit.Second;
                            graphPane.XAxis.Scale.MinorUnit = DateUnit.Millisecond;
                            break;
                        case DataTimeFormat.DataFormat.minutesElapsed:
                            graphPane.XAxis.Scale.MajorUnit = DateUnit.Minute;
                            graphPane.XAxis.Scale.MinorUnit = DateUnit.Second;
                            break;
                        case DataTimeFormat.DataFormat.hoursElapsed:
                            graphPane.XAxis.Scale.MajorUnit = DateUnit.Hour;
                            graphPane.XAxis.Scale.MinorUnit = DateUnit.Minute;
                            break;
                        case DataTimeFormat.DataFormat.hhmmssElapsed:
                            graphPane.XAxis.Scale.MajorUnit = DateUnit.Hour;
                            graphPane.XAxis.Scale.MinorUnit = DateUnit.Minute;
                            break;
                        // XAxis_ScaleFormatEvent returns null for the two calendar formats, so
                        // this fixed Format string labels the ticks; hh is the 12-hour clock,
                        // paired with the tt AM/PM marker.
                        case DataTimeFormat.DataFormat.DDMMYYhhmmss:
                            graphPane.XAxis.Scale.MajorUnit = DateUnit.Day;
                            graphPane.XAxis.Scale.MinorUnit = DateUnit.Hour;
                            graphPane.XAxis.Scale.FormatAuto = false;
                            graphPane.XAxis.Scale.Format = "dd-MM-yy hh:mm:ss tt";
                            break;
                        case DataTimeFormat.DataFormat.MMDDYYhhmmss:
                            graphPane.XAxis.Scale.MajorUnit = DateUnit.Day;
                            graphPane.XAxis.Scale.MinorUnit = DateUnit.Hour;
                            graphPane.XAxis.Scale.FormatAuto = false;
                            graphPane.XAxis.Scale.Format = "MM-dd-yy hh:mm:ss tt";
                            break;
                        default:
                            break;
                    }
                    _zedGraph.GraphPane.XAxis.IsVisible = true;
                    _zedGraph.GraphPane.XAxis.Scale.IsVisible = true;
                    _zedGraph.AxisChange();
                    _zedGraph.Refresh();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps the mirrored fields in step when the settings change elsewhere. For DataTimeFormat
        /// it also selects the matching entry in the time-format list; the i != SelectedIndex test
        /// avoids selecting again the entry already shown. Other property names are ignored.
        /// </summary>
        private void settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case "nVisionExportFolder":
                    if (_nVisionExportFolder.Equals(_settings.PropertyValues[e.PropertyName].PropertyValue) == false)
                    {
                        _nVisionExportFolder = (string)_settings.PropertyValues[e.PropertyName].PropertyValue;
                    }
                    break;
                case "nVisionExcelTemplate":
                    if (_nVisionExcelTemplate.Equals(_settings.PropertyValues[e.PropertyName].PropertyValue) == false)
                    {
                        _nVisionExcelTemplate = (string)_settings.PropertyValues[e.PropertyName].PropertyValue;
                    }
                    break;
                case "DataTimeFormat":
                    if (_dataTimeFormat.Equals(_settings.PropertyValues[e.PropertyName].PropertyValue) == false)
                    {
                        _dataTimeFormat = new DataTimeFormat((DataTimeFormat.DataFormat)_settings.PropertyValues[e.PropertyName].PropertyValue);
                        for (int i = 0; i < _cbTimeFormat.Items.Count; i++)
                        {
                            if (_cbTimeFormat.Items[i].Equals(_dataTimeFormat) && i!=_cbTimeFormat.SelectedIndex)
                            {
                                _cbTimeFormat.SelectedIndex = i;
                            }
                        }
                    }
                    break;
                case "AutoGraphNewRun":
                    _autoGraphNewRun = (bool)_settings.PropertyValues[e.PropertyName].PropertyValue;
                    break;
                default:
                    return;
            }
        }

       
        #endregion


        /// <summary>
        /// Fires on a thread-pool thread. When the chassis is connected it calls itself again
        /// through Invoke, and that second pass, now on the UI thread, runs the tick. Exceptions
        /// thrown while the form closes are ignored.
        /// </summary>
        private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_chassis != null && _chassis.Connected)
            {
                //check again on the gui thread
                if (_runsPanel.InvokeRequired)
                {
                    try
                    {
                        Invoke(new Action(() =>
                        {
                            _timer_Elapsed(sender, e);
                        }));
                    }
                    catch (ObjectDisposedException) { } // closing the DownloadChassisRunsForm can lead to this being thrown
                    catch (InvalidOperationException) { } //nobody cares. Just an invoked event occurring when form is closing
                    catch (Exception) { }
                }
                else
                {
                    _checkRunsTimer_Tick(this, new EventArgs());
                }

            }

        }
        private void _btnDownloadCheckedRuns_Click(object sender, EventArgs e)
        {
            Trace.TraceError(_chassis.GetHashCode().ToString());
        }

        /// <summary>
        /// Does the periodic UI work in three steps: it refreshes dirty run rows, then either adds
        /// rows for new runs or clears everything when the chassis has none, or else appends newly
        /// downloaded points. It does nothing while disconnected, hidden, or while MonitorChassis
        /// is off. The timer is stopped for the duration and restarted in finally, including after
        /// the early return, so ticks never overlap.
        /// </summary>
        private void _checkRunsTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (_chassis == null || _chassis.Connected == false || this.Visible == false || _chassis.MonitorChassis == false)
                {
                    return;
                }

                _timer.Stop();
                lock(_dirtyruns)
                {
                    List<int> copyDirty = new List<int>();
                    try
                    {
                        foreach (int iDirtyRun in _dirtyruns)
                        {
                            // Controls[i] is run i's row, so the count check skips runs whose row
                            // does not exist yet; those stay dirty for a later tick.
                            if (_runsPanel.Controls.Count >= (iDirtyRun + 1))
                            {
                                ((DataViewerRunProgress)_runsPanel.Controls[iDirtyRun]).CheckRun();
                            }
                            copyDirty.Add(iDirtyRun);
                        }
                        // The second pass walks the copy because removing from _dirtyruns inside a
                        // foreach over it would throw; a run leaves the list only once its row
                        // reports Complete.
                        foreach (int iDirtyRun in copyDirty)
                        {
                            if ((_runsPanel.Controls.Count >= (iDirtyRun + 1)) && ((DataViewerRunProgress)_runsPanel.Controls[iDirtyRun]).Complete)
                            {
                                _dirtyruns.Remove(iDirtyRun);
                            }
                        }
                    }
                    catch (Exception exx)
                    {
                        Trace.TraceError(exx.Message);
                    }
                }

                
                if(_chassis.NumRuns != _numRuns && _chassis.NumRuns > 0 )//make sure we can accomodate runs, and that it's not because the passport was locked while downloading
                {
                    _runsPanel.SuspendLayout();

                    // Only rows from _runUIElements.Count upward are created. For example, with 3
                    // rows and NumRuns 5, runs 3 and 4 are added, each ticked for download and
                    // marked dirty.
                    int iStartRun = _runUIElements.Count;
                    int iEndRun = _numRuns;
                    _numRuns = _chassis.NumRuns;

                    for (int iRun = iStartRun; iRun < _numRuns; iRun++)
                    {
                        // Each new row is ticked for download by default. Its Tag carries the run
                        // index that ckRun_CheckedChanged and btnGraph_Click read.
                        DataViewerRunProgress r = new DataViewerRunProgress(_chassis, iRun);
                        r.Tag = iRun;
                        r.Width = _runsPanel.ClientRectangle.Width;
                        r.CheckChanged += ckRun_CheckedChanged;
                        r.GraphButtonClicked += btnGraph_Click;
                        r.Margin = new Padding(0);
                        r.Checked = true;
                        _runUIElements.Add(r);
                        _runsPanel.Controls.Add(r);
                        lock (_dirtyruns)
                        {
                            if (!_dirtyruns.Contains(iRun))
                            {
                                _dirtyruns.Add(iRun);
                            }
                        }
                    }

                    //place the controls by hand so I can get their tab indicies correct (most recent at top)
                    Point p = new Point(0, 0);
                    // Rows are laid out newest first. With three runs, run 2 sits at the top with
                    // tab index 0 and run 0 at the bottom with tab index 2; each row starts one
                    // margin below the previous row's bottom.
                    for (int iRun = _runUIElements.Count - 1, iTabIndex = 0; iRun >= 0; iRun--, iTabIndex++)
                    {
                        DataViewerRunProgress c = _runUIElements[iRun];
                        c.Location = new Point(c.Margin.Left, p.Y + c.Margin.Top);
                        p.Y = c.Bottom + c.Margin.Bottom;
                        c.TabIndex = iTabIndex;
                    }


                    _runsPanel.ResumeLayout(true);
                    _runsPanel.Invalidate(true);

                    // When AutoGraphNewRun is set, the newest run (the last row) is graphed by
                    // clicking its graph button, which takes the same path as a user's click.
                    if(_autoGraphNewRun && _numRuns>0)
                    {
                        _runUIElements[_runUIElements.Count-1].GraphButtonPerformClick();
                    }
                }
                else if(_numRuns != 0 && _chassis.NumRuns == 0)
                {
                    // The chassis now reports no runs after _numRuns was non-zero (this includes
                    // -1 before the first tick). Every row is removed and disposed, the chart is
                    // emptied and retitled, and BARO export and the export button are turned off.
                    _runsPanel.SuspendLayout();
                    _runsPanel.Controls.Clear();
                    for(int i=0; i<_runUIElements.Count; i++)
                    {
                        try
                        {
                            _runUIElements[i].Dispose();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    _runUIElements.Clear();
                    _runsPanel.ResumeLayout(true);

                    // A null Tag marks the chart as showing no run, so UpdateXAxis and UpdateGraph
                    // no longer act on it.
                    _zedGraph.Tag = null;
                    _zedGraph.GraphPane.CurveList.Clear();
                    _zedGraph.GraphPane.Title.Text = "No recorded data";
                    _zedGraph.GraphPane.XAxis.Title.Text = string.Empty;


                    if (_leftModuleTitle != null)
                    {
                        _leftModuleTitle.Text = string.Empty;
                    }
                    if (_rightModuleTitle != null)
                    {
                        _rightModuleTitle.Text = string.Empty;
                    }

                    _zedGraph.AxisChange();
                    _zedGraph.Invalidate();
                    _ckExportBARO.Checked = false;
                    _ckExportBARO.Enabled = false;
                    _numRuns = 0;
                    btnExport.Enabled = false;
                }
                else
                {
                        // No change in run count: the chart is refreshed when nothing is graphed,
                        // or, when not zoomed, when a shown curve has fewer points than have been
                        // downloaded. While zoomed, no points are appended.
                        bool bUpdateGraph = true;
                        if (_zedGraph.Tag is int)
                        {
                            bUpdateGraph = false;
                            if (_zedGraph.GraphPane.ZoomStack.Count == 0)
                            {
                                // A curve with fewer points than the chassis has downloaded means
                                // new samples have arrived since the last refresh.
                                int iRun = (int)_zedGraph.Tag;
                                int ptsDownloaded = _chassis.RunNumDownloadedPoints(iRun);
                                if (_leftModuleLine != null && _leftModuleLine.NPts < ptsDownloaded)
                                {
                                    bUpdateGraph = true;
                                }
                                if (_rightModuleLine != null && _rightModuleLine.NPts < ptsDownloaded)
                                {
                                    bUpdateGraph = true;
                                }
                            }
                        }

                        if (bUpdateGraph)
                        {
                            UpdateGraphAllModules();
                        }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
            }
            finally
            {
                _timer.Start();
            }
        }

        /// <summary>
        /// Handles a row's graph button. Nothing happens if that run is already graphed, judged by
        /// comparing the row's Tag with the chart's Tag, both boxed run numbers. Otherwise only
        /// that row is marked selected, and the graph timer restarts with a fresh attempt count for
        /// that run.
        /// </summary>
        private void btnGraph_Click(object sender, EventArgs e)
        {
            try
            {
                Control c = sender as Control;
                if (c.Tag.Equals(_zedGraph.Tag) == false)
                {
                    for (int i = 0; i < _runUIElements.Count; i++)
                    {
                        _runUIElements[i].Selected = sender.Equals(_runUIElements[i]);
                    }
                    _GraphTimer.Stop();
                    _triedToGraph = 0;
                    _timerRun = (int)c.Tag;
                    _GraphTimer.Start();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs Graph on the UI thread. It acts only when called off the UI thread, which is the
        /// case for a System.Timers timer without a synchronizing object, and once the form is
        /// disposed it does nothing.
        /// </summary>
        private void _GraphTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_runsPanel.InvokeRequired)
            {
                try
                {
                    if (_checkNumPoints == null)
                    {
                        _checkNumPoints = new CheckNumPoints(this.Graph);
                    }
                    if (!IsDisposed)
                    {
                        Invoke(_checkNumPoints);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Makes one graph attempt. The timer is stopped first and restarted only while the run
        /// still has no downloaded points. Attempts 1 to 4 wait for points and the fifth graphs
        /// regardless, so a run without points is graphed after about two seconds. Graphing also
        /// enables export and chart reset.
        /// </summary>
        private void Graph()
        {
            _GraphTimer.Stop();
            _triedToGraph++;

            bool bGraph = false;
            if (_triedToGraph < 5)
            {
                if (_chassis.RunNumDownloadedPoints(_timerRun) == 0)
                {
                    _GraphTimer.Start();
                }
                else
                {
                    bGraph = true;
                }
            }
            else
            {
                bGraph = true;
            }

            if (bGraph)
            {
                InitGraph(_timerRun);
                btnExport.Enabled = true;
                _btnResetChart.Enabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the chart for a run: it resets the combos, units and curves, lists the run's
        /// modules, then picks a left and a right module, preferring the previous choices, then
        /// lower and upper, then whatever is left. Setting a module combo runs
        /// _cbModule_SelectedIndexChanged and then _cbUnit_SelectedIndexChanged, which create and
        /// plot the curves, so the chart fills during this method. _bInitGraphRunning suppresses
        /// swaps in those handlers meanwhile.
        /// </summary>
        private void InitGraph(int runNumber)
        {
            try
            {
                if (_zedGraph.Tag != null && _zedGraph.Tag.Equals(runNumber))
                {
                    return; //don't repaint the graph, it's already active
                }

                _bInitGraphRunning = true;
                _zedGraph.Enabled = true;


                //remember the old settings
                bool b1 = _ckLeftModule.Checked;
                GraphModule module1 = _leftModule;
                GarvoNia.Common.Unit u1 = _leftUnit;
                bool b2 = _ckRightModule.Checked;
                GraphModule module2 = _rightModule;
                GarvoNia.Common.Unit u2 = _rightUnit;


                //reset the presentation to be blank
                _ckExportBARO.Enabled = false;
                _ckExportBARO.Tag = null;

                // DataSource is detached before Items.Clear because a bound combo's Items cannot
                // be changed; _cbUnit_SelectedIndexChanged ignores selection changes while
                // DataSource is null.
                _cbLeftModule.DataSource = null;
                _cbLeftModule.Items.Clear();
                _cbLeftModuleUnit.DataSource = null;
                _cbLeftModuleUnit.Items.Clear();

                _cbRightModule.DataSource = null;
                _cbRightModule.Items.Clear();
                _cbRightModuleUnit.DataSource = null;
                _cbRightModuleUnit.Items.Clear();

                _leftUnit = null;
                _rightUnit = null;

                _leftModule = null;
                _rightModule = null;
                _runGraphTypesList.Clear();

                // The curves are kept but lose their tags, so _cbModule_SelectedIndexChanged finds
                // no earlier module on them and does not swap.
                if (_leftModuleLine != null)
                {
                    _leftModuleLine.Tag = null;
                }
                if (_rightModuleLine != null)
                {
                    _rightModuleLine.Tag = null;
                }

                _bLeftCurveAdded = false;
                _bRightCurveAdded = false;
                _zedGraph.GraphPane.CurveList.Clear();

                _zedGraph.GraphPane.Y2Axis.IsVisible = false;
                _zedGraph.GraphPane.YAxis.IsVisible = false;
                // Each handler is removed before it is added, so graphing many runs leaves exactly
                // one subscription per event.
                _zedGraph.GraphPane.XAxis.ScaleFormatEvent -= XAxis_ScaleFormatEvent;
                _zedGraph.GraphPane.XAxis.ScaleTitleEvent -= XAxis_ScaleTitleEvent;
                _zedGraph.GraphPane.YAxis.ScaleFormatEvent -= YAxis_ScaleFormatEvent;
                _zedGraph.GraphPane.Y2Axis.ScaleFormatEvent -= YAxis_ScaleFormatEvent;
                _zedGraph.GraphPane.XAxis.ScaleFormatEvent += XAxis_ScaleFormatEvent;
                _zedGraph.GraphPane.XAxis.ScaleTitleEvent += XAxis_ScaleTitleEvent;
                _zedGraph.GraphPane.YAxis.ScaleFormatEvent += YAxis_ScaleFormatEvent;
                _zedGraph.GraphPane.Y2Axis.ScaleFormatEvent += YAxis_ScaleFormatEvent;

                _zedGraph.Tag = runNumber;
                // Setting Tag to the run number is what marks the chart as showing a run for the
                // other handlers; any zoom left from the previous run is dropped.
                _zedGraph.GraphPane.ZoomStack.PopAll(_zedGraph.GraphPane);

                int nNumPts = _chassis.RunNumDownloadedPoints(runNumber);
                int nSampleFrequency = _chassis.RunSampleFrequency(runNumber);
                TimeSpan ts = new TimeSpan(0, 0, 0, nSampleFrequency * 1000 * nNumPts);
                TimeSpan tsOffset = new TimeSpan(0, 0, 0, 0, nSampleFrequency);

                GraphPane graphPane = _zedGraph.GraphPane;
                graphPane.CurveList.Clear();

                graphPane.Legend.Border.InflateFactor = 3.0f;
                graphPane.Legend.Position = LegendPos.BottomFlushLeft;
                graphPane.XAxis.MajorGrid.IsVisible = true;
                // On a DateAsOrdinal axis, points are spaced by their order, and
                // XAxis_ScaleFormatEvent receives that position rather than a date.
                graphPane.XAxis.Type = AxisType.DateAsOrdinal;

                graphPane.YAxis.MajorTic.IsOpposite = false;
                graphPane.YAxis.MinorTic.IsOpposite = false;
                graphPane.YAxis.MajorGrid.IsZeroLine = false;
                graphPane.YAxis.MajorGrid.IsVisible = false;
                
                graphPane.YAxis.Scale.Align = AlignP.Inside;
                graphPane.YAxis.Scale.MagAuto = false;
                graphPane.Y2Axis.Scale.MagAuto = false;

                // The Y2 tick and grid styling is applied only when the run has more than one
                // module.
                if (_chassis.RunNumModules(runNumber) > 1)
                {
                    graphPane.Y2Axis.MajorTic.IsOpposite = false;
                    graphPane.Y2Axis.MinorTic.IsOpposite = false;
                    graphPane.Y2Axis.MajorGrid.IsVisible = false;
                    graphPane.Y2Axis.MajorGrid.IsZeroLine = false;
                    graphPane.Y2Axis.MinorGrid.IsVisible = false;
                    graphPane.Y2Axis.Scale.Align = AlignP.Inside;
                }
                graphPane.Title.IsVisible = true;


                graphPane.Title.FontSpec.Size = 16;


                // The title shows the run tag, its start time and the number of points downloaded
                // so far; UpdateGraph rewrites it as that count grows.
                graphPane.Title.Text = string.Format(Properties.Resources.ChartRunLabelFormat,
                    _chassis.RunTag(runNumber),
                    _chassis.RunStartTime(runNumber).ToString(Properties.Resources.RunLabelDateTimeFormat),
                    _chassis.RunNumDownloadedPoints(runNumber));

                _zedGraph.IsShowPointValues = true;


                _ckMatchYAxis.Enabled = false;
                _dtStartGraph = _chassis.RunStartTime(runNumber);
                // Creates one GraphModule per module of the run, by sensor type. Average,
                // differential and barometric keep their kind; any other type becomes Lower at
                // position 1 or Upper at position 2, and is skipped at any other position. A
                // barometric module also enables BARO export and is stored in that box's Tag.
                for (int iModule = 0; iModule < _chassis.RunNumModules(runNumber); iModule++)
                {
                    GarvoNia.Chassis.ChassisnVision.SensorType module = _chassis.RunModuleType(runNumber, iModule);
                    int position = _chassis.RunModulePosition(runNumber, iModule);
                    if (module == GarvoNia.Chassis.ChassisnVision.SensorType.AverageMeasurement)
                    {
                        _runGraphTypesList.Add(new GraphModule(GraphModule.Module.Average, _chassis.RunModuleModel(runNumber, position), position, iModule));
                    }
                    else if (module == GarvoNia.Chassis.ChassisnVision.SensorType.DifferentialMeasurment)
                    {
                        _runGraphTypesList.Add(new GraphModule(GraphModule.Module.Differential, _chassis.RunModuleModel(runNumber, position), position, iModule));
                    }
                    else if (module == GarvoNia.Chassis.ChassisnVision.SensorType.Barometric)
                    {
                        GraphModule m = new GraphModule(GraphModule.Module.BARO, _chassis.RunModuleModel(runNumber, position), position, iModule);
                        _ckExportBARO.Enabled = true;
                        _cbBaroUnits.Enabled = true;
                        _ckExportBARO.Tag = m;
                        _runGraphTypesList.Add(m);
                    }
                    else
                    {
                        if (position == 1)
                        {
                            _runGraphTypesList.Add(new GraphModule(GraphModule.Module.Lower, _chassis.RunModuleModel(runNumber, position), position, iModule));
                        }
                        else if (position == 2)
                        {
                            _runGraphTypesList.Add(new GraphModule(GraphModule.Module.Upper, _chassis.RunModuleModel(runNumber, position), position, iModule));
                        }
                    }
                }

                // Without a barometric module on this run, BARO export is switched off as well.
                if(_ckExportBARO.Enabled==false)
                {
                    _ckExportBARO.Checked = false;
                }


                // GraphModule equality compares only Type and Position, so the previous left
                // module matches the same kind on this run; if it is absent, Lower at position 1
                // is tried. The probe's model and module number play no part in the match.
                int i1 = _runGraphTypesList.IndexOf(module1);
                if (i1 == -1)
                {
                    GraphModule temp = new GraphModule(GraphModule.Module.Lower, "", 1, 0);
                    int i = _runGraphTypesList.IndexOf(temp);
                    if (i == -1)
                    {
                        module1 = null;
                    }
                    else
                    {
                        module1 = _runGraphTypesList[i];
                    }
                }

                // Looking the module up again replaces the old run's instance with this run's,
                // whose ModuleNumber and MinMax belong to the new run.
                if (module1 != null)
                {
                    int i = _runGraphTypesList.IndexOf(module1);
                    if (i == -1)
                    {
                        module1 = null;
                    }
                    else
                    {
                        module1 = _runGraphTypesList[i];
                    }
                }

                // Both sides may not show the same module, so the right side takes the run's first
                // other module, or is emptied and unchecked if there is none.
                if (module1 != null && module2 != null && module1.Equals(module2))
                {
                    bool bSwapped = false;
                    foreach(GraphModule m in _runGraphTypesList)
                    {
                        if(!m.Equals(module1))
                        {
                            module2 = m;
                            bSwapped = true;
                            break;
                        }
                    }
                    if (!bSwapped)
                    {
                        module2 = null;
                        _ckRightModule.Checked = false;
                    }
                }

                // The same fallback for the right side, using Upper at position 2; IndexOf on a
                // null module returns -1 and lands here too.
                if (_runGraphTypesList.IndexOf(module2) == -1)
                {
                    GraphModule temp = new GraphModule(GraphModule.Module.Upper, "", 2, 1);
                    int i = _runGraphTypesList.IndexOf(temp);
                    if (i == -1)
                    {
                        module2 = null;
                    }
                    else
                    {
                        module2 = _runGraphTypesList[i];
                    }
                }

                if (module2 != null)
                {
                    int i = _runGraphTypesList.IndexOf(module2);
                    if (i == -1)
                    {
                        module2 = null;
                    }
                    else
                    {
                        module2 = _runGraphTypesList[i];
                    }
                }

                // Last resort: an empty left side takes the run's first module; otherwise an empty
                // right side takes the first module that is not the left one. For example, modules
                // Lower, Upper and BARO with no earlier choice give Lower on the left and Upper on
                // the right.
                if (module1 == null && _runGraphTypesList.Count > 0)
                {
                    module1 = _runGraphTypesList[0];
                }
                else if (module2 == null && _runGraphTypesList.Count > 0)
                {
                    int index = _runGraphTypesList.IndexOf(module1);
                    for (int i = 0; i < _runGraphTypesList.Count; i++)
                    {
                        if (i != index)
                        {
                            module2 = _runGraphTypesList[i];
                            break;
                        }
                    }
                }

                // This is reached when the left side was filled just above, and the right side
                // then takes the run's second module.
                if (module2 == null && _runGraphTypesList.Count > 1)//init so it doesn't swap
                {
                    module2 = _runGraphTypesList[1];
                }

                // Only the chosen module goes into the combo, and _cbModule_DropDown adds the rest
                // when the list is opened. Setting SelectedIndex to 0 raises the module handler,
                // which loads the unit list and picks a unit.
                if (module1 != null)
                {
                    _cbLeftModule.Items.Add(module1);
                    _cbLeftModule.SelectedIndex = 0;
                    // The previous unit is reapplied only if this run's module offers it (a user
                    // unit by its code and bit, through a plain Unit, as its factor and name may
                    // differ here). Otherwise the default unit chosen during the selection stays.
                    if (u1 != null && _cbLeftModuleUnit.Items.IndexOf(new Unit(u1)) != -1)//if the item in the combo is contained then it's valid
                    {
                        _cbLeftModuleUnit.SelectedItem = new Unit(u1);
                    }
                    // If this changes the check state, _ckModule_CheckedChanged shows the curve,
                    // axis and caption for the side.
                    _ckLeftModule.Checked = true;
                }
                else
                {
                    _cbLeftModule.Items.Clear();
                    _ckLeftModule.Checked = false;
                }

                // The right side is shown only with a module different from the left one.
                if (module2 != null && !module2.Equals(module1))
                {
                    _cbRightModule.Items.Add(module2);
                    _cbRightModule.SelectedIndex = 0;
                    if (u2 != null && _cbRightModuleUnit.Items.IndexOf(new Unit(u2)) != -1)//if the item in the combo is contained then it's valid
                    {
                        _cbRightModuleUnit.SelectedItem = new Unit(u2);
                    }
                    _ckRightModule.Checked = true;
                }
                else
                {
                    _cbRightModule.Items.Clear();
                    _ckRightModule.Checked = false;
                }

                // After the axes are set up, focus moves to the chart so that it receives the
                // mouse wheel for zooming.
                UpdateXAxis();
                _zedGraph.AxisChange();
                _zedGraph.Invalidate();

                ActiveControl = _zedGraph;
                _zedGraph.Focus();

                _bInitGraphRunning = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Labels the ticks of a Y axis whose unit is Discrete: 1 reads Open, 0 reads Closed, and
        /// any other tick is blank. On the SwitchTest scale set by ConfigureYAxis (-1 to 2, step
        /// 1), only the 0 and 1 ticks carry text. For other units, or when the lookup throws, it
        /// returns null.
        /// </summary>
        string YAxis_ScaleFormatEvent(GraphPane pane, Axis axis, double val, int index)
        {
            string retVal = null;
            try
            {
                GarvoNia.Common.Unit u;
                if (axis == pane.YAxis)
                {
                    u = _leftUnit;
                }
                else if (axis == pane.Y2Axis)
                {
                    u = _rightUnit;
                }
                else
                {
                    throw new InvalidOperationException();
                }

                if (u != null && u.Value == Unit.Units.Discrete)
                {
                    if (val == 1)
                    {
                        retVal = "Open";
                    }
                    else if (val == 0)
                    {
                        retVal = "Closed";
                    }
                    else
                    {
                        retVal = string.Empty;
                    }
                }
            }
            catch
            {
                retVal = null;
            }
            return retVal;
        }

        /// <summary>
        /// SwitchTest modules get a fixed scale from -1 to 2 in major steps of 1, so the ticks fall
        /// on whole values; every other sensor type goes back to automatic major and minor steps.
        /// </summary>
        void ConfigureYAxis(Axis yAxis, GarvoNia.Chassis.ChassisnVision.SensorType sensorType)
        {
            if (sensorType == ChassisnVision.SensorType.SwitchTest)
            {
                yAxis.MinorTic.IsAllTics = false;
                yAxis.Scale.BaseTic = 0.0;
                yAxis.Scale.MajorStep = 1.0;
                yAxis.Scale.Max = 2.0;
                yAxis.Scale.Min = -1.0;
            }
            else
            {
                yAxis.MinorTic.IsAllTics = true;
                yAxis.Scale.BaseTic = double.MaxValue;
                yAxis.Scale.MajorStepAuto = true;
                yAxis.Scale.MinorStepAuto = true;
            }
        }
        /// <summary>
        /// Tooltip of a graphed point: its time in the chosen time format, then its value and unit.
        /// </summary>
        string zedGraph_PointValueEvent(ZedGraphControl sender, GraphPane pane, CurveItem curve, int iPt)
        {
            PointPair point = curve[iPt];
            // The curve label holds the unit name set by _cbUnit_SelectedIndexChanged; the time is
            // measured from _dtStartGraph, so a point 90 s into the run reads 90.0 in the seconds
            // format.
            return string.Format("{0}\n{1} {2}", FormatRunDataTime(_dataTimeFormat, DateTime.FromOADate(point.X), _dtStartGraph), point.Y, curve.Label.Text);
        }
        /// <summary>
        /// Returns the X axis title unchanged, that is, the text UpdateXAxis sets from the time
        /// format.
        /// </summary>
        string XAxis_ScaleTitleEvent(Axis axis)
        {
            return axis.Title.Text;
        }
        /// <summary>
        /// Labels X ticks for the elapsed-time formats, taking val as the tick's ordinal position:
        /// ts is (val - 1) intervals of nSampleRateMS milliseconds, so position 1 reads zero.
        /// Example: nSampleRateMS 500 and val 5 give tpms 25,000,000 ticks and tickRound 5,000,000,
        /// so ts is 2 s and the seconds format shows 2.0. The calendar formats and any failure
        /// return null.
        /// </summary>
        string XAxis_ScaleFormatEvent(GraphPane pane, Axis axis, double val, int index)
        {
            string retVal = null;
            if (_zedGraph.Tag != null)
            {
                try
                {
                    DateTime dt1 = DateTime.FromOADate(val);

                    int nSampleRateMS = _chassis.RunSampleFrequency((int)_zedGraph.Tag);
                    double totalTime_ms = 1000 / (double)nSampleRateMS;
                    long tickRound = (long)(1 / totalTime_ms * 1e7);
                    long tpms = (long)(((val / ((1000.0 / nSampleRateMS))))*1e7);
                    TimeSpan ts = new TimeSpan(tpms - tickRound);


                    switch (_dataTimeFormat.Format)
                    {
                        case DataTimeFormat.DataFormat.secondsElapsed:
                            retVal = ts.TotalSeconds.ToString("f1");
                            break;
                        case DataTimeFormat.DataFormat.minutesElapsed:
                            retVal = ts.TotalMinutes.ToString("f2");
                            break;
                        case DataTimeFormat.DataFormat.hoursElapsed:
                            retVal = ts.TotalHours.ToString("f1");
                            break;
                        // Builds the label from the largest part to the smallest and writes days
                        // and hours only when present: 125 s reads 02:05, 3,725 s reads 01:02:05,
                        // and one day and five minutes reads 1d 00:05:00.
                        case DataTimeFormat.DataFormat.hhmmssElapsed:
                            retVal = string.Empty;
                            int runNumber = (_zedGraph.Tag != null) ? (int)_zedGraph.Tag : -1;
                            if (runNumber != -1)
                            {
                                if (ts.TotalDays >= 1)
                                {
                                    retVal += Math.Floor(ts.TotalDays).ToString("f0") + "d ";
                                }

                                if (retVal.Length > 0 || ts.Hours >= 1)
                                {
                                    retVal += ts.Hours.ToString("D2");
                                }

                                if (retVal.Length > 0)
                                {
                                    retVal += ":";
                                }
                                retVal += ts.Minutes.ToString("D2");

                                if (retVal.Length > 0)
                                {
                                    retVal += ":";
                                }
                                retVal += ts.Seconds.ToString("D2");
                            }
                            break;
                        case DataTimeFormat.DataFormat.DDMMYYhhmmss:
                            break;
                        case DataTimeFormat.DataFormat.MMDDYYhhmmss:
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception)
                {
                    retVal = null;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Appends the run's samples not yet on moduleCurve, converted from the module's base unit
        /// to toUnit and rounded to the module's precision, then rescales the Y axis. Because it
        /// starts at the curve's point count, a curve the caller emptied is replotted in full and
        /// an existing one only grows. Without a graphed run or a module it does nothing.
        /// </summary>
        private void UpdateGraph(GraphModule module, GarvoNia.Common.Unit toUnit, LineItem moduleCurve)
        {
            int runNumber = (_zedGraph.Tag != null) ? (int)_zedGraph.Tag : -1;

            if (runNumber != -1 && _zedGraph.GraphPane != null && module != null)
            {
                GarvoNia.Chassis.ChassisnVision.SensorType sensorType = _chassis.RunModuleType(runNumber, module.ModuleNumber);

                GraphPane graphPane = _zedGraph.GraphPane;
                int nNumPts = _chassis.RunNumDownloadedPoints(runNumber);
                int nSampleFrequency = _chassis.RunSampleFrequency(runNumber);
                TimeSpan ts = new TimeSpan(0, 0, 0, nSampleFrequency * 1000 * nNumPts);
                TimeSpan tsOffset = new TimeSpan(0, 0, 0, 0, nSampleFrequency);

                // Sample i is plotted at _dtStartGraph plus i sample intervals: with a 250 ms
                // interval and 4 points already on the curve, the next point lands 1 s after the
                // start.
                TimeSpan currOffset = new TimeSpan(0,0,0);
                if(moduleCurve.Points.Count>0)
                {
                    currOffset = new TimeSpan(tsOffset.Ticks * moduleCurve.Points.Count);
                }

                // Precision is the number of decimals for this module in the target unit; it
                // drives both the rounding below and the padding in AdjustYMinMax.
                int nModulePrecision = _chassis.RunModulePrecision(runNumber, module.ModuleNumber, toUnit);
                List<float> samples = new List<float>(_chassis.RunSamples(runNumber, module.ModuleNumber));

                //Text title
                graphPane.Title.Text = string.Format(Properties.Resources.ChartRunLabelFormat,
                    _chassis.RunTag(runNumber),  
                    _chassis.RunStartTime(runNumber).ToString(Properties.Resources.RunLabelDateTimeFormat),
                    _chassis.RunNumDownloadedPoints(runNumber));


                //Text y-axis
                GarvoNia.Common.Unit fromUnit = _chassis.RunBaseUnit(runNumber, module.ModuleNumber);

                for (int i = moduleCurve.Points.Count; i < samples.Count; i++)
                {
                    double valueInFromUnits = (double)samples[i];
                    double valueInToUnits = GarvoNia.Common.Unit.Convert(valueInFromUnits, fromUnit, toUnit);

                    // Rounding to the precision means a value of 12.3456 at precision 2 is
                    // plotted, and counted in MinMax, as 12.35.
                    valueInToUnits = Math.Round(valueInToUnits, nModulePrecision);

                    // MinMax gathers every plotted value in the current unit; the unit handler
                    // resets it whenever the unit changes.
                    module.MinMax.Update(valueInToUnits);

                    DateTime dt2 = _dtStartGraph+ currOffset;

                    dt2.ToOADate();

                    moduleCurve.AddPoint(dt2.ToOADate(), valueInToUnits);

                    currOffset += tsOffset;
                }


                // With Y matching on, both axes get one range built from both modules, padded with
                // the left module's precision and applied even while zoomed. Otherwise only this
                // curve's axis is set, and only when not zoomed.
                _minMaxScratch.Reset();
                if (_ckMatchYAxis.Enabled && _ckMatchYAxis.Checked)
                {
                    GraphModule m1 = _leftModule;
                    GraphModule m2 = _rightModule;
                    if (m1 != null && m2 != null)
                    {
                        _minMaxScratch.Update(m1.MinMax);
                        _minMaxScratch.Update(m2.MinMax);
                        GarvoNia.Chassis.ChassisnVision.SensorType s1 = _chassis.RunModuleType(runNumber, m1.ModuleNumber);
                        GarvoNia.Chassis.ChassisnVision.SensorType s2 = _chassis.RunModuleType(runNumber, m2.ModuleNumber);
                        int nLower = _chassis.RunModulePrecision(runNumber, m1.ModuleNumber, toUnit);
                        AdjustYMinMax(ref _minMaxScratch, nLower, s1);

                        Scale yAxis = _zedGraph.GraphPane.Y2Axis.Scale;
                        yAxis.Min = _minMaxScratch.Min;
                        yAxis.Max = _minMaxScratch.Max;
                        Scale yAxis2 = _zedGraph.GraphPane.YAxis.Scale;
                        yAxis2.Min = _minMaxScratch.Min;
                        yAxis2.Max = _minMaxScratch.Max;
                    }
                }
                else
                {
                    _minMaxScratch.Update(module.MinMax);
                    // bResetMinMax is false here, so the scratch range is not cleared before the
                    // padded bounds are passed to Update.
                    AdjustYMinMax(ref _minMaxScratch, nModulePrecision, sensorType, false);
                    if (_zedGraph.GraphPane.ZoomStack.Count == 0)
                    {
                        // Each curve uses its own axis: Y2 for the right side, Y for the left.
                        Scale yAxis2 = moduleCurve.IsY2Axis?_zedGraph.GraphPane.Y2Axis.Scale:_zedGraph.GraphPane.YAxis.Scale;
                        yAxis2.Min =  _minMaxScratch.Min;
                        yAxis2.Max =  _minMaxScratch.Max;
                    }
                }

                // A curve is added to the pane only the first time per run, tracked by the two
                // flags that InitGraph clears together with CurveList.
                if(moduleCurve.Equals(_leftModuleLine))
                {
                    if(_bLeftCurveAdded==false)
                    {
                        _bLeftCurveAdded = true;
                        _zedGraph.GraphPane.CurveList.Add(moduleCurve);
                    }
                }
                else if (moduleCurve.Equals(_rightModuleLine))
                {
                    if (_bRightCurveAdded==false)
                    {
                        _bRightCurveAdded = true;
                        _zedGraph.GraphPane.CurveList.Add(moduleCurve);
                    }
                }

                _zedGraph.AxisChange();
                _zedGraph.Invalidate();
            }
        }

        /// <summary>
        /// Formats a point's time for tooltips. The calendar formats print the date and the time to
        /// tenths of a second; the elapsed formats print the difference from dtStart. For 1 day, 2
        /// h, 3 min and 4.56 s elapsed, secondsElapsed gives 93784.6 and hhmmssElapsed gives 1d
        /// 02:03:04.5, since milliseconds / 100 truncates to tenths. Below one day the hhmmss text
        /// starts with a space, left by the empty day part.
        /// </summary>
        public static string FormatRunDataTime(DataTimeFormat dtFormat, DateTime dtPoint, DateTime dtStart)
        {
            string retVal = string.Empty;
            switch (dtFormat.Format)
            {
                case DataTimeFormat.DataFormat.DDMMYYhhmmss:
                    // "HH" is the 24-hour clock, so 01:00 and 13:00 stay apart without an AM/PM
                    // marker.
                    retVal = dtPoint.ToString("dd-MM-yy HH:mm:ss.f");
                    break;
                case DataTimeFormat.DataFormat.MMDDYYhhmmss:
                    retVal = dtPoint.ToString("MM-dd-yy HH:mm:ss.f");
                    break;
                case DataTimeFormat.DataFormat.secondsElapsed:
                case DataTimeFormat.DataFormat.minutesElapsed:
                case DataTimeFormat.DataFormat.hoursElapsed:
                case DataTimeFormat.DataFormat.hhmmssElapsed:
                    TimeSpan ts = dtPoint - dtStart;
                    switch (dtFormat.Format)
                    {
                        case DataTimeFormat.DataFormat.secondsElapsed:
                            retVal = ts.TotalSeconds.ToString("f1");
                            break;
                        case DataTimeFormat.DataFormat.minutesElapsed:
                            // Minutes get three decimals and hours five, so a tenth of a second
                            // still shows: 0.1 s is 0.002 min and 0.00003 h.
                            retVal = ts.TotalMinutes.ToString("f3");
                            break;
                        case DataTimeFormat.DataFormat.hoursElapsed:
                            retVal = ts.TotalHours.ToString("f5");
                            break;
                        case DataTimeFormat.DataFormat.hhmmssElapsed:
                            retVal = String.Format("{0} {1:D2}:{2:D2}:{3:D2}.{4:D1}", ts.TotalDays < 1 ? "" : Math.Floor(ts.TotalDays).ToString("f0") + "d", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds/100);
                            break;
                    }
                    break;
            }
            return retVal;
        }

        #region ExportGraphCode

        /// <summary>
        /// Handles a row's download check box: it turns downloading of that run on the chassis on
        /// or off, using the run index in the row's Tag.
        /// </summary>
        private void ckRun_CheckedChanged(object sender, EventArgs e)
        {
            DataViewerRunProgress s = sender as DataViewerRunProgress;
            if (s != null)
            {
                int iRun = (int)s.Tag;
                _chassis.RunDownloadEnable(iRun, s.Checked);
            }
        }
        #endregion

        /// <summary>
        /// Fires once, two seconds after an export starts, unless HideExportDialog has already
        /// stopped the timer; it then shows the wait dialog on the UI thread.
        /// </summary>
        private void _exportTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _exportTimer.Stop();
            if (InvokeRequired)
            {
                if (_showExportDelegate == null)
                {
                    _showExportDelegate = new ShowExportDialogDelegate(ShowExportDialog);
                }
                if (!IsDisposed)
                {
                    Invoke(_showExportDelegate);
                }
            }
            else
            {
                ShowExportDialog();
            }
        }

        /// <summary>
        /// Shows the WPF wait dialog centred over the application's WPF main window and disables
        /// that window until HideExportDialog enables it again.
        /// </summary>
        private void ShowExportDialog()
        {

            _exportWaitDlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _exportWaitDlg.Owner = Application.Current.MainWindow;
            Application.Current.MainWindow.IsEnabled = false;
            _exportWaitDlg.Show();
        }

        /// <summary>
        /// Can be called from the export thread: HideExportDialog then runs on the UI thread
        /// through Invoke, which blocks the caller until it completes. Once the form is disposed,
        /// nothing runs.
        /// </summary>
        public void HideExportDialogHelper()
        {
            if (InvokeRequired)
            {
                if (_hideExportDelegate == null)
                {
                    _hideExportDelegate = new HideExportDialogDelegate(HideExportDialog);
                }
                if (!IsDisposed)
                {
                    Invoke(_hideExportDelegate);
                }
            }
            else
            {
                HideExportDialog();
            }
        }

        /// <summary>
        /// Ends an export on the UI thread: it stops the pending dialog timer, enables the main
        /// window again (and activates it after a signed PDF), hides the dialog and lets the
        /// chassis download again. Downloads resume even if one of the window steps throws.
        /// </summary>
        void HideExportDialog()
        {
            try
            {
                _exportTimer.Stop();
                Application.Current.MainWindow.IsEnabled = true;
                if (_exportWaitDlg != null)
                {
                    _exportWaitDlg.Hide();
                }
                _chassis.SuspendDownloads = false;
                if (bActivate)
                {
                    bActivate = false;
                    Application.Current.MainWindow.Activate();
                }
            }
            catch (Exception)
            {
                _chassis.SuspendDownloads = false;
            }
        }

        /// <summary>
        /// Asks for a target file and starts the export its filter selects: 1 xlsx and 2 xls from
        /// the workbook template, 3 CSV, 4 PDF and 5 signed PDF. Downloads are suspended first, and
        /// the export timer starts so that a long export shows the wait dialog. Every path that
        /// ends without starting a worker thread stops the timer and calls HideExportDialogHelper,
        /// which resumes downloads.
        /// </summary>
        private void btnExport_Click(object sender, EventArgs e)
        {
            try
            {
                _chassis.SuspendDownloads = true;

                // Bounds of the main window rounded to whole numbers and passed to every exporter,
                // or null if they cannot be read.
                Rectangle? parentWindowLocation = null;
                try
                {
                    parentWindowLocation = new Rectangle(new Point(Convert.ToInt32(Application.Current.MainWindow.Left), Convert.ToInt32(Application.Current.MainWindow.Top)), new Size(Convert.ToInt32(Application.Current.MainWindow.Width), Convert.ToInt32(Application.Current.MainWindow.Height)));
                }
                catch { }

                foreach (Form Forms in System.Windows.Forms.Application.OpenForms)
                {
                    try
                    {
                        MethodInfo methodInfo = Forms.GetType().GetProperty("AppSettings").GetGetMethod();
                        ApplicationSettingsBase applicationSettings = (ApplicationSettingsBase)methodInfo.Invoke(Forms, null);
                        break;
                    }
                    catch (NullReferenceException) { }
                    catch (InvalidCastException) { }
                }

                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.DefaultExt = ".xlsx";
                saveFileDialog.Filter = "Excel Workbook (*.xlsx)|*.xlsx|Excel Workbook 97-2003 (*.xls)|*.xls|Comma Separated Text File (*.csv;*.txt)|*.csv;*.txt|PDF (*.pdf)|*.pdf|Signed PDF (*.pdf)|*.pdf";

                saveFileDialog.FilterIndex = 1;
                saveFileDialog.RestoreDirectory = true;
                saveFileDialog.OverwritePrompt = true;
                saveFileDialog.InitialDirectory = _nVisionExportFolder;
                if (DialogResult.OK == saveFileDialog.ShowDialog())
                {
                    // The timer starts only after the dialog closes with OK; HideExportDialog
                    // stops it if the export finishes first.
                    _exportTimer.Start();
                    //find baro module if present
                    GraphModule baroModule = null;
                    // The BARO module is passed to every exporter when the run has one; its data
                    // is included only when the BARO box is both enabled and checked.
                    foreach (GraphModule m in _runGraphTypesList)
                    {
                        if(m.Type == GraphModule.Module.BARO)
                        {
                            baroModule = m;
                            break;
                        }
                    }
                    GarvoNia.Common.Unit baroUnit = (GarvoNia.Common.Unit)_cbBaroUnits.SelectedItem;

                    // The chosen folder is used as the starting folder of this form's next dialog;
                    // it is not written back to the settings here.
                    _nVisionExportFolder = Path.GetDirectoryName(saveFileDialog.FileName);

                    if (saveFileDialog.FilterIndex == 1 || saveFileDialog.FilterIndex == 2)
                    {
                        if (!File.Exists(_nVisionExcelTemplate))
                        {
                            _exportTimer.Stop();
                            HideExportDialogHelper();
                            // Both workbook formats and both PDF formats need the template file
                            // named in the settings; without it the export stops with a message.
                            TalviTro.Show(ref _talviTro, "The Excel Template file is missing.\nPlease choose a new Excel Template by selecting \"Tools->Settings...\"");
                            return;
                        }

                        // Filter 1 writes xlsx and filter 2 the older xls format, both through the
                        // same exporter.
                        DocumentFormat fileFormat = saveFileDialog.FilterIndex == 1 ? DocumentFormat.Xlsx : DocumentFormat.Xls;
                        ExportXLS xls = new ExportXLS((int)_zedGraph.Tag, _chassis, _leftModule, _rightModule, baroModule, _leftUnit, _rightUnit, baroUnit, 
                                                _ckLeftModule.Checked, _ckRightModule.Checked, (_ckExportBARO.Enabled && _ckExportBARO.Checked), _dataTimeFormat, _dtStartGraph, this, parentWindowLocation, fileFormat);
                        xls.DestinationFullPath = saveFileDialog.FileName;
                        xls.TemplateFullPath = _nVisionExcelTemplate;
                        if(_leftModuleLine != null)
                        {
                            xls.LeftColor = _leftModuleLine.Color;
                        }
                        if (_rightModuleLine != null)
                        {
                            xls.RightColor = _rightModuleLine.Color;
                        }
                        xls.ChartTitle = _zedGraph.GraphPane.Title.Text;
                        xls.XAxisTitle = _zedGraph.GraphPane.XAxis.Title.Text;
                        xls.Launch = true;

                        // The export runs on its own single-threaded-apartment thread, and
                        // DoExport hides the dialog and resumes downloads when it ends.
                        Thread t = new Thread(new ParameterizedThreadStart(DoExport));
                        t.SetApartmentState(ApartmentState.STA);
                        t.Start(xls);
                    }

                    if (saveFileDialog.FilterIndex == 3)
                    {
                        //export to a straight-up CSV file
                        ExportCSV xls = new ExportCSV((int)_zedGraph.Tag, _chassis, _leftModule, _rightModule, baroModule, _leftUnit, _rightUnit, baroUnit, 
                                                _ckLeftModule.Checked, _ckRightModule.Checked, (_ckExportBARO.Enabled && _ckExportBARO.Checked), _dataTimeFormat, _dtStartGraph, this, parentWindowLocation);
                        xls.DestinationFullPath = saveFileDialog.FileName;

                        Thread t = new Thread(new ParameterizedThreadStart(DoExport));
                        t.SetApartmentState(ApartmentState.STA);
                        t.Start(xls);
                    }
                    if (saveFileDialog.FilterIndex == 4 || saveFileDialog.FilterIndex == 5)
                    {     
                        if (!File.Exists(_nVisionExcelTemplate))
                        {
                            _exportTimer.Stop();
                            HideExportDialogHelper();
                            TalviTro.Show(ref _talviTro, "The Excel Template file is missing.\nPlease choose a new Excel Template by selecting \"Tools->Settings...\"");
                            return;
                        }


                        //the attachments are written to a temporary folder of their own, so that no file of the
                        //same name beside the PDF is overwritten and then deleted with them
                        string attachmentDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                        Directory.CreateDirectory(attachmentDir);

                        //get the csv attachment path and make sure there are no spaces in the name
                        string csvFileName = attachmentDir + "\\" + Path.GetFileNameWithoutExtension(saveFileDialog.FileName) + ".csv";
                        string csvName = Path.GetFileName(csvFileName);
                        string csvDir = Path.GetDirectoryName(csvFileName);
                        // Spaces become underscores only if no file of that name exists yet; for
                        // example, Run 5.pdf gives Run_5.csv and Run_5.xlsx in the temporary
                        // folder.
                        if (csvName.Contains(" "))
                        {
                            csvName = csvName.Replace(" ", "_");
                            string validWithoutSpaces = csvDir + "\\" + csvName;
                            if (!File.Exists(validWithoutSpaces))
                            {
                                csvFileName = validWithoutSpaces;
                            }
                        }

                        //get the excel attachment path and make sure there are no spaces in the name
                        string excelFileName = attachmentDir + "\\" + Path.GetFileNameWithoutExtension(saveFileDialog.FileName) + ".xlsx";
                        string excelName = Path.GetFileName(excelFileName);
                        string excelDir = Path.GetDirectoryName(excelFileName);
                        if (excelName.Contains(" "))
                        {
                            excelName = excelName.Replace(" ", "_");
                            string validWithoutSpaces = excelDir + "\\" + excelName;
                            if (!File.Exists(validWithoutSpaces))
                            {
                                excelFileName = validWithoutSpaces;
                            }
                        }

                        //set the xlsx temporary file path for the graph
                        string temporaryGraphFileName = Path.GetTempFileName();
                        // GetTempFileName creates an empty temporary file and returns its name;
                        // the graph workbook is written to that name with .xlsx appended.
                        temporaryGraphFileName += ".xlsx";

                        try
                        {
                            ExportCSV csvAttachment = new ExportCSV((int)_zedGraph.Tag, _chassis, _leftModule, _rightModule, baroModule, _leftUnit, _rightUnit, baroUnit,
                                                    _ckLeftModule.Checked, _ckRightModule.Checked, (_ckExportBARO.Enabled && _ckExportBARO.Checked), _dataTimeFormat, _dtStartGraph, this, parentWindowLocation);
                            csvAttachment.DestinationFullPath = csvFileName;

                            ExportXLS xls = new ExportXLS((int)_zedGraph.Tag, _chassis, _leftModule, _rightModule, baroModule, _leftUnit, _rightUnit, baroUnit,
                                _ckLeftModule.Checked, _ckRightModule.Checked, (_ckExportBARO.Enabled && _ckExportBARO.Checked), _dataTimeFormat, _dtStartGraph, this, parentWindowLocation, DocumentFormat.Xlsx);
                            xls.TemplateFullPath = _nVisionExcelTemplate;
                            xls.Graph = _zedGraph;
                            if (_leftModuleLine != null)
                            {
                                xls.LeftColor = _leftModuleLine.Color;
                            }
                            if (_rightModuleLine != null)
                            {
                                xls.RightColor = _rightModuleLine.Color;
                            }
                            xls.ChartTitle = _zedGraph.GraphPane.Title.Text;
                            xls.XAxisTitle = _zedGraph.GraphPane.XAxis.Title.Text;
                            
                            // The graph workbook is written here on the UI thread with
                            // ExportForPdf set. The same exporter object is then pointed at the
                            // attachment path with ExportForPdf cleared, and DoExport writes that
                            // second file on the worker thread.
                            xls.DestinationFullPath = temporaryGraphFileName;
                            xls.ExportForPdf = true;
                            xls.Export();

                            xls.DestinationFullPath = excelFileName;
                            xls.ExportForPdf = false;

                            ExportPDF pdf = new ExportPDF((int)_zedGraph.Tag, _chassis, _leftModule, _rightModule, baroModule, _leftUnit, _rightUnit, baroUnit,
                                _ckLeftModule.Checked, _ckRightModule.Checked, (_ckExportBARO.Enabled && _ckExportBARO.Checked), _dataTimeFormat, _dtStartGraph, this, parentWindowLocation);
                            // The PDF gets the user's file name, the graph workbook as its
                            // template and the two attachment paths, which DoExport deletes
                            // afterwards.
                            pdf.DestinationFullPath = saveFileDialog.FileName;
                            pdf.Settings = _settings;
                            pdf.ExcelTemplatePath = temporaryGraphFileName;
                            pdf.ExcelAttachmentPath = excelFileName;
                            pdf.CsvAttachmentPath = csvFileName;
                            // Filter 5 signs the PDF and asks HideExportDialog to activate the
                            // main window afterwards.
                            if(saveFileDialog.FilterIndex == 5)
                            {
                                bActivate = true;
                                pdf.Signed = true;
                            }


                            // DoExport writes the CSV, the xlsx and then the PDF from this holder
                            // on a single worker thread, so both attachments exist before the PDF
                            // is written.
                            ExportHolder holder = new ExportHolder(pdf, csvAttachment, xls, temporaryGraphFileName);
                            Thread t = new Thread(new ParameterizedThreadStart(DoExport));
                            t.SetApartmentState(ApartmentState.STA);
                            t.Start(holder);
                        }
                        catch
                        {
                            _exportTimer.Stop();
                            HideExportDialogHelper();
                        }
                    }
                    
                }
                else
                {
                    _exportTimer.Stop();
                    HideExportDialogHelper();
                }
                saveFileDialog.Dispose();
            }
            catch (Exception)
            {
                _exportTimer.Stop();
                HideExportDialogHelper();
            }
        }

        /// <summary>
        /// Undoes every zoom and pan step, back to the scale the last UpdateGraph set, and redraws.
        /// </summary>
        private void btnResetChart_Click(object sender, EventArgs e)
        {
            _zedGraph.GraphPane.ZoomStack.PopAll(_zedGraph.GraphPane);

            _zedGraph.AxisChange();
            _zedGraph.Invalidate();
        }
        /// <summary>
        /// Applies a unit chosen for the left or right side and replots that side from scratch. It
        /// acts only while the combo is bound to a unit list, so the clears in InitGraph pass
        /// through with no effect. The first time per side it creates the curve (blue on YAxis for
        /// the left, red on Y2Axis for the right) and its caption near the top of the chart.
        /// </summary>
        private void _cbUnit_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Run 0 is assumed when no run is graphed.
                int runNumber = 0;
                if (_zedGraph.Tag != null)
                {
                    runNumber = (int)_zedGraph.Tag;
                }

                ComboBox c = sender as ComboBox;
                Unit u = c.SelectedItem as Unit;


                GraphModule m = null;
                Axis yAxis = null;
                bool primary = true;
                LineItem line = null;

                if (c.DataSource != null)
                {
                    // Any zoom is dropped because every Y value is about to be recomputed.
                    _zedGraph.GraphPane.ZoomStack.PopAll(_zedGraph.GraphPane);

                    //determine which unit type we are setting
                    if (_cbLeftModuleUnit.Equals(sender))
                    {
                        m = _leftModule;
                        yAxis = _zedGraph.GraphPane.YAxis;
                        line = _leftModuleLine;
                        primary = true;
                        _leftUnit = u;
                    }
                    else if (_cbRightModuleUnit.Equals(sender))
                    {
                        m = _rightModule;
                        yAxis = _zedGraph.GraphPane.Y2Axis;
                        line = _rightModuleLine;
                        primary = false;
                        _rightUnit = u;
                    }
                    else
                    {
                        throw new Exception("Unhandled cbUnit selection");
                    }

                    //change the unit selection if necessary
                    int nReadingPrecision = _chassis.RunModulePrecision(runNumber, m.ModuleNumber, u);
                    yAxis.Scale.Format = "F" + nReadingPrecision;


                    //title for graph
                    TextObj title = null;
                    bool mustAdd = false;
                    if (line == null)
                    {
                        line = new LineItem(u.ToString(), null, Color.Gray, SymbolType.None, 2);
                        if (primary)
                        {
                            line.Color = Color.FromArgb(0, 156, 255);
                            line.IsY2Axis = false;
                            if (_leftModuleTitle == null)
                            {
                                // The caption is placed at X 0 (right side: X 1) in X-scale units
                                // and 4 % of the chart height down from its top, left- or
                                // right-aligned to match its side.
                                _leftModuleTitle = new TextObj("", 0, 0.04, CoordType.XScaleYChartFraction, AlignH.Left, AlignV.Center);
                                mustAdd = true;
                            }
                            _leftModuleTitle.FontSpec.StringAlignment = StringAlignment.Near;
                            title = _leftModuleTitle;
                        }
                        else
                        {
                            line.Color = Color.FromArgb(255, 0, 0);
                            line.IsY2Axis = true;
                            if (_rightModuleTitle == null)
                            {
                                _rightModuleTitle = new TextObj("", 1, 0.04, CoordType.XScaleYChartFraction, AlignH.Right, AlignV.Center);
                                mustAdd = true;
                            }
                            _rightModuleTitle.FontSpec.StringAlignment = StringAlignment.Far;
                            title = _rightModuleTitle;
                        }

                        // Each caption takes its curve's colour, bold at size 23, so the unit name
                        // on each side matches its line.
                        title.FontSpec.FontColor = line.Color;
                        title.FontSpec.IsBold = true;
                        title.FontSpec.Size = 23f;
                        title.FontSpec.Border.IsVisible = false;
                    }

                    // The tag records which module the curve shows; _cbModule_SelectedIndexChanged
                    // compares it to detect the same module chosen on both sides.
                    line.Tag = m;


                    if (mustAdd)
                    {
                        _zedGraph.GraphPane.GraphObjList.Add(title);
                    }

                    line.Label.Text = u.ToString();
                    if(primary)
                    {
                        _leftModuleLine = line;
                        _leftModuleTitle.Text = line.Label.Text;
                    }
                    else
                    {
                        _rightModuleLine = line;
                        _rightModuleTitle.Text = line.Label.Text;
                    }

                    // With a new unit, MinMax and the point list are emptied so that UpdateGraph
                    // converts every sample again from the first.
                    m.MinMax.Reset();

                    //delete the old points
                    line.Points = new PointPairList();

                    //Adjust the y-Axis
                    Axis y = ((line.IsY2Axis) ? _zedGraph.GraphPane.Y2Axis : _zedGraph.GraphPane.YAxis);

                    //ensure that the left (bool or single axis) is configured
                    ConfigureYAxis(y, _chassis.RunModuleType(runNumber, m.ModuleNumber));


                    // Matching stays available only while both sides show the same unit; with
                    // matching on, both sides are updated so that both axes share one range.
                    HandleYMatchingEnabling();
                    if (_ckMatchYAxis.Enabled && _ckMatchYAxis.Checked)
                    {
                        m.MinMax.Reset();
                        UpdateGraphAllModules();
                    }
                    else
                    {
                        // Without matching, only this side is replotted.
                        UpdateGraph(m, u, line);
                    }

                    // The axis, its scale and the caption follow the side's check box; the left
                    // axis also takes the major grid when it is shown.
                    if (primary)
                    {
                        if (_ckLeftModule.Enabled && _ckLeftModule.Checked)
                        {
                            yAxis.Scale.IsVisible = true;
                            yAxis.IsVisible = true;
                            yAxis.MajorGrid.IsVisible = true;
                            if (_leftModuleTitle != null)
                            {
                                _leftModuleTitle.IsVisible = true;
                            }
                        }
                        else
                        {
                            yAxis.IsVisible = false;
                            if (_leftModuleTitle != null)
                            {
                                _leftModuleTitle.IsVisible = false;
                            }
                        }
                    }
                    else
                    {
                        if (_ckRightModule.Enabled && _ckRightModule.Checked)
                        {
                            yAxis.Scale.IsVisible = true;
                            yAxis.IsVisible = true;

                            if (_rightModuleTitle != null)
                            {
                                _rightModuleTitle.IsVisible = true;
                            }
                        }
                        else
                        {
                            yAxis.IsVisible = false;
                            if (_rightModuleTitle != null)
                            {
                                _rightModuleTitle.IsVisible = false;
                            }
                        }
                    }

                    _zedGraph.AxisChange();
                    _zedGraph.Invalidate();

                }
            }
            catch (InvalidCastException Ex)
            {
                Trace.TraceError(Ex.Message);
            }
            catch (Exception Ex)
            {
                Trace.TraceError(Ex.Message);
            }
        }

        /// <summary>
        /// Stops polling, leaves the chassis's recording-state events and closes the child dialogs
        /// so that no timer callback, chassis event or dialog outlives the form.
        /// </summary>
        private void DownloadChassisRunsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            _chassis.PropertyChanged -= ChassisPropertyChangeHandler;
            if (_recordDialog != null)
            {
                _recordDialog.Close();
            }
            if (_talviTro != null)
            {
                _talviTro.Close();
            }
            _zedGraph.PointValueEvent -= zedGraph_PointValueEvent;
            _timer.Stop();
            _timer.Elapsed -= _timer_Elapsed;
        }

        #region IDisposable Members

        void IDisposable.Dispose()
        {

        }

        #endregion

        /// <summary>
        /// Keeps the two side check boxes consistent. Checking a side with no module while the
        /// other shows one moves that module over and unchecks the other side. Unchecking a side
        /// while the other is off checks it again, so one curve stays visible, except while
        /// InitGraph runs. Otherwise the side's curve, caption and axis follow the box, after
        /// moving off a module both sides share.
        /// </summary>
        private void _ckModule_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                CheckBox ckchanged = sender as CheckBox;
                ComboBox c1;
                ComboBox c2;
                ComboBox cunit1;
                CheckBox ck2;
                TextObj title1;
                LineItem line1;
                Axis axis1;
                Axis axis2;
                GraphModule m1, m2;

                //assign variables based on whos event got triggered
                if (ckchanged == _ckLeftModule)
                {
                    // The locals mirror left and right, so the code below is written once for
                    // whichever side changed.
                    ck2 = _ckRightModule;
                    c1 = _cbLeftModule;
                    c2 = _cbRightModule;
                    cunit1 = _cbLeftModuleUnit;
                    _ = _cbRightModuleUnit;
                    title1 = _leftModuleTitle;
                    _ = _rightModuleTitle;
                    line1 = _leftModuleLine;
                    _=_rightModuleLine;
                    axis1 = _zedGraph.GraphPane.YAxis;
                    axis2 = _zedGraph.GraphPane.Y2Axis;
                    m1 = _leftModule;
                    m2 = _rightModule;
                }
                else
                {
                    ck2 = _ckLeftModule;
                    c1 = _cbRightModule;
                    c2 = _cbLeftModule;
                    cunit1 = _cbRightModuleUnit;
                    _ = _cbLeftModuleUnit;
                    title1 = _rightModuleTitle;
                    _= _leftModuleTitle;
                    line1 = _rightModuleLine;
                    _ = _leftModuleLine;
                    axis1 = _zedGraph.GraphPane.Y2Axis;
                    axis2 = _zedGraph.GraphPane.YAxis;
                    m1 = _rightModule;
                    m2 = _leftModule;
                }


                //if this component is checked without a module while the other one has one, take over its module
                if (ckchanged.Checked && m1 == null && ck2.Checked && m2 != null)
                {
                    //need to force the module to be module2
                    c1.Items.Clear();
                    // Unchecking the other side re-enters this handler for it; that call sees this
                    // side checked, so it only hides its own curve and axis.
                    m1 = m2;
                    c1.Items.Add(m2);
                    c1.SelectedIndex = 0;
                    ck2.Checked = false;

                    if (title1 != null)
                    {
                        title1.IsVisible = ckchanged.Checked;
                    }
                    if (line1 != null)
                    {
                        line1.IsVisible = ckchanged.Checked;
                        line1.Label.IsVisible = ckchanged.Checked;
                    }
                    if (axis1 != null)
                    {
                        axis1.IsVisible = ckchanged.Checked;
                        axis1.Scale.IsVisible = ckchanged.Checked;
                    }
                }
                //if this component got unchecked while the other one is off, check it again so one stays visible
                else if (ckchanged.Checked == false && (ck2.Enabled == false || ck2.Checked == false) && _bInitGraphRunning == false)
                {
                    // Checking the box again raises this handler once more, and that call takes
                    // the visibility branch.
                    ckchanged.Checked = true;
                }
                else
                {
                    if (ckchanged.Enabled && line1 != null)
                    {
                        // Both sides are checked on the same module: this side takes the run's
                        // first other module, or the other side is unchecked if there is none.
                        if (ckchanged.Enabled && ckchanged.Checked && ck2.Checked && ck2.Enabled && c1!=null && m1 != null && c2 != null && m2 != null && m1.Equals(m2))
                        {
                            //we need to swap the selection to a different module
                            bool bSwapped = false;
                            foreach (GraphModule m in _runGraphTypesList)
                            {
                                if (!m2.Equals(m))
                                {
                                    c1.Items.Clear();
                                    c1.Items.Add(m);
                                    c1.SelectedIndex = 0;
                                    bSwapped = true;
                                    break;
                                }
                            }
                            if (bSwapped == false)
                            {
                                ck2.Checked = false;
                            }
                        }
                        if (m1 != null)
                        {
                            title1.IsVisible = ckchanged.Checked;
                            line1.IsVisible = ckchanged.Checked;
                            line1.Label.IsVisible = ckchanged.Checked;
                            axis1.Scale.IsVisible = ckchanged.Checked;
                            axis1.IsVisible = ckchanged.Checked;
                        }
                        else
                        {
                            title1.IsVisible = false;
                            line1.IsVisible = false;
                            line1.Label.IsVisible = false;
                            axis1.IsVisible = false;
                        }
                    }
                }

                //enable ui stuff based on the above decisions
                c1.Enabled = ckchanged.Checked;
                cunit1.Enabled = ckchanged.Checked;

                // The combos follow the check box, and Y matching is evaluated again because it
                // needs both sides shown.
                HandleYMatchingEnabling();

                //enable grid if needed
                if (ckchanged == _ckLeftModule)
                {
                    // Only one axis draws a major grid: the left one while it shows a module,
                    // otherwise the right. A change on the right moves the grid only when the left
                    // is not showing.
                    if (ckchanged.Enabled && ckchanged.Checked && c1.SelectedItem!=null)
                    {
                        axis1.MajorGrid.IsVisible = true;
                        axis2.MajorGrid.IsVisible = false;
                    }
                    else
                    {
                        axis1.MajorGrid.IsVisible = false;
                        axis2.MajorGrid.IsVisible = true;
                    }
                }
                else if (ckchanged == _ckRightModule)
                {
                    if (ckchanged.Enabled && ckchanged.Checked)
                    {
                        if(_ckLeftModule.Enabled==false || _ckLeftModule.Checked==false || _cbLeftModule.SelectedItem==null)
                        {
                            axis1.MajorGrid.IsVisible = true;
                            axis2.MajorGrid.IsVisible = false;
                        }
                    }
                }

                _zedGraph.AxisChange();
                _zedGraph.Refresh();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// On each layout pass, for example after a resize, sets every run row to the panel's
        /// client width minus one pixel.
        /// </summary>
        private void _runsPanel_Layout(object sender, LayoutEventArgs e)
        {
            for(int i=0; i<_runUIElements.Count; i++)
            {
                _runUIElements[i].Width = _runsPanel.ClientSize.Width-1;
            }
        }

        /// <summary>
        /// Trims ZedGraph's context menu: the items tagged set_default and unzoom are removed, and
        /// undo_all takes the Reset button's caption. Removal happens after the loop because the
        /// item collection cannot change while it is being enumerated.
        /// </summary>
        private void _zedGraph_ContextMenuBuilder(ZedGraphControl sender, System.Windows.Forms.ContextMenuStrip menuStrip, Point mousePt, ZedGraph.ZedGraphControl.ContextMenuObjectState objState)
        {
            try
            {
                List<ToolStripMenuItem> itemsToRemove = new List<ToolStripMenuItem>();
                
                foreach (ToolStripMenuItem t in menuStrip.Items)
                {
                    if (t.Tag is string)
                    {
                        switch((string)t.Tag)
                        {
                            case "set_default":
                            case "unzoom":
                                itemsToRemove.Add(t);
                                break;
                            case "undo_all":
                                t.Text = _btnResetChart.Text;
                                break;
                        }
                    }
                }

                foreach (ToolStripMenuItem t in itemsToRemove)
                {
                    menuStrip.Items.Remove(t);
                }
            }
            catch (Exception)
            {

            }
        }

        
       
        /// <summary>
        /// Stores the chosen time format, relabels the X axis and saves the choice in the settings
        /// as the enum's int value.
        /// </summary>
        private void _cbTimeFormat_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                _dataTimeFormat = (DataTimeFormat)_cbTimeFormat.SelectedItem;
                UpdateXAxis();
                _settings.PropertyValues["DataTimeFormat"].PropertyValue = (int)_dataTimeFormat.Format;
                _settings.Save();
            }
            catch
            {
            }
        }
        

        private void _pnlBelowChart_SizeChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Pads a Y range for display. SwitchTest gets the bounds -0.5 to 1.5. Otherwise both
        /// bounds become whole steps of the precision, widened by two steps on each side; the span
        /// is raised to at least 100 steps, grown by a tenth, rounded up to a multiple of 100 and
        /// centred on the middle. Example: precision 1 and 12.34 to 12.56 give 123 to 125, then 121
        /// to 127, middle 124, span 100, then 110, then 200, so the result is 2.4 to 22.4.
        /// </summary>
        public static void AdjustYMinMax(ref MinMaxPoint minMax, int nReadingPrecision, GarvoNia.Chassis.ChassisnVision.SensorType sensorType, bool bResetMinMax = true)
        {
            if (sensorType == ChassisnVision.SensorType.SwitchTest)
            {
                minMax.Update(-0.5, 1.5);
            }
            else
            {
                double magOfPrecision = (double)Math.Pow(10, nReadingPrecision);
                double precision = 1 / magOfPrecision;

                // The cast truncates toward zero, so -1.27 at precision 1 becomes -12, not -13.
                int min = (int)(minMax.Min * magOfPrecision);
                int max = (int)(minMax.Max * magOfPrecision);
                
                int range = max - min;
                
                //one tick on each side
                min -= 2;
                max += 2;

                int middle = (max + min) / 2;
                range = (max - min);
                if (range < 100)
                {
                    range = 100;
                }
                range += range / 10;
                if ((range % 100) != 0)
                {
                    range += 100 - (range % 100);
                }

                max = middle + (range / 2);
                min = max - range;

                if (bResetMinMax)
                {
                    minMax.Reset();
                }
                minMax.Update(min / magOfPrecision, max / magOfPrecision);
            }
        }
        
        /// <summary>
        /// Refreshes both sides in turn while a run is graphed, each only if its check box is
        /// checked and enabled; the axes are recomputed first and again inside each UpdateGraph
        /// call.
        /// </summary>
        private void UpdateGraphAllModules()
        {
            if (_zedGraph != null && _zedGraph.Tag!=null)
            {
                _zedGraph.AxisChange();
                _zedGraph.Invalidate();
                if (_ckLeftModule.Checked && _ckLeftModule.Enabled)
                {
                    UpdateGraph(_leftModule, _leftUnit, _leftModuleLine);
                }
                if (_ckRightModule.Checked && _ckRightModule.Enabled)
                {
                    UpdateGraph(_rightModule, _rightUnit, _rightModuleLine);
                }
            }
        }

        /// <summary>
        /// Toggling Y matching empties both curves and the zoom, clears the shown modules' ranges
        /// when matching turns on, and replots both sides so the axes are computed afresh. Changes
        /// while the box is disabled are ignored.
        /// </summary>
        private void _ckMatchYAxis_CheckedChanged(object sender, EventArgs e)
        {
            if (_ckMatchYAxis.Enabled)
            {
                //clear out the line points
                if (_leftModuleLine != null)
                {
                    _leftModuleLine.Clear();
                }
                if (_rightModuleLine != null)
                {
                    _rightModuleLine.Clear();
                }
                _zedGraph.GraphPane.ZoomStack.PopAll(_zedGraph.GraphPane);

                if (_ckLeftModule.Checked && _ckLeftModule.Enabled)
                {
                    GraphModule gm = _leftModule;
                    if (_ckMatchYAxis.Checked)
                    {
                        gm.MinMax.Reset();
                    }
                }
                if (_ckRightModule.Checked && _ckRightModule.Enabled)
                {
                    GraphModule gm = _rightModule;
                    if (_ckMatchYAxis.Checked)
                    {
                        gm.MinMax.Reset();
                    }
                }
                UpdateGraphAllModules();
            }
        }

        /// <summary>
        /// Matching is offered only when both sides are shown with units that are equal and agree
        /// in Absolute; in every other case the box is disabled.
        /// </summary>
        private void HandleYMatchingEnabling()
        {
            _ckMatchYAxis.Enabled = false;
            if (_ckLeftModule.Enabled && _ckLeftModule.Checked && _ckRightModule.Enabled && _ckRightModule.Checked && _rightUnit != null && _leftUnit != null)
            {
                _ckMatchYAxis.Enabled = _leftUnit.Equals(_rightUnit) && _leftUnit.Absolute == _rightUnit.Absolute;
            }
        }

        /// <summary>
        /// The module combos normally hold only the selected module. When a list opens, it is
        /// refilled with all of the run's modules and the side's current module is selected again.
        /// </summary>
        private void _cbModule_DropDown(object sender, EventArgs e)
        {
            try
            {
                ComboBox c = sender as ComboBox;
                c.SuspendLayout();

                ComboBox cOpposite = (c == _cbLeftModule) ? _cbRightModule : _cbLeftModule;
                GraphModule o = (c == _cbLeftModule) ? _leftModule : _rightModule;
                c.Items.Clear();
                for (int i = 0; i < _runGraphTypesList.Count; i++)
                {
                    c.Items.Add(_runGraphTypesList[i]);
                }
                c.SelectedItem = o;
                c.ResumeLayout();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes a newly selected module for one side. If the other side's curve already shows that
        /// module, the sides swap modules and units: with left Lower in unit A and right Upper in
        /// unit B, choosing Upper on the left leaves Upper in B on the left and Lower in A on the
        /// right. Otherwise the side's unit list is reloaded, keeping the current unit or taking
        /// the run's default.
        /// </summary>
        private void _cbModule_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                ComboBox cbModule = sender as ComboBox;
                GraphModule module = cbModule.SelectedItem as GraphModule;
                bool bSwapped = false;

                ComboBox cbUnit;
                if (cbModule == _cbLeftModule)
                {
                    _leftModule = module;
                    cbUnit = _cbLeftModuleUnit;

                    if (_leftModuleLine != null)
                    {
                        if (_rightModuleLine != null)
                        {
                            if (_rightModuleLine.Tag != null)
                            {
                                if((_rightModuleLine.Tag as GraphModule).Equals(module))
                                {
                                    // Swapping sets the other combo, whose handler re-enters here;
                                    // _bAlreadyInSwap makes that nested call only record its
                                    // module, with no second swap and no unit reload. Selections
                                    // made by InitGraph never swap.
                                    if (!_bAlreadyInSwap && !_bInitGraphRunning)
                                    {//if that's the case, let's just swap the modules
                                        _bAlreadyInSwap = true;
                                        bSwapped = true;
                                        GraphModule gm = _leftModuleLine.Tag as GraphModule;
                                        if (gm != null)
                                        {
                                            Unit u = _leftUnit;
                                            Unit u1 = _rightUnit;
                                            _cbRightModule.Items.Clear();
                                            _cbRightModule.Items.Add(gm);
                                            _rightModuleLine.Tag = gm;
                                            _cbRightModule.SelectedIndex = 0;

                                            // Each side gets the unit list of its new module. The
                                            // units then cross over: the old right unit goes left
                                            // and the old left unit goes right, with each module's
                                            // default unit when a side had none.
                                            int runNumber = 0;
                                            if (_zedGraph.Tag != null)
                                            {
                                                runNumber = (int)_zedGraph.Tag;
                                            }

                                            List<Unit> modelAvailableUnits = _chassis.RunAvailableUnits(runNumber, module.ModuleNumber);
                                            List<Unit> gmAvailableUnits = _chassis.RunAvailableUnits(runNumber, gm.ModuleNumber);

                                            _cbLeftModuleUnit.DataSource = modelAvailableUnits;
                                            _cbRightModuleUnit.DataSource = gmAvailableUnits;

                                            if (u == null)
                                            {
                                                u = _chassis.RunDefaultUnit((int)_zedGraph.Tag, gm.ModuleNumber);
                                            }
                                            if (u1 == null)
                                            {
                                                u1 = _chassis.RunDefaultUnit((int)_zedGraph.Tag, module.ModuleNumber);
                                            }
                                            _cbLeftModuleUnit.SelectedItem = new Unit(u1);
                                            _cbRightModuleUnit.SelectedItem = new Unit(u);
                                        }
                                        else
                                        {
                                            bSwapped = false;
                                        }
                                        _bAlreadyInSwap = false;
                                    }
                                }
                            }
                        }
                        _leftModuleLine.Tag = module;
                    }
                    
                }
                else
                {
                    _rightModule = module;
                    cbUnit = _cbRightModuleUnit;

                    if (_rightModuleLine != null)
                    {
                        if (_leftModuleLine != null)
                        {
                            if (_leftModuleLine.Tag != null)
                            {
                                if ((_leftModuleLine.Tag as GraphModule).Equals(module))
                                {
                                    if (!_bAlreadyInSwap && !_bInitGraphRunning)
                                    {//if that's the case, let's just swap the modules
                                        _bAlreadyInSwap = true;
                                        bSwapped = true;
                                        GraphModule gm = _rightModuleLine.Tag as GraphModule;
                                        if (gm != null)
                                        {
                                            Unit u = _leftUnit;
                                            Unit u1 = _rightUnit;
                                            _cbLeftModule.Items.Clear();
                                            _cbLeftModule.Items.Add(gm);
                                            _leftModuleLine.Tag = gm;
                                            _cbLeftModule.SelectedIndex = 0;

                                            int runNumber = (int)_zedGraph.Tag;
                                            
                                            List<Unit> availableModelUnits =_chassis.RunAvailableUnits(runNumber, gm.ModuleNumber);
                                            List<Unit> availableGmUnits = _chassis.RunAvailableUnits(runNumber, module.ModuleNumber);

                                            _cbLeftModuleUnit.DataSource = availableModelUnits;
                                            _cbRightModuleUnit.DataSource = availableGmUnits;

                                            if (u == null)
                                            {
                                                u = _chassis.RunDefaultUnit(runNumber, gm.ModuleNumber);
                                            }
                                            if (u1 == null)
                                            {
                                                u1 = _chassis.RunDefaultUnit(runNumber, module.ModuleNumber);
                                            }
                                            _cbLeftModuleUnit.SelectedItem = new Unit(u1);
                                            _cbRightModuleUnit.SelectedItem = new Unit(u);
                                        }
                                        else
                                        {
                                            bSwapped = false;
                                        }
                                        _bAlreadyInSwap = false;
                                    }
                                }
                            }
                        }
                        _rightModuleLine.Tag = module;
                    }
                }

                // Unit reload after a plain selection; u is read before DataSource is replaced,
                // because the new list changes the selection.
                if (_bAlreadyInSwap == false && bSwapped == false)
                {
                    Unit u = cbUnit.SelectedItem as Unit;
                    int runNumber = (int)_zedGraph.Tag;

                    List<Unit> availableUnits = _chassis.RunAvailableUnits(runNumber, module.ModuleNumber);
                    cbUnit.DataSource = availableUnits;
                    if (u == null)
                    {
                        u = _chassis.RunDefaultUnit(runNumber, module.ModuleNumber);
                    }
                    cbUnit.SelectedItem = new Unit(u);
                }


            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Polling runs only while the form is visible.
        /// </summary>
        private void DownloadChassisRunsForm_VisibleChanged(object sender, EventArgs e)
        {
            _timer.Enabled = Visible;
        }

        /// <summary>
        /// Switching BARO export on loads the unit list of the run's barometric module, taken from
        /// the box's Tag, and selects its default unit; switching it off unbinds and disables the
        /// list. btnExport_Click reads the BARO unit from this combo.
        /// </summary>
        private void _ckExportBARO_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                if(_ckExportBARO.Checked)
                {
                    GraphModule m = _ckExportBARO.Tag as GraphModule;
                    _cbBaroUnits.Enabled = true;
                    _cbBaroUnits.DataSource = _chassis.RunAvailableUnits((int)_zedGraph.Tag, m.ModuleNumber);
                    _cbBaroUnits.SelectedItem = new Unit(_chassis.RunDefaultUnit((int)_zedGraph.Tag, m.ModuleNumber));
                }
                else
                {
                    _cbBaroUnits.DataSource = null;
                    _cbBaroUnits.Enabled = false;
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Whether panel1_MouseMove has shown the record tooltip, so it is shown once per hover and
        /// hidden once when the pointer leaves.
        /// </summary>
        bool _isRecordTooltipShowing = false;

        /// <summary>
        /// A disabled button receives no mouse events, so the parent panel tracks the pointer. Over
        /// the disabled record button it shows the tooltip at the button's centre for 10 s;
        /// anywhere else it hides the tooltip.
        /// </summary>
        private void panel1_MouseMove(object sender, MouseEventArgs e)
        {
            var mouseInWhatChildControl = panel1.GetChildAtPoint(e.Location);

            if (mouseInWhatChildControl != null && mouseInWhatChildControl.Name == _btnToggleRecord.Name && !_btnToggleRecord.Enabled)
            {
                if (!_isRecordTooltipShowing)
                {
                    _isRecordTooltipShowing = true;
                    var text = _tooltipRecord.GetToolTip(_btnToggleRecord);
                    var durationMilliseconds = 10000;
                    _tooltipRecord.Show(text, _btnToggleRecord, _btnToggleRecord.Width / 2, _btnToggleRecord.Height / 2, durationMilliseconds);
                }
            }
            else if (_isRecordTooltipShowing)
            {
                _tooltipRecord.Hide(_btnToggleRecord);
                _isRecordTooltipShowing = false;
            }
        }

        private void _runsPanel_MouseMove(object sender, MouseEventArgs e)
        {
            // Hide the tooltip if the user moves their mouse over the run download list
            if (_isRecordTooltipShowing)
            {
                _tooltipRecord.Hide(_btnToggleRecord);
                _isRecordTooltipShowing = false;
            }
        }

        /// <summary>
        /// Starts or stops recording, choosing which by the button's caption. The button is
        /// disabled during the request. After an error it is enabled again at once; after success
        /// it stays disabled until ChassisPropertyChangeHandler sees IsRecording change. The
        /// current recording status is read first, and errors are reported through
        /// DisplayRecordingErrorMessage.
        /// </summary>
        private void _btnToggleRecord_Click(object sender, EventArgs e)
        {
            _btnToggleRecord.Enabled = false;
            try
            {
                var requestingStart = _btnToggleRecord.Text == Properties.Resources.btnContentRecord;

                var statusReply = _chassis.GetRecordingStatus();
                
                // A stop is requested but the status has none of recording, ok, memory full or
                // replace batteries: nothing is sent and the error is reported.
                if (requestingStart == false && statusReply.HasFlag(ChassisnVision.RecordRequestResult.recording) == false
                                             && statusReply.HasFlag(ChassisnVision.RecordRequestResult.ok) == false
                                             && statusReply.HasFlag(ChassisnVision.RecordRequestResult.memory_full) == false
                                             && statusReply.HasFlag(ChassisnVision.RecordRequestResult.replace_batteries) == false)
                {
                    DisplayRecordingErrorMessage(requestingStart, statusReply);
                    _btnToggleRecord.Enabled = true;
                }
                else if (requestingStart && statusReply.HasFlag(ChassisnVision.RecordRequestResult.recording) && statusReply.HasFlag(ChassisnVision.RecordRequestResult.ok) == false)
                {
                    // A start is requested while the status says recording without ok: this is
                    // reported instead of sent.
                    DisplayRecordingErrorMessage(requestingStart, statusReply);
                    _btnToggleRecord.Enabled = true;
                }
                else if (_chassis.IsScreenLocked || (statusReply.HasFlag(ChassisnVision.RecordRequestResult.recording) == false && (bool)_chassis.PropBag.GetLastWrittenValue("PROPKEY_RUNTAGS_ENABLED") == true))
                {
                    // With a locked screen, or with the chassis not recording and run tags
                    // enabled, the request goes through the modal record dialog, and its Reply is
                    // checked afterwards.
                    _recordDialog = new RecordDialog(_chassis);
                    // Lets the WPF dialog receive keyboard input when it is opened from this
                    // Windows Forms code.
                    ElementHost.EnableModelessKeyboardInterop(_recordDialog);
                    _recordDialog.ShowDialog();
                    
                    if (!_recordDialog.IsRecordingStarted)
                    {
                        _btnToggleRecord.Enabled = true;
                    }

                    if (_recordDialog.Reply != null && _recordDialog.Reply.HasValue)
                    {
                        if (!_recordDialog.Reply.Value.HasFlag(ChassisnVision.RecordRequestResult.ok))
                        {
                            DisplayRecordingErrorMessage(requestingStart, _recordDialog.Reply.Value);
                            _btnToggleRecord.Enabled = true;
                        }
                    }
                    
                }
                else
                {
                    ChassisnVision.RecordRequestResult result;
                    if (requestingStart)
                    {
                        // Direct request; any reply without ok is reported and the button enabled
                        // again.
                        result = _chassis.StartRecording(null);
                    }
                    else
                    {
                        result = _chassis.StopRecording();
                    }
                    
                    if (!result.HasFlag(ChassisnVision.RecordRequestResult.ok))
                    {
                        DisplayRecordingErrorMessage(requestingStart, result);
                        _btnToggleRecord.Enabled = true;
                    }
                }
            }
            catch
            {
                _btnToggleRecord.Enabled = true;
            }
            finally
            {
                // The caption is refreshed on every path so that it matches IsRecording.
                SetRecordButton();
            }
        }

        /// <summary>
        /// Builds the action text followed by the first matching reason, checked in this order:
        /// invalid result, already recording on start, not recording on stop, erasing, complete
        /// operation, please wait, memory full, replace batteries. A reply that matches none of
        /// them shows nothing. For example, a start reply carrying both please_wait and memory_full
        /// reports please wait.
        /// </summary>
        private void DisplayRecordingErrorMessage(bool recordingRequestion, ChassisnVision.RecordRequestResult reply)
        {
            string recordingErrorTitle = Properties.Resources.RecordingErrorTitle;

            var actionText = recordingRequestion? Properties.Resources.StartRecordingErrorMsg : Properties.Resources.StopRecordingErrorMsg;

            var recordingErrorMessage = actionText + "\n\n";

            if (reply.HasFlag(ChassisnVision.RecordRequestResult.invalid_result))
            {
                recordingErrorMessage += Properties.Resources.RecordingErrorMessageUnknown;
            }
            else if (reply.HasFlag(ChassisnVision.RecordRequestResult.recording) && recordingRequestion)
            {
                recordingErrorMessage += Properties.Resources.RecordingErrorRecording;
            }
            else if (!reply.HasFlag(ChassisnVision.RecordRequestResult.recording) && !recordingRequestion)
            {
                recordingErrorMessage += Properties.Resources.RecordingErrorNotRecording;
            }
            else if (reply.HasFlag(ChassisnVision.RecordRequestResult.erasing_in_progress))
            {
                recordingErrorMessage += Properties.Resources.RecordingErrorErasingInProgress;
            }
            else if (reply.HasFlag(ChassisnVision.RecordRequestResult.complete_operation))
            {
                recordingErrorMessage += Properties.Resources.RecordingErrorCompleteOperation;
            }
            else if (reply.HasFlag(ChassisnVision.RecordRequestResult.please_wait))
            {
                recordingErrorMessage += Properties.Resources.RecordingErrorPleaseWait;
            }
            else if (reply.HasFlag(ChassisnVision.RecordRequestResult.memory_full))
            {
                recordingErrorMessage += Properties.Resources.RecordingErrorMemoryFull;
            }
            else if (reply.HasFlag(ChassisnVision.RecordRequestResult.replace_batteries))
            {
                recordingErrorMessage += Properties.Resources.RecordingErrorMessageReplaceBatteries;
            }
            else
            {
                return;
            }

            TalviTro.Show(ref _talviTro, recordingErrorMessage, recordingErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// One plotted module of the current run: its kind, its position, its index among the run's
        /// modules and the Y range plotted so far. Equality and hashing use only kind and position,
        /// so modules from different runs match when the selection is carried over, while
        /// ModuleNumber selects this run's samples.
        /// </summary>
        public class GraphModule
        {
            private Module _type;
            private int _position;
            private int _moduleNumber;
            /// <summary>
            /// Range of the values plotted for this module in the current unit; UpdateGraph feeds
            /// it and AdjustYMinMax pads a copy of it for the axis.
            /// </summary>
            public MinMaxPoint MinMax = new MinMaxPoint();
            private string _model = string.Empty;

            public GraphModule(Module type, string strModel, int position, int moduleNumber)
            {
                _type = type;
                _position = position;
                _moduleNumber = moduleNumber;
            }

            public string Model
            {
                get
                {
                    return _model;
                }
            }

            public Module Type
            {
                get
                {
                    return _type;
                }
            }

            public int Position
            {
                get
                {
                    return _position;
                }
            }

            public int ModuleNumber
            {
                get
                {
                    return _moduleNumber;
                }
            }

            /// <summary>
            /// Compares Type and Position only, ignoring ModuleNumber, model and MinMax; a null or
            /// non-GraphModule argument gives false.
            /// </summary>
            public override bool Equals(object obj)
            {
                bool bEqual = false;
                try
                {
                    GraphModule other = obj as GraphModule;
                    if (other != null)
                    {
                        bEqual = other.Position == Position && other.Type == Type;
                    }
                }
                catch (Exception)
                {
                }
                return bEqual;
            }

            public override int GetHashCode()
            {
                // Combines the same two fields that Equals uses, so equal modules share a hash
                // code.
                return _position.GetHashCode() ^ _type.GetHashCode();
            }

            /// <summary>
            /// Caption shown in the module combos: the localized name of the kind, with Average
            /// prefixed by Lower or Upper for positions 1 and 2, and the model appended after a
            /// dash when it is not empty.
            /// </summary>
            public override string ToString()
            {
                string retVal = string.Empty;
                switch (_type)
                {
                    case Module.Lower:
                        retVal = Properties.Resources.Lower;
                        break;
                    case Module.Upper:
                        retVal = Properties.Resources.Upper;
                        break;
                    case Module.BARO:
                        retVal = Properties.Resources.BARO;
                        break;
                    case Module.Average:
                        if (_position == 1)
                        {
                            retVal = Properties.Resources.Lower + " " + Properties.Resources.Average;
                        }
                        else if (_position == 2)
                        {
                            retVal = Properties.Resources.Upper + " " + Properties.Resources.Average;
                        }
                        else
                        {
                            retVal = Properties.Resources.Average;
                        }
                        break;
                    case Module.Differential:
                        retVal = Properties.Resources.Differential;
                        break;
                    case Module.Unknown:
                    default:
                        retVal = "???";
                        break;
                }
                if (_model != string.Empty)
                {
                    retVal = retVal + " - " + _model;
                }
                return retVal;
            }

            /// <summary>
            /// Kinds with explicit values 0 to 5; ToString prints Unknown, like any unlisted value,
            /// as ???.
            /// </summary>
            public enum Module
            {
                Unknown = 0,
                Lower = 1,
                Upper = 2,
                BARO = 3,
                Average = 4,
                Differential = 5
            }
        }
    }
}
