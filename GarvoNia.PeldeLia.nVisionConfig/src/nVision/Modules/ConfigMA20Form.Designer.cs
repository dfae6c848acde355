using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Common;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision;
using GarvoNia.Modules;
using GarvoNia.Modules.nVisionModules;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules
{
	/// <summary>
	/// A class that encapsulates a control that configures a MA20 module.
	/// </summary>
	public class ConfigMA20Form : ConfigModuleForm
	{
		#region Instance Fields
		private ModuleMA20 _module;																// the module that we're configuring
		#endregion

		#region Designer Fields
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ToolTip _toolTip;
		private System.Windows.Forms.Label _lblModel;
		private System.Windows.Forms.Label _lblSerialNumber;
		private System.Windows.Forms.Label _lblFirmwareVersion;
		private System.Windows.Forms.TextBox _tbMessageStore;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label _lblFirmwareUpdate;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.CheckedListBox _clbEnabledUnits;
		private System.Windows.Forms.Button _btnEditCalData;
		private System.Windows.Forms.Label _lblCalOn;
		private System.Windows.Forms.Label _lblCalDue;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel3;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.Label label14;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.Label _lblUserspan_mA;
		private System.Windows.Forms.Label _lblOffset_mA;
		private System.Windows.Forms.Label _lblUserspan_VDC;
		private System.Windows.Forms.Label _lblOffset_VDC;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.Button _btnSwitchSetupWizard;
		#endregion

		#region Constructor
		/// <summary>
		/// A constructor that initializes the form's controls.
		/// </summary>
		public ConfigMA20Form( )
		{
			InitializeComponent( );
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Stops all display timers.
		/// </summary>
		public override void Deinit( )
		{
			base.Deinit( );
		}

		/// <summary>
		/// Initializes the form for a new module.
		/// </summary>
		public override bool Init( ModulenVision module, FirmwareManager firmwareManager )
		{
			_bValidationEnabled = false;													// don't validate while initializing

			bool bRetVal = base.Init( module, firmwareManager );

			try
			{
				_module = module as ModuleMA20;

				_lblCalOn.Text = _module.CalibrationDate.ToString( "MM/dd/yyyy", new System.Globalization.CultureInfo( "en-US" ) );
				_lblCalDue.Text = _module.CalibrationDueDate.ToString( "MM/dd/yyyy", new System.Globalization.CultureInfo( "en-US" ) );
			}
			catch ( Exception e )
			{
				Trace.TraceError( e.Message );
			}

			try
			{
				_lblModel.Text = _module.Model;
				_lblSerialNumber.Text = _module.SerialNumber;
				_lblFirmwareVersion.Text = _module.FirmwareVersion;
				_tbMessageStore.Text = _module.MessageStore;
				AvailableFirmwareChanged( );

				// update the list of enabled units
				_clbEnabledUnits.Items.Clear( );

				for ( int i = 0; i < _module.AvailableUnits.Count; i++ )
				{
					Unit s = _module.AvailableUnits[i];
					int idx = _clbEnabledUnits.Items.Add( s );

					if ( _module.EnabledUnits.Contains( s ) )
					{
						_clbEnabledUnits.SetItemChecked( idx, true );
					}
				}

				// update cal data
				_lblUserspan_mA.Text = _module.mAUserspan.ToString( "f5" );
				_lblOffset_mA.Text = _module.mAOffset.ToString( "f3" );
				_lblUserspan_VDC.Text = _module.VDCUserspan.ToString( "f5" );
				_lblOffset_VDC.Text = _module.VDCOffset.ToString( "f3" );

				bRetVal = true;
			}
			catch ( Exception e )
			{
				Trace.TraceError( e.Message );
			}
			finally
			{
				_bValidationEnabled = true;
			}

			return bRetVal;
		}
		#endregion

		#region Protected Methods
		private void ConfigMA20Form_Validating( object sender, System.ComponentModel.CancelEventArgs e )
		{
			// Kill the timer
			_timerValidate.Enabled = false;
		}
		#endregion

		#region Event Handlers

		/// <summary>
		/// Our firmware manager has changes
		/// </summary>
		public override void AvailableFirmwareChanged( )
		{
			// show the firmware update icon
			_lblFirmwareUpdate.Visible = _firmwareManager.UpdateAvailable( _module.ProductID,
					_module.FirmwareVersionMajor,
					_module.FirmwareVersionMinor );
		}

		/// <summary>
		/// application settings have changed
		/// </summary>
		public override void ApplicationSettingsChanged( )
		{
			AvailableFirmwareChanged( );
		}

		/// <summary>
		/// The user has started typing in theMessage Store box
		/// </summary>
		private void _tbMessageStore_TextChanged( object sender, EventArgs e )
		{
			if ( _tbMessageStore.Modified )
			{
				_timerValidate.Start( );
			}
		}

		private void _tbMessageStore_Validating( object sender, System.ComponentModel.CancelEventArgs e )
		{
			e.Cancel = ( _tbMessageStore.Text.Length > 33 );	// CR33359 34 maximum characters including the checksum.
		}

		private void _tbMessageStore_Validated( object sender, EventArgs e )
		{
			_module.MessageStore = _tbMessageStore.Text;
		}

		/// <summary>
		/// Process clicks on the enabled units controls.  We don't allow users to have nothing selected.
		/// </summary>
		private void _clbEnabledUnits_ItemCheck( object sender, ItemCheckEventArgs e )
		{
			if ( _clbEnabledUnits.CheckedIndices.Count == 1 && e.NewValue == CheckState.Unchecked )
			{
				e.NewValue = CheckState.Checked;
			}

			if ( _clbEnabledUnits.Items.Count == _module.AvailableUnits.Count )
			{
				// make the list of new units
				List<Unit> enabledUnits = new List<Unit>( );	// hold the enabled units

				for ( int i = 0; i < _clbEnabledUnits.Items.Count; i++ )
				{
					if ( ( i != e.Index && _clbEnabledUnits.GetItemChecked( i ) ) || ( i == e.Index && e.NewValue == CheckState.Checked ) )
					{
						enabledUnits.Add( ( Unit )_clbEnabledUnits.Items[i] );
					}
				}

				_module.EnabledUnits = enabledUnits;
			}
		}

		/// <summary>
		/// Edit CAL data on the module.
		/// </summary>
		private void _btnEditCalData_Click( object sender, EventArgs e )
		{
			EditMA20CalData editCalDataForm = new EditMA20CalData( _module );

			editCalDataForm.Owner = this;
			editCalDataForm.MinCalDate = kDateMinCal;													// the minimum cal date is always the same
			editCalDataForm.CalOn = _module.CalibrationDate;
			editCalDataForm.CalDue = _module.CalibrationDueDate;
			editCalDataForm.UserSpan_mA = _module.mAUserspan;
			editCalDataForm.Offset_mA = _module.mAOffset;
			editCalDataForm.UserSpan_VDC = _module.VDCUserspan;
			editCalDataForm.Offset_VDC = _module.VDCOffset;
			if ( editCalDataForm.ShowDialog( ) == DialogResult.OK )
			{
				// update the module
				_module.CalibrationDate = editCalDataForm.CalOn;
				_lblCalOn.Text = _module.CalibrationDate.ToString( "MM/dd/yyyy", new System.Globalization.CultureInfo( "en-US" ) );
				_module.CalibrationDueDate = editCalDataForm.CalDue;
				_lblCalDue.Text = _module.CalibrationDueDate.ToString( "MM/dd/yyyy", new System.Globalization.CultureInfo( "en-US" ) );
				_module.mAUserspan = editCalDataForm.UserSpan_mA;
				_lblUserspan_mA.Text = _module.mAUserspan.ToString( "f5" );
				_module.mAOffset = editCalDataForm.Offset_mA;
				_lblOffset_mA.Text = _module.mAOffset.ToString( "f3" );
			    _module.VDCUserspan = editCalDataForm.UserSpan_VDC;
			    _lblUserspan_VDC.Text = _module.VDCUserspan.ToString( "f5" );
			    _module.VDCOffset = editCalDataForm.Offset_VDC;
			    _lblOffset_VDC.Text = _module.VDCOffset.ToString( "f3" );
			}

			editCalDataForm.Dispose( );
		}


		/// <summary>
		/// launches the switch calibration methods.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _btnSwitchSetupWizard_Click( object sender, EventArgs e )
		{
			try
			{
				var chassis = _module.Chassis as ChassisnVision;

				// if the enabled units are unsaved, don't allow it.
				if ( _module.HasChanges && _module.PropBag.GetProperty( "PROPKEY_ENABLEDUNITS" ).IsChanged )
				{
					throw new InvalidOperationException( Properties.Resources.UpdateGaugeBeforeSwitchCalibration );
				}

				if ( chassis.IsRecording )
				{
					throw new InvalidOperationException( Properties.Resources.StopRecordingBeforeSwitchCalibration );
				}

				if ( !_module.EnabledUnits.Contains( new Unit( Unit.Units.csF5 ) ) )
				{
					throw new InvalidOperationException( Properties.Resources.SwitchUnitNotAvailable );
				}

				SwitchTestCalibrationForm s = new SwitchTestCalibrationForm( _module );
				s.Owner = this;

				if ( DialogResult.OK == s.ShowDialog( ) )
				{
					//resave changed data
					_module.SwitchOffset = s.Offset;
					_module.SwitchUserspan = s.Userspan;
				}

				s.Dispose( );
			}
			catch( InvalidOperationException ex)
			{
				GarvoNia.Common.Util.TalviTro.Show( ex.Message );

			}
			catch { }				// if all else fails, just ignore anything that happens
		}
		#endregion

		private void _tbMessageStore_PreviewKeyDown( object sender, PreviewKeyDownEventArgs e )
		{
			if ( e.Control && e.KeyCode == Keys.A )
			{
				_tbMessageStore.SelectAll( );
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) )
			{
				components.Dispose( );
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent( )
		{
			this.components = new System.ComponentModel.Container( );
			System.Windows.Forms.Label label8;
			System.Windows.Forms.Label label2;
			System.Windows.Forms.Label label4;
			System.Windows.Forms.Label label1;
			System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
			System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
			System.Windows.Forms.Panel panel3;
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( ConfigMA20Form ) );
			this.groupBox1 = new System.Windows.Forms.GroupBox( );
			this.tableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel( );
			this.label9 = new System.Windows.Forms.Label( );
			this._lblCalOn = new System.Windows.Forms.Label( );
			this.label11 = new System.Windows.Forms.Label( );
			this._lblCalDue = new System.Windows.Forms.Label( );
			this.label13 = new System.Windows.Forms.Label( );
			this.label14 = new System.Windows.Forms.Label( );
			this.label5 = new System.Windows.Forms.Label( );
			this.label10 = new System.Windows.Forms.Label( );
			this._lblUserspan_mA = new System.Windows.Forms.Label( );
			this._lblOffset_mA = new System.Windows.Forms.Label( );
			this._lblUserspan_VDC = new System.Windows.Forms.Label( );
			this._lblOffset_VDC = new System.Windows.Forms.Label( );
			this._btnEditCalData = new System.Windows.Forms.Button( );
			this._lblModel = new System.Windows.Forms.Label( );
			this._lblSerialNumber = new System.Windows.Forms.Label( );
			this._lblFirmwareVersion = new System.Windows.Forms.Label( );
			this._lblFirmwareUpdate = new System.Windows.Forms.Label( );
			this.label6 = new System.Windows.Forms.Label( );
			this._clbEnabledUnits = new System.Windows.Forms.CheckedListBox( );
			this._tbMessageStore = new System.Windows.Forms.TextBox( );
			this.label12 = new System.Windows.Forms.Label( );
			this._btnSwitchSetupWizard = new System.Windows.Forms.Button( );
			this._toolTip = new System.Windows.Forms.ToolTip( this.components );
			label8 = new System.Windows.Forms.Label( );
			label2 = new System.Windows.Forms.Label( );
			label4 = new System.Windows.Forms.Label( );
			label1 = new System.Windows.Forms.Label( );
			tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel( );
			tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel( );
			panel3 = new System.Windows.Forms.Panel( );
			( ( System.ComponentModel.ISupportInitialize )( this._timerValidate ) ).BeginInit( );
			tableLayoutPanel1.SuspendLayout( );
			this.groupBox1.SuspendLayout( );
			this.tableLayoutPanel3.SuspendLayout( );
			tableLayoutPanel2.SuspendLayout( );
			this.SuspendLayout( );
			//
			// _timerValidate
			//
			this._timerValidate.Enabled = false;
			//
			// label8
			//
			resources.ApplyResources( label8, "label8" );
			label8.Name = "label8";
			//
			// label2
			//
			resources.ApplyResources( label2, "label2" );
			label2.Name = "label2";
			//
			// label4
			//
			resources.ApplyResources( label4, "label4" );
			label4.Name = "label4";
			//
			// label1
			//
			resources.ApplyResources( label1, "label1" );
			label1.Name = "label1";
			//
			// tableLayoutPanel1
			//
			tableLayoutPanel1.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources( tableLayoutPanel1, "tableLayoutPanel1" );
			tableLayoutPanel1.Controls.Add( this.groupBox1, 0, 4 );
			tableLayoutPanel1.Controls.Add( label1, 0, 1 );
			tableLayoutPanel1.Controls.Add( label2, 0, 3 );
			tableLayoutPanel1.Controls.Add( label8, 0, 2 );
			tableLayoutPanel1.Controls.Add( this._lblModel, 1, 1 );
			tableLayoutPanel1.Controls.Add( this._lblSerialNumber, 1, 2 );
			tableLayoutPanel1.Controls.Add( this._lblFirmwareVersion, 1, 3 );
			tableLayoutPanel1.Controls.Add( this._lblFirmwareUpdate, 2, 3 );
			tableLayoutPanel1.Controls.Add( this.label6, 0, 7 );
			tableLayoutPanel1.Controls.Add( this._clbEnabledUnits, 1, 7 );
			tableLayoutPanel1.Controls.Add( label4, 0, 6 );
			tableLayoutPanel1.Controls.Add( this._tbMessageStore, 1, 6 );
			tableLayoutPanel1.Controls.Add( this.label12, 0, 5 );
			tableLayoutPanel1.Controls.Add( this._btnSwitchSetupWizard, 1, 5 );
			tableLayoutPanel1.Name = "tableLayoutPanel1";
			//
			// groupBox1
			//
			tableLayoutPanel1.SetColumnSpan( this.groupBox1, 5 );
			this.groupBox1.Controls.Add( this.tableLayoutPanel3 );
			resources.ApplyResources( this.groupBox1, "groupBox1" );
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.TabStop = false;
			//
			// tableLayoutPanel3
			//
			resources.ApplyResources( this.tableLayoutPanel3, "tableLayoutPanel3" );
			this.tableLayoutPanel3.Controls.Add( this.label9, 0, 0 );
			this.tableLayoutPanel3.Controls.Add( this._lblCalOn, 1, 0 );
			this.tableLayoutPanel3.Controls.Add( this.label11, 0, 1 );
			this.tableLayoutPanel3.Controls.Add( this._lblCalDue, 1, 1 );
			this.tableLayoutPanel3.Controls.Add( tableLayoutPanel2, 0, 3 );
			this.tableLayoutPanel3.Controls.Add( this._btnEditCalData, 2, 0 );
			this.tableLayoutPanel3.Name = "tableLayoutPanel3";
			//
			// label9
			//
			resources.ApplyResources( this.label9, "label9" );
			this.label9.Name = "label9";
			//
			// _lblCalOn
			//
			resources.ApplyResources( this._lblCalOn, "_lblCalOn" );
			this._lblCalOn.Name = "_lblCalOn";
			//
			// label11
			//
			resources.ApplyResources( this.label11, "label11" );
			this.label11.Name = "label11";
			//
			// _lblCalDue
			//
			resources.ApplyResources( this._lblCalDue, "_lblCalDue" );
			this._lblCalDue.Name = "_lblCalDue";
			//
			// tableLayoutPanel2
			//
			resources.ApplyResources( tableLayoutPanel2, "tableLayoutPanel2" );
			this.tableLayoutPanel3.SetColumnSpan( tableLayoutPanel2, 3 );
			tableLayoutPanel2.Controls.Add( this.label13, 1, 0 );
			tableLayoutPanel2.Controls.Add( this.label14, 2, 0 );
			tableLayoutPanel2.Controls.Add( this.label5, 0, 1 );
			tableLayoutPanel2.Controls.Add( this.label10, 0, 2 );
			tableLayoutPanel2.Controls.Add( this._lblUserspan_mA, 1, 1 );
			tableLayoutPanel2.Controls.Add( this._lblOffset_mA, 2, 1 );
			tableLayoutPanel2.Controls.Add( this._lblUserspan_VDC, 1, 2 );
			tableLayoutPanel2.Controls.Add( this._lblOffset_VDC, 2, 2 );
			tableLayoutPanel2.Name = "tableLayoutPanel2";
			//
			// label13
			//
			resources.ApplyResources( this.label13, "label13" );
			this.label13.Name = "label13";
			//
			// label14
			//
			resources.ApplyResources( this.label14, "label14" );
			this.label14.Name = "label14";
			//
			// label5
			//
			resources.ApplyResources( this.label5, "label5" );
			this.label5.Name = "label5";
			//
			// label10
			//
			resources.ApplyResources( this.label10, "label10" );
			this.label10.Name = "label10";
			//
			// _lblUserspan_mA
			//
			resources.ApplyResources( this._lblUserspan_mA, "_lblUserspan_mA" );
			this._lblUserspan_mA.Name = "_lblUserspan_mA";
			//
			// _lblOffset_mA
			//
			resources.ApplyResources( this._lblOffset_mA, "_lblOffset_mA" );
			this._lblOffset_mA.Name = "_lblOffset_mA";
			//
			// _lblUserspan_VDC
			//
			resources.ApplyResources( this._lblUserspan_VDC, "_lblUserspan_VDC" );
			this._lblUserspan_VDC.Name = "_lblUserspan_VDC";
			//
			// _lblOffset_VDC
			//
			resources.ApplyResources( this._lblOffset_VDC, "_lblOffset_VDC" );
			this._lblOffset_VDC.Name = "_lblOffset_VDC";
			//
			// _btnEditCalData
			//
			resources.ApplyResources( this._btnEditCalData, "_btnEditCalData" );
			this._btnEditCalData.Name = "_btnEditCalData";
			this.tableLayoutPanel3.SetRowSpan( this._btnEditCalData, 2 );
			this._btnEditCalData.UseVisualStyleBackColor = true;
			this._btnEditCalData.Click += new System.EventHandler( this._btnEditCalData_Click );
			//
			// _lblModel
			//
			resources.ApplyResources( this._lblModel, "_lblModel" );
			this._lblModel.Name = "_lblModel";
			//
			// _lblSerialNumber
			//
			resources.ApplyResources( this._lblSerialNumber, "_lblSerialNumber" );
			this._lblSerialNumber.Name = "_lblSerialNumber";
			//
			// _lblFirmwareVersion
			//
			resources.ApplyResources( this._lblFirmwareVersion, "_lblFirmwareVersion" );
			this._lblFirmwareVersion.Name = "_lblFirmwareVersion";
			//
			// _lblFirmwareUpdate
			//
			resources.ApplyResources( this._lblFirmwareUpdate, "_lblFirmwareUpdate" );
			tableLayoutPanel1.SetColumnSpan( this._lblFirmwareUpdate, 2 );
			this._lblFirmwareUpdate.Name = "_lblFirmwareUpdate";
			this._toolTip.SetToolTip( this._lblFirmwareUpdate, resources.GetString( "_lblFirmwareUpdate.ToolTip" ) );
			//
			// label6
			//
			resources.ApplyResources( this.label6, "label6" );
			this.label6.Name = "label6";
			//
			// _clbEnabledUnits
			//
			resources.ApplyResources( this._clbEnabledUnits, "_clbEnabledUnits" );
			this._clbEnabledUnits.CheckOnClick = true;
			tableLayoutPanel1.SetColumnSpan( this._clbEnabledUnits, 2 );
			this._clbEnabledUnits.FormattingEnabled = true;
			this._clbEnabledUnits.Items.AddRange( new object[] {
				resources.GetString( "_clbEnabledUnits.Items" ),
				resources.GetString( "_clbEnabledUnits.Items1" ),
				resources.GetString( "_clbEnabledUnits.Items2" ),
				resources.GetString( "_clbEnabledUnits.Items3" ),
				resources.GetString( "_clbEnabledUnits.Items4" )} );
			this._clbEnabledUnits.Name = "_clbEnabledUnits";
			tableLayoutPanel1.SetRowSpan( this._clbEnabledUnits, 3 );
			this._clbEnabledUnits.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler( this._clbEnabledUnits_ItemCheck );
			//
			// _tbMessageStore
			//
			resources.ApplyResources( this._tbMessageStore, "_tbMessageStore" );
			tableLayoutPanel1.SetColumnSpan( this._tbMessageStore, 2 );
			this._tbMessageStore.Name = "_tbMessageStore";
			this._tbMessageStore.TextChanged += new System.EventHandler( this._tbMessageStore_TextChanged );
			this._tbMessageStore.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler( this._tbMessageStore_PreviewKeyDown );
			this._tbMessageStore.Validating += new System.ComponentModel.CancelEventHandler( this._tbMessageStore_Validating );
			this._tbMessageStore.Validated += new System.EventHandler( this._tbMessageStore_Validated );
			//
			// label12
			//
			resources.ApplyResources( this.label12, "label12" );
			this.label12.Name = "label12";
			//
			// _btnSwitchSetupWizard
			//
			resources.ApplyResources( this._btnSwitchSetupWizard, "_btnSwitchSetupWizard" );
			this._btnSwitchSetupWizard.Name = "_btnSwitchSetupWizard";
			this._btnSwitchSetupWizard.UseVisualStyleBackColor = true;
			this._btnSwitchSetupWizard.Click += new System.EventHandler( this._btnSwitchSetupWizard_Click );
			//
			// panel3
			//
			panel3.BackColor = System.Drawing.Color.Transparent;
			panel3.BackgroundImage = Properties.Resources.MA20Transparent_200;
			resources.ApplyResources( panel3, "panel3" );
			panel3.Name = "panel3";
			//
			// ConfigMA20Form
			//
			resources.ApplyResources( this, "$this" );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.FromArgb( 240, 240, 240 );
			this.Controls.Add( panel3 );
			this.Controls.Add( tableLayoutPanel1 );
			this.DoubleBuffered = true;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "ConfigMA20Form";
			this.Validating += new System.ComponentModel.CancelEventHandler( this.ConfigMA20Form_Validating );
			( ( System.ComponentModel.ISupportInitialize )( this._timerValidate ) ).EndInit( );
			tableLayoutPanel1.ResumeLayout( false );
			tableLayoutPanel1.PerformLayout( );
			this.groupBox1.ResumeLayout( false );
			this.tableLayoutPanel3.ResumeLayout( false );
			this.tableLayoutPanel3.PerformLayout( );
			tableLayoutPanel2.ResumeLayout( false );
			tableLayoutPanel2.PerformLayout( );
			this.ResumeLayout( false );
		}
		#endregion
	}
}
