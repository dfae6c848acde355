/*
 * A WinForms configuration page for an RTD100 module. Init copies the module's calibration,
 * identity, message store, coefficient preset, ice point, enabled units and lead type into the
 * controls. Event handlers then write each edit back to the shared _module as the user makes it.
 * Every handler dereferences _module, so Init must have run first. Ice point and message store
 * typing starts _timerValidate, whose tick range-checks the ice point; Validating stops it.
 * Calibration values change only through a modal dialog and are copied back only when it returns
 * OK.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using GarvoNia.Common;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Modules.nVisionModules;
using GarvoNia.Common.Util;
using GarvoNia.Modules;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules
{
  /**
   * Shows the configuration for the RTD100
   */
  public class ConfigRTDForm : ConfigModuleForm
  {

    /// <summary>
    /// Set in Init with an as-cast. A module that is not a ModuleRTD100 leaves it null, and the
    /// first member access in Init throws; that exception is caught and only traced.
    /// </summary>
    private ModuleRTD100 _module;
    /// <summary>
    /// Preset coefficient sets offered in _cbTCR, in list order. Init selects a preset only when
    /// all three coefficients equal the module's exactly, so any other coefficients leave the box
    /// with no selection.
    /// </summary>
    List<ModuleRTD100.RTDCoeffs> _TCRs = new List<ModuleRTD100.RTDCoeffs>(3);

    /**
     * Constructor
     */
    public ConfigRTDForm()
    {
      // The order of these adds is the order shown in _cbTCR and the index Init selects.
      _TCRs.Add(new ModuleRTD100.RTDCoeffs("Pt100 (385) Euro", 3.9083e-3f, -5.775e-7f, -4.183e-12f));
      _TCRs.Add(new ModuleRTD100.RTDCoeffs("Pt100 (3926) US",  3.9848e-3f, -5.870e-7f, -4.000e-12f));
      _TCRs.Add(new ModuleRTD100.RTDCoeffs("Pt100 (3911)",     3.9692e-3f, -5.849500e-7f, -4.2325e-12f));
      InitializeComponent();
    }

    /**
     * Unregister callbacks
     */
    public override void Deinit()
    {
      base.Deinit();
    }


    /**
     * Initializes the form
     */
    public override bool Init(ModulenVision module, FirmwareManager firmwareManager)
    {
      // retVal is the base result, so a failed base initialisation is reported to the caller. On an
      // exception the error is logged and the base result is returned.
      bool retVal = base.Init(module, firmwareManager);
      // Any exception stops the remaining controls from being filled, and is only traced.
      try
      {

        // set default module
        _module = module as ModuleRTD100;


        // Used to set the date format the same in all Locales
        _lblCalOn.Text = _module.CalibrationDate.ToString("MM/dd/yyyy", new System.Globalization.CultureInfo("en-US"));
        _lblCalDue.Text = _module.CalibrationDueDate.ToString("MM/dd/yyyy", new System.Globalization.CultureInfo("en-US"));// we use the en-us culture format because we want this to be the same worldwide (get around this using a string for the output

        _lblModel.Text = _module.Model;
        _lblSerialNumber.Text = _module.SerialNumber;
        _tbSerialNumber.Text = _module.SerialNumber;

        _lblFirmwareVersion.Text = _module.FirmwareVersion;

        _tbMessageStore.Text = _module.MessageStore;


        // set up userspan editing
        _lblUserspan.Text = _module.UserSpan.ToString("F05");

        // The reference-resistance row is dropped, and the edit button is stretched over three
        // rows to fill the space it leaves.
        _tableCalData.Controls.Remove(_lblRRef);
        _tableCalData.Controls.Remove(_lblRRefVal);
        _tableCalData.SetRowSpan(_btnEditCalData, 3);

        // set up the available RTD types
        _cbTCR.Items.Clear();
        for (int i = 0; i < _TCRs.Count; ++i)
        {
          _cbTCR.Items.Add(_TCRs[i]);
          // Exact float equality is used. Setting SelectedIndex fires cbTCR_SelectedValueChanged,
          // which writes the same coefficients back to the module and fills the read-only
          // coefficient boxes.
          if (_module.RTDCoeffA == _TCRs[i].A
            && _module.RTDCoeffB == _TCRs[i].B
            && _module.RTDCoeffC == _TCRs[i].C)
          {
            _cbTCR.SelectedIndex = i;
          }
        }


        // Set up RTD Ice Point
        _tbIcePoint.Text = _module.RTDIcepoint.ToString("F03");

        // Set up enabled units
        _clbEnabledUnits.Items.Clear();
        for (int i = 0; i < _module.AvailableUnits.Count; ++i)
        {
          // Changes the module's own Unit objects so that the checked list shows their verbose
          // text.
          _module.AvailableUnits[i].StringMode = Unit.ToStringMode.Verbose;
          // Add returns the new item's index, which SetItemChecked needs.
          int index = _clbEnabledUnits.Items.Add(_module.AvailableUnits[i]);
          if (_module.EnabledUnits.Contains(_module.AvailableUnits[i]))
          {
            _clbEnabledUnits.SetItemChecked(index, true);
          }
        }


        // set up number of wires
        _cbNumWires.Items.Clear();
        // Replaces the three resource strings the designer put in the box with LeadType objects,
        // so _cbNumWires_SelectedIndexChanged can cast SelectedItem.
        _cbNumWires.Items.Add(new ModuleRTD100.LeadType(ModuleRTD100.LeadType.Lead._2Wire));
        _cbNumWires.Items.Add(new ModuleRTD100.LeadType(ModuleRTD100.LeadType.Lead._3Wire));
        _cbNumWires.Items.Add(new ModuleRTD100.LeadType(ModuleRTD100.LeadType.Lead._4Wire));
        for (int i = 0; i < _cbNumWires.Items.Count; ++i)
        {
          // Matching relies on LeadType.Equals. The loop stops at the first match.
          if (_module.Lead.Equals(_cbNumWires.Items[i]))
          {
            _cbNumWires.SelectedIndex = i;
            break;
          }
        }
        // When the module's lead matches no entry, the first entry is selected and written to the
        // module. Setting SelectedIndex also fires the change handler, which writes the same
        // value.
        if (-1 == _cbNumWires.SelectedIndex && _cbNumWires.Items.Count > 0)
        {
          _cbNumWires.SelectedIndex = 0;
          _module.Lead = (ModuleRTD100.LeadType)_cbNumWires.Items[0];
        }
        
        // Update firmware availability label
        AvailableFirmwareChanged();

      }
      catch (Exception ex)
      {
        Trace.TraceError(ex.Message);
      }

      // The base result is returned even if setup above failed.
      return retVal;
    }



    /// <summary>
    /// Wired to SelectedIndexChanged. Copies the chosen preset into the module and shows it in E04
    /// format, so 3.9083e-3 displays as 3.9083E-003. Only a failed cast is caught.
    /// </summary>
    private void cbTCR_SelectedValueChanged(object sender, EventArgs e)
    {
      try
      {
        ModuleRTD100.RTDCoeffs tcr = (ModuleRTD100.RTDCoeffs)_cbTCR.SelectedItem;
        _module.RTDCoeffA = tcr.A;
        _module.RTDCoeffB = tcr.B;
        _module.RTDCoeffC = tcr.C;
        _tbCoeffA.Text = tcr.A.ToString("E04");
        _tbCoeffB.Text = tcr.B.ToString("E04");
        _tbCoeffC.Text = tcr.C.ToString("E04");
      }
      catch (InvalidCastException ex)
      {
        Trace.TraceError(ex.Message);
      }
    }

    private void _cbNumWires_SelectedIndexChanged(object sender, EventArgs e)
    {
      // The cast holds because Init refills the box with LeadType objects only.
      _module.Lead = (ModuleRTD100.LeadType)_cbNumWires.SelectedItem;
    }

    #region Overview
    /// <summary>
    /// Fires once per Start because it disables itself at once. The accepted range is 94.9999 &lt;
    /// value &lt;= 105.0001, slightly wider than the 95 to 105 check in _tbIcePoint_Validating. For
    /// example, 94.99 is rejected and the box is reset to the module value, while 100.5 is stored.
    /// </summary>
    private void _timerValidate_Tick(object sender, EventArgs e)
    {
      _timerValidate.Enabled = false;

      string invalidFormatMessage = string.Empty;

      try
      {
        float val = Convert.ToSingle(_tbIcePoint.Text);
        if (val <= 94.9999 || val > 105.0001)
        {
          // Resetting the text fires TextChanged, which restarts the timer. The next tick then
          // re-parses the restored module value.
          _tbIcePoint.Text = _module.RTDIcepoint.ToString("F04");
          invalidFormatMessage = "Please enter an number between 95 and 105";
        }
        else
        {
          _module.RTDIcepoint = val;
        }
      }
      catch (System.FormatException)
      {
        invalidFormatMessage = string.Format("{0} is not a valid ice point\nPlease enter a number between 95 and 105.", _tbIcePoint.Text);
        _tbIcePoint.Text = _module.RTDIcepoint.ToString("F04");
      }
      catch (System.OverflowException)
      {
        invalidFormatMessage = string.Format("{0} is not a valid ice point\nPlease enter a number between 95 and 105.", _tbIcePoint.Text);
        _tbIcePoint.Text = _module.RTDIcepoint.ToString("F04");
      }
      finally
      {
        // A message is shown only when one of the branches set it, and focus goes back to the ice
        // point box.
        if (string.Empty != invalidFormatMessage)
        {
          TalviTro.Show(invalidFormatMessage);
          _tbIcePoint.Focus();
        }
      }
    }
    #endregion

    #region Units
    /// <summary>
    /// ItemCheck fires before the state changes, so CheckedIndices still holds the old state.
    /// Unchecking the only checked unit is turned back into a check, which keeps at least one unit
    /// enabled.
    /// </summary>
    private void _clbEnabledUnits_ItemCheck(object sender, ItemCheckEventArgs e)
    {
      if (1 == _clbEnabledUnits.CheckedIndices.Count && 0 == e.NewValue)
      {
        e.NewValue = CheckState.Checked;
      }

      // While Init is still adding items, SetItemChecked fires this handler with a list shorter
      // than AvailableUnits. This guard stops that partial list from overwriting EnabledUnits.
      if (_clbEnabledUnits.Items.Count == _module.AvailableUnits.Count)
      {
        List<Unit> enabled = new List<Unit>();
        for (int i = 0; i < _clbEnabledUnits.Items.Count; ++i)
        {
          // The item being changed is judged by NewValue, because its GetItemChecked value is
          // still the old one.
          if ((i != e.Index && _clbEnabledUnits.GetItemChecked(i))
            || (i == e.Index &&  CheckState.Checked == e.NewValue))
          {
            enabled.Add((Unit)_clbEnabledUnits.Items[i]); 
          }
        }
        _module.EnabledUnits = enabled;
      }

    }
    #endregion

    #region Message Store
    private void _tbMessageStore_TextChanged(object sender, EventArgs e)
    {
      // Message store typing also starts the timer, but its tick checks only the ice point.
      _timerValidate.Start();
    }
    private void _tbMessageStore_Validating(object sender, CancelEventArgs e)
    {
      // Stopping here keeps a pending tick from firing after focus has left the box.
      _timerValidate.Stop();
    }
    private void _tbMessageStore_Validated(object sender, EventArgs e)
    {
      // The message store is committed only once the box has validated, not on each keystroke.
      _module.MessageStore = _tbMessageStore.Text;
    }
    #endregion

    #region RTD Ice Point
    private void _tbIcePoint_TextChanged(object sender, EventArgs e)
    {
      _timerValidate.Start();
    }
    /// <summary>
    /// Cancel is set before parsing so that any failure keeps focus in the box. Out-of-range values
    /// are thrown as FormatException to share the message; 95 and 105 themselves are accepted.
    /// </summary>
    private void _tbIcePoint_Validating(object sender, CancelEventArgs e)
    {
      _timerValidate.Stop();
      string invalidFormatMessage = string.Empty;
      try
      {
        e.Cancel = true;
        float val = Convert.ToSingle(_tbIcePoint.Text);
        if (95 > val || 105 < val)
        {
          throw new System.FormatException();
        }
        e.Cancel = false;
      }
      catch (System.FormatException)
      {
        invalidFormatMessage = "Please enter a base resistance between 95 and 105.";
      }
      catch (System.OverflowException)
      {
        invalidFormatMessage = "Please enter a base resistance between 95 and 105.";
      }
      finally
      {
        if (string.Empty != invalidFormatMessage)
        {
          TalviTro.Show(invalidFormatMessage);
          _tbIcePoint.SelectAll();
          _tbIcePoint.Focus();
        }
      }
    }
    private void _tbIcePoint_Validated(object sender, EventArgs e)
    {
      try
      {
        // Runs only after Validating passed, so the text already parsed once. Only a
        // FormatException is caught.
        _module.RTDIcepoint = Convert.ToSingle(_tbIcePoint.Text);
      }
      catch (System.FormatException ex)
      {
        Trace.TraceError(ex.Message);
      }
    }
    #endregion

    #region Fields
    private void _lblSerialNumber_DoubleClick(object sender, EventArgs e)
    {
    }
    private void _tbSerialNumber_Leave(object sender, EventArgs e)
    {
    }
    private void _tbSerialNumber_TextChanged(object sender, EventArgs e)
    {
    }
    private void _tbSerialNumber_Validating(object sender, CancelEventArgs e)
    {
    }

    private void _tbSerialNumber_Validated(object sender, EventArgs e)
    {
    }
    #endregion

    #region Accessors
    #region Firmware and Application Status
    /**
     * Called when new firmware becomes available
     */
    public override void AvailableFirmwareChanged()
    {
      // Shows the update label when the firmware manager reports an update for this product ID and
      // the module's firmware major and minor version.
      _lblFirmwareUpdate.Visible = _firmwareManager.UpdateAvailable(_module.ProductID, _module.FirmwareVersionMajor, _module.FirmwareVersionMinor);
    }
    /**
     *  Called when the application settings change
     */
    public override void ApplicationSettingsChanged()
    {
      // A settings change only reruns the firmware update check.
      AvailableFirmwareChanged();
    }
    #endregion
    #region Calibration Data
    /// <summary>
    /// The dialog starts from the module's current values. On OK, user span and both dates are
    /// copied back and the labels are reformatted with the same patterns Init uses. The dialog is
    /// disposed afterwards because closing a ShowDialog form does not dispose it.
    /// </summary>
    private void _btnEditCalData_Click(object sender, EventArgs e)
    {
      EditRTDCalData editCal = new EditRTDCalData(_module);
      editCal.Owner = this;

      editCal.CalOn = _module.CalibrationDate;
      editCal.CalDue = _module.CalibrationDueDate;
      editCal.UserSpan = _module.UserSpan;
      editCal.ShowRRef = false;
      editCal.ShowRRef = false;


      if (DialogResult.OK == editCal.ShowDialog())
      {
        _module.UserSpan = editCal.UserSpan;
        // F05 gives five decimals, so a span of 1 shows as 1.00000.
        _lblUserspan.Text = _module.UserSpan.ToString("F05");

        _module.CalibrationDate = editCal.CalOn;
        _lblCalOn.Text = _module.CalibrationDate.ToString("MM/dd/yyyy", new System.Globalization.CultureInfo("en-US"));

        _module.CalibrationDueDate = editCal.CalDue;
        _lblCalDue.Text = _module.CalibrationDueDate.ToString("MM/dd/yyyy", new System.Globalization.CultureInfo("en-US"));
      }
      editCal.Dispose();
    }
    #endregion
    #endregion

    #region Keyboard Events
    /**
     * Called when the user hits ctrl+a, selects all text
     * 
     * @param sender
     * @param e
     */
    private void _tbMessageStore_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
    {
      // Ctrl+A selects all of the message store text.
      if (e.Control && Keys.A == e.KeyCode)
      {
        _tbMessageStore.SelectAll();
      }
    }

    #endregion

    #region Fields
    protected override void Dispose(bool disposing)
    {
      // components holds the tooltip, so disposing it releases that tooltip too.
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.Windows.Forms.Label label2;
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigRTDForm));
      System.Windows.Forms.Label label1;
      System.Windows.Forms.Label label5;
      System.Windows.Forms.Label label9;
      System.Windows.Forms.Label label3;
      System.Windows.Forms.Label label6;
      System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
      System.Windows.Forms.Label label8;
      System.Windows.Forms.Label label16;
      System.Windows.Forms.Label label4;
      System.Windows.Forms.Label label17;
      this._lblModel = new System.Windows.Forms.Label();
      this._lblFirmwareVersion = new System.Windows.Forms.Label();
      this.panel3 = new System.Windows.Forms.Panel();
      this.label14 = new System.Windows.Forms.Label();
      this.tableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel();
      this._tbCoeffC = new System.Windows.Forms.TextBox();
      this.label12 = new System.Windows.Forms.Label();
      this.label11 = new System.Windows.Forms.Label();
      this._tbCoeffB = new System.Windows.Forms.TextBox();
      this.label10 = new System.Windows.Forms.Label();
      this._tbCoeffA = new System.Windows.Forms.TextBox();
      this.label13 = new System.Windows.Forms.Label();
      this._cbTCR = new System.Windows.Forms.ComboBox();
      this.panel1 = new System.Windows.Forms.Panel();
      this.label15 = new System.Windows.Forms.Label();
      this._tbIcePoint = new System.Windows.Forms.TextBox();
      this._cbNumWires = new System.Windows.Forms.ComboBox();
      this._clbEnabledUnits = new System.Windows.Forms.CheckedListBox();
      this.panel8 = new System.Windows.Forms.Panel();
      this._tbSerialNumber = new System.Windows.Forms.TextBox();
      this._lblSerialNumber = new System.Windows.Forms.Label();
      this._lblFirmwareUpdate = new System.Windows.Forms.Label();
      this._tbMessageStore = new System.Windows.Forms.TextBox();
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this._tableCalData = new System.Windows.Forms.TableLayoutPanel();
      this._lblCalOn = new System.Windows.Forms.Label();
      this._lblCalDue = new System.Windows.Forms.Label();
      this._lblUserspan = new System.Windows.Forms.Label();
      this._lblRRef = new System.Windows.Forms.Label();
      this._lblRRefVal = new System.Windows.Forms.Label();
      this._btnEditCalData = new System.Windows.Forms.Button();
      this._toolTip = new System.Windows.Forms.ToolTip(this.components);
      label9 = new System.Windows.Forms.Label();
      label3 = new System.Windows.Forms.Label();
      label6 = new System.Windows.Forms.Label();
      tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
      label1 = new System.Windows.Forms.Label();
      label2 = new System.Windows.Forms.Label();
      label8 = new System.Windows.Forms.Label();
      label5 = new System.Windows.Forms.Label();
      label16 = new System.Windows.Forms.Label();
      label4 = new System.Windows.Forms.Label();
      label17 = new System.Windows.Forms.Label();
      ((System.ComponentModel.ISupportInitialize)(this._timerValidate)).BeginInit();
      tableLayoutPanel1.SuspendLayout();
      this.tableLayoutPanel3.SuspendLayout();
      this.panel1.SuspendLayout();
      this.panel8.SuspendLayout();
      this.groupBox1.SuspendLayout();
      this._tableCalData.SuspendLayout();
      this.SuspendLayout();
      // 
      // _timerValidate
      // 
      this._timerValidate.Enabled = false;
      // 
      // label9
      // 
      resources.ApplyResources(label9, "label9");
      label9.Name = "label9";
      // 
      // label3
      // 
      resources.ApplyResources(label3, "label3");
      label3.Name = "label3";
      // 
      // label6
      // 
      resources.ApplyResources(label6, "label6");
      label6.Name = "label6";
      // 
      // tableLayoutPanel1
      // 
      resources.ApplyResources(tableLayoutPanel1, "tableLayoutPanel1");
      tableLayoutPanel1.Controls.Add(label1, 0, 1);
      tableLayoutPanel1.Controls.Add(label2, 0, 3);
      tableLayoutPanel1.Controls.Add(label8, 0, 2);
      tableLayoutPanel1.Controls.Add(this._lblModel, 1, 1);
      tableLayoutPanel1.Controls.Add(this._lblFirmwareVersion, 1, 3);
      tableLayoutPanel1.Controls.Add(this.panel3, 4, 1);
      tableLayoutPanel1.Controls.Add(label6, 0, 6);
      tableLayoutPanel1.Controls.Add(this.label14, 0, 9);
      tableLayoutPanel1.Controls.Add(this.tableLayoutPanel3, 0, 8);
      tableLayoutPanel1.Controls.Add(label16, 0, 10);
      tableLayoutPanel1.Controls.Add(this.panel1, 1, 9);
      tableLayoutPanel1.Controls.Add(this._cbNumWires, 1, 10);
      tableLayoutPanel1.Controls.Add(this._clbEnabledUnits, 1, 6);
      tableLayoutPanel1.Controls.Add(this.panel8, 1, 2);
      tableLayoutPanel1.Controls.Add(this._lblFirmwareUpdate, 2, 3);
      tableLayoutPanel1.Controls.Add(label4, 0, 5);
      tableLayoutPanel1.Controls.Add(this._tbMessageStore, 1, 5);
      tableLayoutPanel1.Controls.Add(this.groupBox1, 0, 4);
      tableLayoutPanel1.Name = "tableLayoutPanel1";
      // 
      // label1
      // 
      resources.ApplyResources(label1, "label1");
      label1.Name = "label1";
      // 
      // label2
      // 
      resources.ApplyResources(label2, "label2");
      label2.Name = "label2";
      // 
      // label8
      // 
      resources.ApplyResources(label8, "label8");
      label8.Name = "label8";
      // 
      // _lblModel
      // 
      resources.ApplyResources(this._lblModel, "_lblModel");
      this._lblModel.Name = "_lblModel";
      // 
      // _lblFirmwareVersion
      // 
      resources.ApplyResources(this._lblFirmwareVersion, "_lblFirmwareVersion");
      this._lblFirmwareVersion.Name = "_lblFirmwareVersion";
      // 
      // panel3
      // 
      this.panel3.BackgroundImage = global::GarvoNia.PeldeLia.nVisionConfig.Properties.Resources.RTD100Transparent_200;
      resources.ApplyResources(this.panel3, "panel3");
      tableLayoutPanel1.SetColumnSpan(this.panel3, 2);
      this.panel3.Name = "panel3";
      tableLayoutPanel1.SetRowSpan(this.panel3, 5);
      // 
      // label14
      // 
      resources.ApplyResources(this.label14, "label14");
      this.label14.Name = "label14";
      // 
      // tableLayoutPanel3
      // 
      resources.ApplyResources(this.tableLayoutPanel3, "tableLayoutPanel3");
      tableLayoutPanel1.SetColumnSpan(this.tableLayoutPanel3, 3);
      this.tableLayoutPanel3.Controls.Add(this._tbCoeffC, 2, 3);
      this.tableLayoutPanel3.Controls.Add(this.label12, 1, 3);
      this.tableLayoutPanel3.Controls.Add(this.label11, 1, 2);
      this.tableLayoutPanel3.Controls.Add(this._tbCoeffB, 2, 2);
      this.tableLayoutPanel3.Controls.Add(this.label10, 1, 1);
      this.tableLayoutPanel3.Controls.Add(this._tbCoeffA, 2, 1);
      this.tableLayoutPanel3.Controls.Add(this.label13, 0, 1);
      this.tableLayoutPanel3.Controls.Add(label5, 0, 0);
      this.tableLayoutPanel3.Controls.Add(this._cbTCR, 1, 0);
      this.tableLayoutPanel3.Name = "tableLayoutPanel3";
      // 
      // _tbCoeffC
      // 
      this._tbCoeffC.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this._tbCoeffC.Cursor = System.Windows.Forms.Cursors.Arrow;
      resources.ApplyResources(this._tbCoeffC, "_tbCoeffC");
      this._tbCoeffC.Name = "_tbCoeffC";
      this._tbCoeffC.ReadOnly = true;
      this._tbCoeffC.TabStop = false;
      // 
      // label12
      // 
      resources.ApplyResources(this.label12, "label12");
      this.label12.Name = "label12";
      // 
      // label11
      // 
      resources.ApplyResources(this.label11, "label11");
      this.label11.Name = "label11";
      // 
      // _tbCoeffB
      // 
      resources.ApplyResources(this._tbCoeffB, "_tbCoeffB");
      this._tbCoeffB.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this._tbCoeffB.Cursor = System.Windows.Forms.Cursors.Arrow;
      this._tbCoeffB.Name = "_tbCoeffB";
      this._tbCoeffB.ReadOnly = true;
      this._tbCoeffB.TabStop = false;
      // 
      // label10
      // 
      resources.ApplyResources(this.label10, "label10");
      this.label10.Name = "label10";
      // 
      // _tbCoeffA
      // 
      this._tbCoeffA.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this._tbCoeffA.Cursor = System.Windows.Forms.Cursors.Arrow;
      resources.ApplyResources(this._tbCoeffA, "_tbCoeffA");
      this._tbCoeffA.Name = "_tbCoeffA";
      this._tbCoeffA.ReadOnly = true;
      this._tbCoeffA.TabStop = false;
      // 
      // label13
      // 
      resources.ApplyResources(this.label13, "label13");
      this.label13.Name = "label13";
      this.tableLayoutPanel3.SetRowSpan(this.label13, 3);
      // 
      // label5
      // 
      resources.ApplyResources(label5, "label5");
      label5.Name = "label5";
      // 
      // _cbTCR
      // 
      resources.ApplyResources(this._cbTCR, "_cbTCR");
      this.tableLayoutPanel3.SetColumnSpan(this._cbTCR, 2);
      this._cbTCR.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this._cbTCR.FormattingEnabled = true;
      this._cbTCR.Name = "_cbTCR";
      this._cbTCR.SelectedIndexChanged += new System.EventHandler(this.cbTCR_SelectedValueChanged);
      // 
      // label16
      // 
      resources.ApplyResources(label16, "label16");
      label16.Name = "label16";
      // 
      // panel1
      // 
      tableLayoutPanel1.SetColumnSpan(this.panel1, 2);
      this.panel1.Controls.Add(this.label15);
      this.panel1.Controls.Add(this._tbIcePoint);
      resources.ApplyResources(this.panel1, "panel1");
      this.panel1.Name = "panel1";
      // 
      // label15
      // 
      resources.ApplyResources(this.label15, "label15");
      this.label15.Name = "label15";
      // 
      // _tbIcePoint
      // 
      resources.ApplyResources(this._tbIcePoint, "_tbIcePoint");
      this._tbIcePoint.Name = "_tbIcePoint";
      this._tbIcePoint.TextChanged += new System.EventHandler(this._tbIcePoint_TextChanged);
      this._tbIcePoint.Validating += new System.ComponentModel.CancelEventHandler(this._tbIcePoint_Validating);
      this._tbIcePoint.Validated += new System.EventHandler(this._tbIcePoint_Validated);
      // 
      // _cbNumWires
      // 
      resources.ApplyResources(this._cbNumWires, "_cbNumWires");
      this._cbNumWires.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this._cbNumWires.FormattingEnabled = true;
      this._cbNumWires.Items.AddRange(new object[] {
            resources.GetString("_cbNumWires.Items"),
            resources.GetString("_cbNumWires.Items1"),
            resources.GetString("_cbNumWires.Items2")});
      this._cbNumWires.Name = "_cbNumWires";
      this._cbNumWires.SelectedIndexChanged += new System.EventHandler(this._cbNumWires_SelectedIndexChanged);
      // 
      // _clbEnabledUnits
      // 
      this._clbEnabledUnits.CheckOnClick = true;
      tableLayoutPanel1.SetColumnSpan(this._clbEnabledUnits, 2);
      resources.ApplyResources(this._clbEnabledUnits, "_clbEnabledUnits");
      this._clbEnabledUnits.FormattingEnabled = true;
      this._clbEnabledUnits.Name = "_clbEnabledUnits";
      tableLayoutPanel1.SetRowSpan(this._clbEnabledUnits, 2);
      this._clbEnabledUnits.ThreeDCheckBoxes = true;
      this._clbEnabledUnits.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this._clbEnabledUnits_ItemCheck);
      // 
      // panel8
      // 
      this.panel8.Controls.Add(this._tbSerialNumber);
      this.panel8.Controls.Add(this._lblSerialNumber);
      resources.ApplyResources(this.panel8, "panel8");
      this.panel8.Name = "panel8";
      // 
      // _tbSerialNumber
      // 
      resources.ApplyResources(this._tbSerialNumber, "_tbSerialNumber");
      this._tbSerialNumber.Name = "_tbSerialNumber";
      this._tbSerialNumber.TextChanged += new System.EventHandler(this._tbSerialNumber_TextChanged);
      this._tbSerialNumber.Leave += new System.EventHandler(this._tbSerialNumber_Leave);
      this._tbSerialNumber.Validating += new System.ComponentModel.CancelEventHandler(this._tbSerialNumber_Validating);
      this._tbSerialNumber.Validated += new System.EventHandler(this._tbSerialNumber_Validated);
      // 
      // _lblSerialNumber
      // 
      resources.ApplyResources(this._lblSerialNumber, "_lblSerialNumber");
      this._lblSerialNumber.Name = "_lblSerialNumber";
      this._lblSerialNumber.DoubleClick += new System.EventHandler(this._lblSerialNumber_DoubleClick);
      // 
      // _lblFirmwareUpdate
      // 
      resources.ApplyResources(this._lblFirmwareUpdate, "_lblFirmwareUpdate");
      tableLayoutPanel1.SetColumnSpan(this._lblFirmwareUpdate, 2);
      this._lblFirmwareUpdate.Name = "_lblFirmwareUpdate";
      this._toolTip.SetToolTip(this._lblFirmwareUpdate, resources.GetString("_lblFirmwareUpdate.ToolTip"));
      // 
      // label4
      // 
      resources.ApplyResources(label4, "label4");
      label4.Name = "label4";
      // 
      // _tbMessageStore
      // 
      resources.ApplyResources(this._tbMessageStore, "_tbMessageStore");
      tableLayoutPanel1.SetColumnSpan(this._tbMessageStore, 2);
      this._tbMessageStore.Name = "_tbMessageStore";
      this._tbMessageStore.TextChanged += new System.EventHandler(this._tbMessageStore_TextChanged);
      this._tbMessageStore.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this._tbMessageStore_PreviewKeyDown);
      this._tbMessageStore.Validating += new System.ComponentModel.CancelEventHandler(this._tbMessageStore_Validating);
      this._tbMessageStore.Validated += new System.EventHandler(this._tbMessageStore_Validated);
      // 
      // groupBox1
      // 
      tableLayoutPanel1.SetColumnSpan(this.groupBox1, 4);
      this.groupBox1.Controls.Add(this._tableCalData);
      resources.ApplyResources(this.groupBox1, "groupBox1");
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.TabStop = false;
      // 
      // _tableCalData
      // 
      resources.ApplyResources(this._tableCalData, "_tableCalData");
      this._tableCalData.Controls.Add(label9, 0, 0);
      this._tableCalData.Controls.Add(label17, 0, 1);
      this._tableCalData.Controls.Add(label3, 0, 2);
      this._tableCalData.Controls.Add(this._lblCalOn, 1, 0);
      this._tableCalData.Controls.Add(this._lblCalDue, 1, 1);
      this._tableCalData.Controls.Add(this._lblUserspan, 1, 2);
      this._tableCalData.Controls.Add(this._lblRRef, 2, 2);
      this._tableCalData.Controls.Add(this._lblRRefVal, 3, 2);
      this._tableCalData.Controls.Add(this._btnEditCalData, 2, 0);
      this._tableCalData.Name = "_tableCalData";
      // 
      // label17
      // 
      resources.ApplyResources(label17, "label17");
      label17.Name = "label17";
      // 
      // _lblCalOn
      // 
      resources.ApplyResources(this._lblCalOn, "_lblCalOn");
      this._lblCalOn.Name = "_lblCalOn";
      // 
      // _lblCalDue
      // 
      resources.ApplyResources(this._lblCalDue, "_lblCalDue");
      this._lblCalDue.Name = "_lblCalDue";
      // 
      // _lblUserspan
      // 
      resources.ApplyResources(this._lblUserspan, "_lblUserspan");
      this._lblUserspan.Name = "_lblUserspan";
      // 
      // _lblRRef
      // 
      resources.ApplyResources(this._lblRRef, "_lblRRef");
      this._lblRRef.Name = "_lblRRef";
      // 
      // _lblRRefVal
      // 
      resources.ApplyResources(this._lblRRefVal, "_lblRRefVal");
      this._lblRRefVal.Name = "_lblRRefVal";
      // 
      // _btnEditCalData
      // 
      resources.ApplyResources(this._btnEditCalData, "_btnEditCalData");
      this._tableCalData.SetColumnSpan(this._btnEditCalData, 2);
      this._btnEditCalData.Name = "_btnEditCalData";
      this._tableCalData.SetRowSpan(this._btnEditCalData, 2);
      this._btnEditCalData.UseVisualStyleBackColor = true;
      this._btnEditCalData.Click += new System.EventHandler(this._btnEditCalData_Click);
      // 
      // ConfigRTDForm
      // 
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(240)))), ((int)(((byte)(240)))));
      this.ControlBox = false;
      this.Controls.Add(tableLayoutPanel1);
      this.DoubleBuffered = true;
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "ConfigRTDForm";
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
      ((System.ComponentModel.ISupportInitialize)(this._timerValidate)).EndInit();
      tableLayoutPanel1.ResumeLayout(false);
      tableLayoutPanel1.PerformLayout();
      this.tableLayoutPanel3.ResumeLayout(false);
      this.tableLayoutPanel3.PerformLayout();
      this.panel1.ResumeLayout(false);
      this.panel1.PerformLayout();
      this.panel8.ResumeLayout(false);
      this.panel8.PerformLayout();
      this.groupBox1.ResumeLayout(false);
      this._tableCalData.ResumeLayout(false);
      this._tableCalData.PerformLayout();
      this.ResumeLayout(false);

    }

    #endregion

    /// <summary>
    /// Container created first in InitializeComponent; _toolTip is registered with it.
    /// </summary>
    private System.ComponentModel.IContainer components;

    private System.Windows.Forms.Panel panel3;

    private System.Windows.Forms.Label _lblModel;

    private System.Windows.Forms.Label _lblFirmwareVersion;

    private System.Windows.Forms.TextBox _tbMessageStore;
    
    private System.Windows.Forms.ComboBox _cbTCR;
    private System.Windows.Forms.Label label10;
    private System.Windows.Forms.Label label11;
    private System.Windows.Forms.Label label12;
    /// <summary>
    /// Read-only, borderless displays filled only by cbTCR_SelectedValueChanged in E04 format.
    /// </summary>
    private System.Windows.Forms.TextBox _tbCoeffA;
    private System.Windows.Forms.TextBox _tbCoeffB;
    private System.Windows.Forms.TextBox _tbCoeffC;
    private System.Windows.Forms.Label label13;
    private System.Windows.Forms.Label label14;
    /// <summary>
    /// Edited ice point. TextChanged starts the validate timer, and Validating checks the range
    /// again before Validated stores it.
    /// </summary>
    private System.Windows.Forms.TextBox _tbIcePoint;
    private System.Windows.Forms.Label label15;
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel3;
    private System.Windows.Forms.ComboBox _cbNumWires;
    private System.Windows.Forms.Panel panel1;
    /// <summary>
    /// The first entry checked wins, and at least one unit is kept checked.
    /// </summary>
    private System.Windows.Forms.CheckedListBox _clbEnabledUnits;
    private System.Windows.Forms.Panel panel8;
    private System.Windows.Forms.TextBox _tbSerialNumber;
    private System.Windows.Forms.Label _lblSerialNumber;
    private System.Windows.Forms.Label _lblRRefVal;
    private System.Windows.Forms.Label _lblRRef;
    private System.Windows.Forms.Label _lblFirmwareUpdate;

    #region Controls
    /// <summary>
    /// Carries the resource tooltip text for _lblFirmwareUpdate.
    /// </summary>
    private ToolTip _toolTip;
    #endregion

    /**
     * Displays calibration information
     */
    private System.Windows.Forms.Label _lblCalOn;
    private System.Windows.Forms.Label _lblCalDue;
    /// <summary>
    /// Shows the module's user span to five decimals. It changes only through the calibration
    /// dialog.
    /// </summary>
    private System.Windows.Forms.Label _lblUserspan;
    private System.Windows.Forms.Button _btnEditCalData;
    private System.Windows.Forms.GroupBox groupBox1;
    private System.Windows.Forms.TableLayoutPanel _tableCalData;



  }
}
