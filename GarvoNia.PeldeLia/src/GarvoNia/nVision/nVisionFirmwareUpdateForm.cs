/*
 * Shows a firmware-update screen for an nVision chassis and its Upper, Lower and BARO modules, one
 * bordered panel per device, where the user ticks the devices to flash and, when the setting
 * allows it, picks a firmware version from a list. The constructor stores each device object in
 * its panel's Tag and subscribes to settings, firmware-manager and chassis progress events.
 * UpdateUI then fills descriptions, version lists and check states, and every checkbox or combo
 * change adds or removes a FirmwareFileInfo in the chassis's firmware queue. Progress events from
 * the chassis then drive per-device and total progress bars, and Success or Failed disconnects the
 * chassis and returns to the gauge selection screen. A dispatcher timer pings the chassis every
 * 750 ms while no update is running, and FormClosing stops it and detaches every handler the
 * constructor attached.
 */
using System;
using System.Windows.Forms;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.PeldeLia;
using GarvoNia.PeldeLia.Properties;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using GarvoNia.Modules;
using GarvoNia.Modules.nVisionModules;
using NLog;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Forms.CheckBox;
using CommandManager = System.Windows.Input.CommandManager;
using ComboBox = System.Windows.Forms.ComboBox;
using DataFormats = System.Windows.DataFormats;
using Label = System.Windows.Forms.Label;
using Panel = System.Windows.Forms.Panel;
using PictureBox = System.Windows.Forms.PictureBox;
using ProgressBar = System.Windows.Forms.ProgressBar;
using Size = System.Drawing.Size;
using TextBox = System.Windows.Forms.TextBox;
using Timer = System.Windows.Threading.DispatcherTimer;
using static GarvoNia.Chassis.Common.Util.FirmwareManager;

namespace GarvoNia.nVision
{
    public partial class nVisionFirmwareUpdateForm : Form
    {
        private readonly Logger                _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Local copy of Settings.Default.AllowAllFirmwareUpdates; UpdateUI and UpdateModulePanel
        /// read it to decide whether the version combo is shown, and Default_PropertyChanged
        /// compares against it so the panels are rebuilt only when the setting really changes.
        /// </summary>
        private          bool                  _AllowAllFirmwareUpdates;
        /// <summary>
        /// Set to null in FormClosing; Default_PropertyChanged and the Validating handler test for
        /// null before using it.
        /// </summary>
        private          ChassisnVision        _chassis;
        private          MainWindow            _mainWindow;
        /// <summary>
        /// A WPF DispatcherTimer (see the alias), so Tick runs on the dispatcher thread that
        /// created it rather than on a pool thread.
        /// </summary>
        private          Timer                 _timerChassisPing;
        /// <summary>
        /// Cached delegate used to re-enter FirmwareManager_FirmwareChanged on the UI thread
        /// through Invoke; it is created lazily on the first call from another thread and then
        /// reused.
        /// </summary>
        private          FirmwareUpdateChanged FirmwareUpdateDelegate;

        /// <summary>
        /// Same pattern as FirmwareUpdateDelegate, for marshalling chassis progress events onto the
        /// UI thread.
        /// </summary>
        private FirmwareUpdateProgress FirmwareUpdateProgressDelegate;

        private delegate void FirmwareUpdateChanged(object sender, FirmwareEventArgs e);

        private delegate void FirmwareUpdateProgress(FirmwareUpdateEventArgs e);

        /// <summary>
        /// The constructor needs the chassis before InitializeComponent only to switch off its
        /// monitoring; from then on this form's own timer pings the chassis.
        /// </summary>
        public nVisionFirmwareUpdateForm(ChassisnVision chassis)
        {
            _chassis = chassis;
            _chassis.MonitorChassis = false;
            FormClosing += nVisionFirmwareUpdateForm_FormClosing;

            // Must run before the Tag assignments below, because the panels are created here.
            InitializeComponent();

            // Ticks every 750 ms from construction onward; Starting, NeedsReset and Success stop
            // it while flashing.
            _timerChassisPing = new Timer();
            _timerChassisPing.Interval = TimeSpan.FromMilliseconds(750);
            _timerChassisPing.Tick += _timerChassisPing_Tick;
            _timerChassisPing.IsEnabled = true;

            // The WPF application's main window, used for its FirmwareManager, its AppMode and to
            // leave the screen once an update finishes.
            _mainWindow = Application.Current.MainWindow as MainWindow;

            // These three subscriptions are undone one by one in FormClosing; any new subscription
            // added here needs a matching removal there.
            Settings.Default.PropertyChanged += Default_PropertyChanged;
            _mainWindow.FirmwareManager.FirmwareChanged += FirmwareManager_FirmwareChanged;
            _chassis.FirmwareUpdateProgress += _chassis_FirmwareUpdateProgress;

            try
            {
                // Each panel's Tag holds the device it shows: the chassis itself for the chassis
                // panel and a ModulenVision for the others. UpdatePanelBackColor tells them apart
                // by type, so these objects must stay in the Tags.
                _panelChassis.Tag = _chassis;
                _panelUpper.Tag = _chassis.GetModule(ModulenVision.ModulePosition.Upper);
                _panelLower.Tag = _chassis.GetModule(ModulenVision.ModulePosition.Lower);
                _panelBARO.Tag = _chassis.GetModule(ModulenVision.ModulePosition.BARO);

                // GetModule returned no BARO module, so the whole BARO panel is hidden and the
                // FlowLayoutPanel closes the gap.
                if (_panelBARO.Tag == null)
                {
                    _panelBARO.Visible = false;
                }
            }
            catch (Exception)
            {
            }
        }

        #region Private Methods

        /// <summary>
        /// The timer is stopped first so no tick runs after _chassis is cleared; the handlers are
        /// detached so the settings object, firmware manager and chassis stop calling into a closed
        /// form.
        /// </summary>
        private void nVisionFirmwareUpdateForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            _timerChassisPing.IsEnabled = false;
            Settings.Default.PropertyChanged -= Default_PropertyChanged;
            _mainWindow.FirmwareManager.FirmwareChanged -= FirmwareManager_FirmwareChanged;
            _chassis.FirmwareUpdateProgress -= _chassis_FirmwareUpdateProgress;
            _chassis                        = null;
        }

        /// <summary>
        /// Settings changes are ignored while the chassis is flashing, so the combos and check
        /// states are not rebuilt in the middle of an update; only a real change of
        /// AllowAllFirmwareUpdates triggers UpdateUI.
        /// </summary>
        private void Default_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_chassis != null && _chassis.State != ChassisBase.ChassisState.UpdatingFirmware)
            {
                if (e.PropertyName == "AllowAllFirmwareUpdates")
                {
                    if (_AllowAllFirmwareUpdates != Settings.Default.AllowAllFirmwareUpdates)
                    {
                        _AllowAllFirmwareUpdates = Settings.Default.AllowAllFirmwareUpdates;
                        UpdateUI();
                    }
                }
            }
        }

        private void FirmwareUpdateForm_Load(object sender, EventArgs e)
        {
            // Read before UpdateUI, which uses this field to decide combo visibility.
            _AllowAllFirmwareUpdates = Settings.Default.AllowAllFirmwareUpdates;
            _lblInstructions.Text    = string.Format(Resources.FirmwareUpdateInstructionsFormat, "Update Gauge");
            _progressChassis.Visible = false;
            _progressUpper.Visible   = false;
            _progressLower.Visible = false;
            _progressTotal.Visible   = false;
            // UpdateUI sets each checkbox from UpdateAvailable, but an assignment that does not
            // change the value raises no CheckedChanged event.
            UpdateUI();

            // Calling the handler directly, with null event arguments, makes the firmware queue,
            // combo enablement and panel colours match the initial check state of every visible
            // checkbox, whether or not UpdateUI raised the event.
            if (_ckChassis.Visible)
                _ckCheckedChanged(_ckChassis, null);
            if (_ckUpper.Visible)
                _ckCheckedChanged(_ckUpper, null);
            if (_ckLower.Visible)
                _ckCheckedChanged(_ckLower, null);
            if (_ckBARO.Visible)
                _ckCheckedChanged(_ckBARO, null);
            // A corrupt nVision chosen for recovery is flashed once its firmware is queued.
            if (_mainWindow.AppMode == AppMode.Recovering)
                _chassis.UpdateFirmware();
        }

        /// <summary>
        /// Rebuilds the chassis panel here and hands each module panel to UpdateModulePanel; it
        /// runs at load, on a settings change and whenever a firmware file is added to or removed
        /// from the manager.
        /// </summary>
        private void UpdateUI()
        {
            _pbChassis.Image = _chassis.Image;
            var model = "nVision";

            // Model codes other than the two listed keep the default text "nVision"; for example
            // "NL" shows as "nVision Lab Reference".
            switch (_chassis.Model)
            {
                case "NV":
                    model = "nVision";

                    break;

                case "NL":
                    model = "nVision Lab Reference";

                    break;
            }

            _lblChassisDescription.Text = string.Format("Chassis:\n{0}\nSN:{1}\n{2}", model, _chassis.SerialNumber,
                                                        _chassis.FirmwareVersion);

            _cbChassis.Items.Clear();
            var listChassis = _mainWindow.FirmwareManager.GetFirmwareList(_chassis.ProductID);
            // The combo is shown only when there is a real choice (more than one file and the
            // setting on); otherwise the bordered label shows the single version instead.
            _cbChassis.Visible = listChassis.Count > 1 && _AllowAllFirmwareUpdates;
            _lblChassisAvailable.Visible = !_cbChassis.Visible;

            // With no firmware files at all a "None" placeholder is selected and the whole chassis
            // panel is disabled, so its checkbox cannot be toggled by clicks.
            if (listChassis.Count == 0)
            {
                _cbChassis.Items.Add("None");
                _cbChassis.SelectedIndex = 0;
                _ckChassis.Checked = false;
                _panelChassis.Enabled = false;
            }
            else
            {
                // Walks the list from its last entry to its first, so the last entry becomes item
                // 0 and is selected. For a list [A, B, C] with the setting on the combo holds C,
                // B, A; with it off the loop stops after C, so only C is offered.
                for (var i = listChassis.Count - 1; i >= 0; i--)
                {
                    // Module number 0 marks the chassis; it matches RemoveFirmware(0) and the
                    // ModuleNumber 0 case of the progress handler. This is set on the list's own
                    // entries, whereas module panels wrap each entry in a new FirmwareFileInfo.
                    listChassis[i].ModuleNumber = 0;
                    _cbChassis.Items.Add(listChassis[i]);

                    if (!Settings.Default.AllowAllFirmwareUpdates)
                        break;
                }

                _cbChassis.SelectedIndex = 0;
            }

            // The chassis is pre-ticked when the manager reports a newer firmware than its current
            // major.minor version.
            _ckChassis.Checked = _mainWindow.FirmwareManager.UpdateAvailable(_chassis.ProductID,
                                                                             _chassis.FirmwareVersionMajor,
                                                                             _chassis.FirmwareVersionMinor);

            UpdateModulePanel(_chassis.GetModule(ModulenVision.ModulePosition.Upper), _panelUpper);
            UpdateModulePanel(_chassis.GetModule(ModulenVision.ModulePosition.Lower), _panelLower);
            UpdateModulePanel(_chassis.GetModule(ModulenVision.ModulePosition.BARO), _panelBARO);
        }

        /// <summary>
        /// Finds the panel's child controls by Tag string and exact type through GetPanelControl,
        /// so the Designer tags "checkbox", "firmware", "picture", "description" and "status" must
        /// not change. The combo and the available-version label share the tag "firmware" and are
        /// told apart only by type.
        /// </summary>
        private void UpdateModulePanel(ModulenVision module, Panel panel)
        {
            try
            {
                var    ckFirmware     = (CheckBox)GetPanelControl(panel, "checkbox", typeof(CheckBox));
                var    cbFirmware     = (ComboBox)GetPanelControl(panel, "firmware", typeof(ComboBox));
                var    lblAvailableFW = (Label)GetPanelControl(panel, "firmware",    typeof(Label));
                var    picture        = (PictureBox)GetPanelControl(panel, "picture", typeof(PictureBox));
                var    lblDescription = (Label)GetPanelControl(panel, "description", typeof(Label));
                var    lblStatus      = (Label)GetPanelControl(panel, "status",       typeof(Label));
                // Stays "Unknown" when module is null, giving the description "Unknown\nEmpty".
                string posString      = "Unknown";

                if (module != null)
                {
                    switch (module.Position)
                    {
                        case ModulenVision.ModulePosition.Upper:
                            posString = "Upper Module:";

                            break;

                        case ModulenVision.ModulePosition.Lower:
                            posString = "Lower Module:";

                            break;

                        case ModulenVision.ModulePosition.BARO:
                            // The BARO panel gets no position prefix, so its description starts
                            // with an empty line.
                            posString = "";

                            break;
                    }

                    picture.Image = module.Image;

                    // An empty slot shows only the position and model, with no serial number or
                    // firmware line.
                    if (module.Type != ModuleBase.ModuleTypes.Empty)
                    {
                        lblDescription.Text = string.Format("{0}\n{1}\nSN: {2}\n{3}", posString, module.Model,
                                                            module.SerialNumber, module.FirmwareVersion);
                    }
                    else
                    {
                        lblDescription.Text = string.Format("{0}\n{1}", posString, module.Model);
                    }

                    cbFirmware.Items.Clear();
                    var list = _mainWindow.FirmwareManager.GetFirmwareList(module.ProductID);
                    // Same rule as for the chassis: a combo only with more than one file and the
                    // setting on, otherwise the label.
                    cbFirmware.Visible = list.Count > 1 && _AllowAllFirmwareUpdates;
                    lblAvailableFW.Visible = !cbFirmware.Visible;

                    if (list.Count == 0)
                    {
                        cbFirmware.Items.Add("None");
                        cbFirmware.SelectedIndex = 0;
                        panel.Enabled            = false;
                    }
                    else
                    {
                        // Same newest-first order as the chassis list, with only the last entry
                        // kept when the setting is off.
                        for (var i = list.Count - 1; i >= 0; i--)
                        {
                            var fwInfo = new FirmwareFileInfo(list[i]);
                            // Ties the queued file to the module's slot, which is the number the
                            // chassis reports back in progress events.
                            fwInfo.ModuleNumber       = module.SlotNumber;
                            fwInfo.ModuleSerialNumber = module.SerialNumber;
                            cbFirmware.Items.Add(fwInfo);

                            if (!Settings.Default.AllowAllFirmwareUpdates)
                                break;
                        }

                        cbFirmware.SelectedIndex = 0;
                    }

                    // Assigning Checked raises CheckedChanged only if the value changes;
                    // FirmwareUpdateForm_Load calls the handler directly to cover the other case.
                    ckFirmware.Checked = _mainWindow.FirmwareManager.UpdateAvailable(module.ProductID,
                                                                                  module.FirmwareVersionMajor,
                                                                                  module.FirmwareVersionMinor);
                }
                else
                {
                    // No module object: the checkbox and status label are hidden and the combo
                    // disabled, so the panel cannot take part in an update.
                    picture.Image      = null;
                    lblDescription.Text = string.Format("{0}\nEmpty", posString);
                    ckFirmware.Checked  = false;
                    ckFirmware.Enabled  = false;
                    ckFirmware.Visible  = false;
                    lblStatus.Visible = false;
                    cbFirmware.Enabled  = false;
                }
            }
            catch (NullReferenceException ex)
            {
                // Any failure here, such as a panel missing one of the tagged controls so that a
                // cast result is null, is logged at Debug level and the rest of the panel is left
                // as it was.
                _log.Debug(string.Format("EXCEPTION: Updating module panel threw exception: {0}, Message: {1} ",
                                         ex.GetType(), ex.Message));
            }
            catch (Exception ex)
            {
                _log.Debug(string.Format("EXCEPTION: Updating module panel threw exception: {0}, Message: {1} ",
                                         ex.GetType(), ex.Message));
            }
        }

        /// <summary>
        /// Shared by all four checkboxes; it colours the panel, enables the version combo only
        /// while ticked, and keeps the chassis firmware queue in step with the tick.
        /// </summary>
        private void _ckCheckedChanged(object sender, EventArgs e)
        {
            if (sender is CheckBox)
            {
                var ck = (CheckBox)sender;

                if (ck.Checked)
                {
                    ck.Parent.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
                }
                else
                {
                    // This colour is temporary: UpdatePanelBackColor, called in each branch below,
                    // sets the panel's final colour.
                    ck.Parent.BackColor = Parent.BackColor;
                }

                if (ck == _ckChassis)
                {
                    _cbChassis.Enabled = ck.Checked;
                    UpdatePanelBackColor(_panelChassis, _lblChassisStatus);

                    // A disabled checkbox never adds firmware, even when ticked; both unticking
                    // and a disabled tick remove that device's entry.
                    if (ck.Checked && ck.Enabled)
                    {
                        _chassis.AddFirmware((FirmwareFileInfo)_cbChassis.SelectedItem);
                    }
                    else
                    {
                        // Removal uses fixed numbers: 0 chassis, 1 lower, 2 upper, 3 BARO, the
                        // same numbering the progress handler switches on.
                        _chassis.RemoveFirmware(0);
                    }
                }
                else if (ck == _ckUpper)
                {
                    _cbUpper.Enabled = ck.Checked;
                    UpdatePanelBackColor(_panelUpper, _lblUpperStatus);

                    if (ck.Checked && ck.Enabled)
                    {
                        _chassis.AddFirmware((FirmwareFileInfo)_cbUpper.SelectedItem);
                    }
                    else
                    {
                        _chassis.RemoveFirmware(2);
                    }
                }
                else if (ck == _ckLower)
                {
                    _cbLower.Enabled = ck.Checked;
                    UpdatePanelBackColor(_panelLower, _lblLowerStatus);

                    if (ck.Checked && ck.Enabled)
                    {
                        _chassis.AddFirmware((FirmwareFileInfo)_cbLower.SelectedItem);
                    }
                    else
                    {
                        _chassis.RemoveFirmware(1);
                    }
                }
                else if (ck == _ckBARO)
                {
                    _cbBARO.Enabled = ck.Checked;
                    UpdatePanelBackColor(_panelBARO, _lblBAROStatus);

                    if (ck.Checked && ck.Enabled)
                    {
                        _chassis.AddFirmware((FirmwareFileInfo)_cbBARO.SelectedItem);
                    }
                    else
                    {
                        _chassis.RemoveFirmware(3);
                    }
                }

                // Asks WPF to re-evaluate the CanExecute state of its commands now that the queue
                // has changed.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Keeps the four panels as wide as the main flow panel minus the chassis panel's left
        /// offset on both sides; with a 615-pixel main panel and an offset of 3 each panel becomes
        /// 609 wide and keeps its height. The chained assignments give all four the same size.
        /// </summary>
        private void FirmwareUpdateForm_SizeChanged(object sender, EventArgs e)
        {
            var panelChassis = _panelChassis;
            var panelUpper   = _panelUpper;
            var panelLower = _panelLower;
            var panelBARO    = _panelBARO;

            var size = new Size(_panelMain.Width - _panelChassis.Location.X * 2, _panelChassis.Height);
            var newSize = panelBARO.Size = size;
            var newSize2 = panelLower.Size  = newSize;
            var newSize1 = panelUpper.Size  = newSize2;
            var newSize0  = panelChassis.Size = newSize1;
        }

        /// <summary>
        /// Ticks the chassis, upper and lower checkboxes that are enabled; each change raises
        /// CheckedChanged, which queues that device's selected firmware.
        /// </summary>
        private void _btnCheckAll_Click(object sender, EventArgs e)
        {
            if (_ckChassis.Enabled)
                _ckChassis.Checked = true;

            if (_ckUpper.Enabled)
                _ckUpper.Checked = true;
            if (_ckLower.Enabled)
                _ckLower.Checked = true;
        }

        /// <summary>
        /// Unticks the same three checkboxes when enabled; CheckedChanged then removes their queue
        /// entries.
        /// </summary>
        private void _btnCheckNone_Click(object sender, EventArgs e)
        {
            if (_ckChassis.Enabled)
                _ckChassis.Checked = false;

            if (_ckUpper.Enabled)
                _ckUpper.Checked = false;
            if (_ckLower.Enabled)
                _ckLower.Checked = false;
        }

        private void FirmwareManager_FirmwareChanged(object sender, FirmwareEventArgs e)
        {
            // The firmware manager may raise this from another thread; Invoke re-enters the method
            // on the UI thread and blocks until it has run.
            if (InvokeRequired)
            {
                if (FirmwareUpdateDelegate == null)
                {
                    FirmwareUpdateDelegate = FirmwareManager_FirmwareChanged;
                }

                Invoke(FirmwareUpdateDelegate, new object[] { sender, e });
            }
            else
            {
                // Adding or removing a firmware file rebuilds all panels; any other firmware event
                // is ignored.
                switch (e.Event)
                {
                    case FirmwareEventArgs.FirmwareEvent.FileAdded:
                        UpdateUI();

                        break;

                    case FirmwareEventArgs.FirmwareEvent.FileRemoved:
                        UpdateUI();

                        break;
                }
            }
        }

        /// <summary>
        /// Turns chassis update events into progress bars and status text. Each device bar runs
        /// from 0 to 1000, so PercentComplete is multiplied by 10 and capped at the maximum; 45.7
        /// percent gives 457 and the label shows 457 * 100 / 1000 = 45 percent in integer
        /// arithmetic.
        /// </summary>
        private void _chassis_FirmwareUpdateProgress(FirmwareUpdateEventArgs e)
        {
            if (InvokeRequired)
            {
                if (FirmwareUpdateProgressDelegate == null)
                {
                    FirmwareUpdateProgressDelegate = _chassis_FirmwareUpdateProgress;
                }

                Invoke(FirmwareUpdateProgressDelegate, new object[] { e });
            }
            else
            {
                switch (e.State)
                {
                    case FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess:
                    case FirmwareUpdateEventArgs.FirmwareUpdateState.InProcessRequiresReset:
                        switch (e.ModuleNumber)
                        {
                            case 0:
                                // The chassis bar moves only during the Update operation, while
                                // the module cases below move their bars for every operation.
                                if (e.Operation == FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update)
                                {
                                    _progressChassis.Value =
                                        Math.Min(_progressChassis.Maximum, (int)(e.PercentComplete * 10.0f));
                                    _lblChassisPercent.Text = ((_progressChassis.Value * 100) / _progressChassis.Maximum).ToString() + "% complete.";
                                }

                                switch (e.Operation)
                                {
                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase:
                                        _lblOverallStatus.Text = "Erasing nVision chassis.";

                                        break;

                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update:
                                        _lblOverallStatus.Text = string.Format("Updating nVision with {0} firmware",
                                                                               e.FirmwareVersion);

                                        break;

                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset:
                                        _lblOverallStatus.Text = "Reset nVision complete.";

                                        break;

                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Save:
                                        _lblOverallStatus.Text = "Saving nVision data.";

                                        break;
                                }

                                break;

                            case 1:
                                _progressLower.Value =
                                    Math.Min(_progressLower.Maximum, (int)(e.PercentComplete * 10.0f));
                                _lblLowerPercent.Text = ((_progressLower.Value * 100) / _progressLower.Maximum).ToString() + "% complete.";

                                switch (e.Operation)
                                {
                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase:
                                        _lblOverallStatus.Text = "Erasing lower module";

                                        break;

                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update:
                                        _lblOverallStatus.Text =
                                            string.Format("Updating lower module with {0} firmware.",
                                                          e.FirmwareVersion);

                                        break;

                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset:
                                        _lblOverallStatus.Text = "Reset lower module complete.";

                                        break;

                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Save:
                                        _lblOverallStatus.Text = "Saving lower module calibration data.";

                                        break;
                                }

                                break;

                            case 2:
                                _progressUpper.Value =
                                    Math.Min(_progressUpper.Maximum, (int)(e.PercentComplete * 10.0f));
                                _lblUpperPercent.Text = ((_progressUpper.Value * 100) / _progressUpper.Maximum).ToString() + "% complete.";

                                switch (e.Operation)
                                {
                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase:
                                        _lblOverallStatus.Text = "Erasing upper module.";

                                        break;

                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update:
                                        _lblOverallStatus.Text =
                                            string.Format("Updating upper module with {0} firmware.",
                                                          e.FirmwareVersion);

                                        break;

                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset:
                                        _lblOverallStatus.Text = "Reset upper module complete.";

                                        break;

                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Save:
                                        _lblOverallStatus.Text = "Saving upper module calibration data.";

                                        break;
                                }

                                break;

                            case 3:
                                _progressBARO.Value =
                                    Math.Min(_progressBARO.Maximum, (int)(e.PercentComplete * 10.0f));
                                _lblBAROPercent.Text = ((_progressBARO.Value * 100) / _progressBARO.Maximum).ToString() + "% complete.";

                                switch (e.Operation)
                                {
                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase:
                                        _lblOverallStatus.Text = "Erasing BARO module.";

                                        break;

                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update:
                                        _lblOverallStatus.Text =
                                            string.Format("Updating BARO module with {0} firmware.",
                                                          e.FirmwareVersion);

                                        break;

                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset:
                                        _lblOverallStatus.Text = "Reset BARO module complete.";

                                        break;

                                    case FirmwareUpdateEventArgs.FirmwareUpdateOperation.Save:
                                        _lblOverallStatus.Text = "Saving BARO module calibration data.";

                                        break;
                                }

                                break;
                        }

                        // The total bar is the sum of the four device bars, and its maximum was
                        // built in Starting as 1000 per ticked device. With the chassis and upper
                        // ticked the maximum is 2000, and chassis 1000 plus upper 500 shows 1500 *
                        // 100 / 2000 = 75 percent.
                        _progressTotal.Value = _progressChassis.Value +
                                               _progressLower.Value +
                                               _progressUpper.Value +
                                               _progressBARO.Value;
                        _lblOverallPercent.Text = (_progressTotal.Value * 100 / _progressTotal.Maximum).ToString("") +
                                                  "% complete";

                        break;

                    case FirmwareUpdateEventArgs.FirmwareUpdateState.NeedsReset:
                        // A reset is coming, so pinging stops here.
                        _timerChassisPing.IsEnabled = false;

                        switch (e.ModuleNumber)
                        {
                            case 0:
                                // Status text changes only for the Reset operation; other
                                // operations in this state leave the current text.
                                if (e.Operation == FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset)
                                {
                                    _lblOverallStatus.Text = "Resetting nVision.";
                                }

                                break;

                            case 1:
                                if (e.Operation == FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset)
                                {
                                    _lblOverallStatus.Text = "Resetting lower module.";
                                }

                                break;

                            case 2:
                                if (e.Operation == FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset)
                                {
                                    _lblOverallStatus.Text = "Resetting upper module.";
                                }

                                break;

                            case 3:
                                if (e.Operation == FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset)
                                {
                                    _lblOverallStatus.Text = "Resetting BARO module.";
                                }

                                break;
                        }

                        break;

                    case FirmwareUpdateEventArgs.FirmwareUpdateState.Starting:
                        // Starting begins a flash: commands are re-queried, pinging stops and the
                        // whole form switches into a locked progress layout.
                        CommandManager.InvalidateRequerySuggested();

                        _timerChassisPing.IsEnabled = false;

                        _lblChassisStatus.Text = _lblUpperStatus.Text = _lblLowerStatus.Text = _lblBAROStatus.Text = string.Empty;
                        // Appends a second line to the title; the lines below resize and colour
                        // the title so the warning stands out.
                        _lblTitle.Text              += "\nUpdate in progress, do not unplug the USB cable during this process.";
                        _lblTitle.TextAlign         =  System.Drawing.ContentAlignment.TopCenter;
                        // Stretches the title down to the bottom of the instructions label so both
                        // lines fit; with the Designer values, 36 + 14 - 10 gives 40 pixels.
                        _lblTitle.Size              =  new System.Drawing.Size(_lblTitle.Size.Width, _lblInstructions.Location.Y + _lblInstructions.Size.Height - _lblTitle.Location.Y);
                        _lblTitle.BackColor         =  System.Drawing.Color.FromArgb(247, 147, 30);
                        _lblOverallStatus.Text      =  string.Empty;
                        _lblOverallStatus.Visible   =  true;
                        _lblOverallPercent.Visible  =  true;
                        // All bars restart at zero, and the total maximum is rebuilt below from
                        // the devices that are ticked.
                        _progressChassis.Value      = _progressUpper.Value = _progressLower.Value = _progressBARO.Value = 0;
                        _progressTotal.Maximum      = 0;
                        // Disabling every checkbox and combo freezes the queue for the length of
                        // the update; CheckedChanged and SelectedIndexChanged both ignore disabled
                        // controls.
                        _ckChassis.Enabled          = _ckUpper.Enabled = _ckLower.Enabled = _ckBARO.Enabled = false;
                        _cbChassis.Enabled          = _cbUpper.Enabled = _cbLower.Enabled = _cbBARO.Enabled = false;
                        _panelChassis.BackColor     = _panelUpper.BackColor = _panelLower.BackColor = _panelBARO.BackColor = BackColor;

                        if (_ckChassis.Checked)
                        {
                            _progressChassis.Visible = true;
                            _lblChassisPercent.Visible = true;
                            _progressTotal.Maximum += _progressChassis.Maximum;
                        }

                        if (_ckUpper.Checked)
                        {
                            _progressUpper.Visible = true;
                            _lblUpperPercent.Visible = true;
                            _progressTotal.Maximum    += _progressUpper.Maximum;
                        }

                        if (_ckLower.Checked)
                        {
                            _progressLower.Visible = true;
                            _lblLowerPercent.Visible = true;
                            _progressTotal.Maximum    += _progressLower.Maximum;
                        }

                        // The BARO bar also needs its checkbox to be visible, so a missing or
                        // empty BARO slot adds nothing to the total.
                        if (_ckBARO.Checked && _ckBARO.Visible)
                        {
                            _progressBARO.Visible = true;
                            _lblBAROPercent.Visible = true;
                            _progressTotal.Maximum   += _progressBARO.Maximum;
                        }


                        _progressTotal.Visible = true;

                        break;

                    // After a failure the bars are hidden and zeroed, the failure text is shown in
                    // the status label and in a message box, and the chassis is disconnected
                    // before the gauge selection screen is loaded.
                    case FirmwareUpdateEventArgs.FirmwareUpdateState.Failed:
                        _progressChassis.Visible = false;
                        _lblChassisPercent.Visible = false;
                        _progressLower.Visible   = false;
                        _lblLowerPercent.Visible = false;
                        _progressUpper.Visible   = false;
                        _lblUpperPercent.Visible = false;
                        _progressTotal.Visible   = false;

                        _progressChassis.Value = 0;
                        _progressLower.Value = 0;
                        _progressUpper.Value   = 0;
                        _progressTotal.Value   = 0;

                        _lblOverallStatus.Text = Resources.FirmwareUpdateFailed;
                        TalviTro.Show(Resources.FirmwareUpdateFailed,
                                               Resources.FirmwareUpdate,
                                               MessageBoxButtons.OK);

                        _mainWindow.DisconnectChassis();
                        _mainWindow.LoadSelectGaugeScreen();

                        break;

                    // On success the same cleanup runs with the success text, then the chassis is
                    // disconnected and the gauge selection screen is loaded.
                    case FirmwareUpdateEventArgs.FirmwareUpdateState.Success:
                        _timerChassisPing.IsEnabled = false;

                        _progressChassis.Visible = false;
                        _lblChassisPercent.Visible = false;
                        _progressLower.Visible   = false;
                        _lblLowerPercent.Visible = false;
                        _progressUpper.Visible   = false;
                        _lblUpperPercent.Visible = false;
                        _progressTotal.Visible   = false;

                        _progressChassis.Value = 0;
                        _progressLower.Value = 0;
                        _progressUpper.Value   = 0;
                        _progressTotal.Value   = 0;

                        _lblOverallStatus.Text = Resources.FirmwareSuccessfullyUpdated;
                        TalviTro.Show(Resources.FirmwareSuccessfullyUpdated,
                                               Resources.FirmwareUpdate,
                                               MessageBoxButtons.OK);

                        _mainWindow.DisconnectChassis();
                        _mainWindow.LoadSelectGaugeScreen();

                        break;
                }
            }
        }

        /// <summary>
        /// Shared by all four version combos; it acts only while the combo is enabled, so UpdateUI
        /// selecting item 0 in a combo disabled by its unticked checkbox queues nothing. A string
        /// item such as "None" leaves fwInfo null and sets no tooltip.
        /// </summary>
        private void _cbFirmware_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (sender is ComboBox)
            {
                var cb = (ComboBox)sender;

                if (cb.Enabled)
                {
                    FirmwareFileInfo fwInfo = null;

                    if (cb.SelectedItem is FirmwareFileInfo)
                    {
                        fwInfo = (FirmwareFileInfo)cb.SelectedItem;

                        _toolTip.SetToolTip(cb, ((FirmwareFileInfo)cb.SelectedItem).FileName);
                    }

                    if (cb == _cbChassis)
                    {
                        // The label mirrors the selected item's text; it replaces the combo when
                        // the combo has one item or none, and the combo shows otherwise.
                        _lblChassisAvailable.Text = cb.SelectedItem.ToString();
                        _lblChassisAvailable.Visible = cb.Items.Count <= 1;
                        cb.Visible = !_lblChassisAvailable.Visible;
                        UpdatePanelBackColor(_panelChassis, _lblChassisStatus);

                        // The new choice goes to the chassis queue only while the device is ticked
                        // and its checkbox enabled.
                        if (_ckChassis.Checked && _ckChassis.Enabled)
                        {
                            _chassis.AddFirmware(fwInfo);
                        }
                    }
                    else if (cb == _cbUpper)
                    {
                        _lblUpperAvailable.Text   = cb.SelectedItem.ToString();
                        _lblUpperAvailable.Visible = cb.Items.Count <= 1;
                        cb.Visible              = !_lblUpperAvailable.Visible;
                        UpdatePanelBackColor(_panelUpper, _lblUpperStatus);

                        if (_ckUpper.Checked && _ckUpper.Enabled)
                        {
                            _chassis.AddFirmware(fwInfo);
                        }
                    }
                    else if (cb == _cbLower)
                    {
                        _lblLowerAvailable.Text = cb.SelectedItem.ToString();
                        _lblLowerAvailable.Visible = cb.Items.Count <= 1;
                        cb.Visible            = !_lblLowerAvailable.Visible;
                        UpdatePanelBackColor(_panelLower, _lblLowerStatus);

                        if (_ckLower.Checked && _ckLower.Enabled)
                        {
                            _chassis.AddFirmware(fwInfo);
                        }
                    }
                    else if (cb == _cbBARO)
                    {
                        _lblBAROAvailable.Text   = cb.SelectedItem.ToString();
                        _lblBAROAvailable.Visible = cb.Items.Count <= 1;
                        cb.Visible              = !_lblBAROAvailable.Visible;
                        UpdatePanelBackColor(_panelBARO, _lblBAROStatus);

                        if (_ckBARO.Checked && _ckBARO.Enabled)
                        {
                            _chassis.AddFirmware(fwInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets a panel's status text and background from its Tag device. Orange (239, 130, 0)
        /// marks a downgrade on a ticked device or an update available on an unticked one;
        /// GradientActiveCaption marks a ticked device with no downgrade; any other case uses the
        /// parent's colour.
        /// </summary>
        private void UpdatePanelBackColor(Panel panel, Label labelStatusParm)
        {
            try
            {
                System.Drawing.Color color                  = System.Drawing.Color.FromArgb(239, 130, 0);
                System.Drawing.Color generalColor           = panel.Parent.BackColor;
                System.Drawing.Color updatePendingColor = System.Drawing.SystemColors.GradientActiveCaption;

                var ckFirmware = (CheckBox)GetPanelControl(panel, "checkbox", typeof(CheckBox));
                var cbFirmware = (ComboBox)GetPanelControl(panel, "firmware", typeof(ComboBox));
                var lblStatus  = (Label)GetPanelControl(panel, "status", typeof(Label));
                // These defaults hold when the Tag is neither a chassis nor a module: an Invalid
                // product ID and version 0.0.
                var             productId    = ProductIDs.Invalid;
                var              versionMajor = 0;
                var              versionMinor = 0;
                var              moduleState  = ModuleBase.ModuleFirmwareState.Operational;
                var             chassis      = panel.Tag as ChassisnVision;
                var module       = panel.Tag as ModulenVision;

                if (chassis != null)
                {
                    versionMajor = chassis.FirmwareVersionMajor;
                    versionMinor = chassis.FirmwareVersionMinor;
                    productId    = chassis.ProductID;

                    // The chassis has no firmware state of its own, so a ProgramCorrupt chassis
                    // state is treated as corrupt firmware.
                    if (chassis.State == ChassisBase.ChassisState.ProgramCorrupt)
                    {
                        moduleState = ModuleBase.ModuleFirmwareState.Corrupt;
                    }
                }
                else if (module != null)
                {
                    moduleState  = module.FirmwareState;
                    versionMajor = module.FirmwareVersionMajor;
                    versionMinor = module.FirmwareVersionMinor;
                    productId    = module.ProductID;
                }

                // An Empty product clears the status text; a product with no firmware files shows
                // FirmwareNone; otherwise the text depends on the firmware state, and any state
                // other than Operational or Corrupt leaves the text unchanged.
                if (productId == ProductIDs.Empty)
                {
                    lblStatus.Text = string.Empty;
                    panel.BackColor  = generalColor;
                }
                else if (!_mainWindow.FirmwareManager.FirmwareAvailable(productId))
                {
                    lblStatus.Text = Resources.FirmwareNone;
                }
                else
                {
                    if (moduleState == ModuleBase.ModuleFirmwareState.Operational)
                    {
                        lblStatus.Text = _mainWindow.FirmwareManager.UpdateAvailable(productId, versionMajor, versionMinor)
                                         ? Resources.FirmwareUpdateRecommended
                                         : Resources.FirmwareUpToDate;
                    }
                    else if (moduleState == ModuleBase.ModuleFirmwareState.Corrupt)
                    {
                        lblStatus.Text = Resources.FirmwareCorruptMustUpdate;
                    }
                }

                var firmwareToAdd           = cbFirmware.SelectedItem as FirmwareFileInfo;
                var showWarningBackGroundClr = false;

                if (firmwareToAdd != null)
                {
                    if (module != null)
                    {
                        // A downgrade is a lower major version, or the same major with a lower
                        // minor. Against an installed 3.1, a choice of 3.0 or 2.9 is a downgrade
                        // and 4.0 is not.
                        if ((firmwareToAdd.MajorVersion < module.FirmwareVersionMajor) ||
                            (firmwareToAdd.MajorVersion == module.FirmwareVersionMajor &&
                             firmwareToAdd.MinorVersion < module.FirmwareVersionMinor))
                        {
                            showWarningBackGroundClr = true;
                        }
                    }

                    if (chassis != null)
                    {
                        if ((firmwareToAdd.MajorVersion < chassis.FirmwareVersionMajor) ||
                            (firmwareToAdd.MajorVersion == chassis.FirmwareVersionMajor &&
                             firmwareToAdd.MinorVersion < chassis.FirmwareVersionMinor))
                        {
                            showWarningBackGroundClr = true;
                        }
                    }
                }

                if (ckFirmware.Checked)
                {
                    if (showWarningBackGroundClr)
                    {
                        panel.BackColor = color;
                        // For a ticked downgrade the warning replaces whatever status text was set
                        // above.
                        lblStatus.Text  = Resources.FirmwareDowngradeWarning;
                    }
                    else
                        panel.BackColor = updatePendingColor;
                }
                else if (_mainWindow.FirmwareManager.UpdateAvailable(productId, versionMajor, versionMinor))
                {
                    panel.BackColor = color;
                }
                else
                {
                    panel.BackColor = generalColor;
                }
            }
            catch (Exception ex)
            {
                _log.Debug(string.Format("EXCEPTION: Setting updating colors threw exception: {0}, Message: {1} ",
                                         ex.GetType(), ex.Message));
            }
        }

        /// <summary>
        /// Returns the first direct child of the panel whose Tag is the given string and whose
        /// runtime type is exactly the given type, so a subclass does not match; returns null if
        /// none matches. Nested controls are not searched.
        /// </summary>
        private Control GetPanelControl(Panel panel, string tag, Type type)
        {
            Control control = null;

            foreach (Control c in panel.Controls)
            {
                if (c.Tag is string && (string)c.Tag == tag && c.GetType() == type)
                {
                    control = c;

                    break;
                }
            }

            return control;
        }

        /// <summary>
        /// Clicks on a panel, its picture or its labels toggle the checkbox when it is enabled and
        /// visible; the toggle raises CheckedChanged, which updates the queue.
        /// </summary>
        private void _chassis_Click(object sender, EventArgs e)
        {
            if (_ckChassis.Enabled && _ckChassis.Visible)
                _ckChassis.Checked = !_ckChassis.Checked;
        }

        private void _upper_Click(object sender, EventArgs e)
        {
            if (_ckUpper.Enabled && _ckUpper.Visible)
                _ckUpper.Checked = !_ckUpper.Checked;
        }

        private void _lower_Click(object sender, EventArgs e)
        {
            if (_ckLower.Enabled && _ckLower.Visible)
                _ckLower.Checked = !_ckLower.Checked;
        }

        private void _BARO_Click(object sender, EventArgs e)
        {
            if (_ckBARO.Enabled && _ckBARO.Visible)
                _ckBARO.Checked = !_ckBARO.Checked;
        }

        #endregion

        /// <summary>
        /// While the chassis is flashing, this leaves the form's Validating event uncancelled.
        /// </summary>
        private void nVisionFirmwareUpdateForm_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Note: Cannot reference _mainWindow due to race condition issues after
            // disconnecting from the current chassis
            if (_chassis != null && _chassis.State == ChassisBase.ChassisState.UpdatingFirmware)
            {
                e.Cancel = false;
            }
        }

        /// <summary>
        /// Keeps the available-version label on the combo's position, so whichever of the two is
        /// shown appears in the same place as anchoring moves the combo.
        /// </summary>
        private void _cbChassis_Move(object sender, EventArgs e)
        {
            _lblChassisAvailable.Location = _cbChassis.Location;
        }

        private void _cbUpper_Move(object sender, EventArgs e)
        {
            _lblUpperAvailable.Location = _cbUpper.Location;
        }

        private void _cbLower_Move(object sender, EventArgs e)
        {
            _lblLowerAvailable.Location = _cbLower.Location;
        }


        /// <summary>
        /// Pings the chassis unless it is flashing. The timer is switched off for the length of the
        /// call so a slow ping does not overlap the next tick, and switched back on afterwards. An
        /// exception skips the re-enable line and leaves the timer stopped.
        /// </summary>
        private void _timerChassisPing_Tick(object sender, EventArgs e)
        {
            try
            {
                _timerChassisPing.IsEnabled = false;

                if (_chassis.State != ChassisBase.ChassisState.UpdatingFirmware)
                {
                    _chassis.Ping();
                }

                _timerChassisPing.IsEnabled = true;
            }
            catch { }
        }

        private void _timerPingChassis_Tick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Same role as the other Move handlers, for the BARO panel.
        /// </summary>
        private void _cbBARO_Move(object sender, EventArgs e)
        {
            _lblBAROAvailable.Location = _cbBARO.Location;
        }
    }
}
