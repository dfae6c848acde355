using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using GarvoNia.Modules.nVisionModules;
using GarvoNia.PeldeLia.nVisionConfig.Properties;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules
{
	/// <summary>
	/// A class that encapsulates a control that configures a pressure module.
	/// </summary>
	public class ConfigPressureForm : ConfigModuleForm
	{
		#region Instance Fields
		protected ModulePressure _module;												// the module that we're configuring
		#endregion

		#region Designer Fields
		private System.ComponentModel.IContainer components;
		protected System.Windows.Forms.TableLayoutPanel _tableLayout;
		protected System.Windows.Forms.Panel _panelImage;
		private System.Windows.Forms.Label _lblModel;
		private System.Windows.Forms.Label _lblSerialNumber;
		private System.Windows.Forms.Label _lblFirmwareVersion;
		private System.Windows.Forms.Label _lblFirmwareUpdate;
		private System.Windows.Forms.TextBox _tbMessageStore;
		protected System.Windows.Forms.CheckedListBox _clbEnabledUnits;
		private System.Windows.Forms.GroupBox _groupCalData;
		private System.Windows.Forms.TableLayoutPanel _tableCalData;
		private System.Windows.Forms.Label _lblCalOn;
		private System.Windows.Forms.Label _lblCalDue;
		private System.Windows.Forms.Label _lblUserspan;
		private System.Windows.Forms.Label _lblOffset;
		private System.Windows.Forms.Label _lblCalibratedBy;
		private System.Windows.Forms.Button _btnEditCalData;
		private System.Windows.Forms.GroupBox _groupUserUnit;
		private System.Windows.Forms.TableLayoutPanel _tableUserUnit;
		private System.Windows.Forms.TextBox _tbUserUnitName;
		private System.Windows.Forms.TextBox _tbUserUnitSlope;
		private System.Windows.Forms.Label _lblUserUnitBase;
		#endregion

		#region Constructor
		/// <summary>
		/// A constructor that initializes the form's controls.
		/// </summary>
		public ConfigPressureForm( )
		{
			InitializeComponent( );
		}
		#endregion

		#region Public Methods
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
				// With any other module type this is null and the next line throws. The catch
				// below logs it, and Init returns the base result.
				_module = module as ModulePressure;

				_lblModel.Text = _module.Model;
				_lblSerialNumber.Text = _module.SerialNumber;
				_lblFirmwareVersion.Text = _module.FirmwareVersion;
				_tbMessageStore.Text = _module.MessageStore;
				// This needs the firmware manager, so it must follow base.Init.
				AvailableFirmwareChanged( );

				// update the list of enabled units
				_clbEnabledUnits.Items.Clear( );
				for ( int i = 0; i < _module.AvailableUnits.Count; i++ )
				{
					_module.AvailableUnits[i].StringMode = Unit.ToStringMode.Verbose;
					int idx = _clbEnabledUnits.Items.Add( _module.AvailableUnits[i] );
					if ( _module.EnabledUnits.Contains( _module.AvailableUnits[i] ) )
					{
						// SetItemChecked raises ItemCheck while the list is only partly filled.
						// The count check in that handler keeps EnabledUnits from being
						// overwritten here.
						_clbEnabledUnits.SetItemChecked( idx, true );
					}
				}

				// update cal data
				ShowCalData( );

				// update the user unit
				_tbUserUnitName.Text = _module.UserUnitName;
				// This is written with the current culture, the same culture float.TryParse uses
				// when the slope is validated, so the shown text parses back.
				_tbUserUnitSlope.Text = _module.UserUnitSlope.ToString( );
				_lblUserUnitBase.Text = string.Format( "per 1 {0}", new Unit( _module.UserUnit.BaseUnit ).ShortName );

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

		#region Event Handlers
		/// <summary>
		/// Our firmware manager has changes
		/// </summary>
		public override void AvailableFirmwareChanged( )
		{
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

		private void ShowCalData( )
		{
			// A fixed en-US culture keeps the month/day/year layout in every locale. For example,
			// 1 January 2009 shows as "01/01/2009".
			_lblCalOn.Text = _module.CalibrationDate.ToString( "MM/dd/yyyy", new System.Globalization.CultureInfo( "en-US" ) );
			_lblCalDue.Text = _module.CalibrationDueDate.ToString( "MM/dd/yyyy", new System.Globalization.CultureInfo( "en-US" ) );
			_lblUserspan.Text = _module.UserSpan.ToString( "f5" );
			// The module keeps the offset in PSIG. It is converted to the default unit and shown
			// with that unit's precision, so a precision of 2 gives the "f2" format.
			_lblOffset.Text = string.Format( "{0} {1}", Unit.Convert( _module.UserOffset, Unit.Units.PSIG, _module.DefaultUnit.Value ).ToString( "f" + _module.GetPrecision( _module.DefaultUnit.Value ) ), _module.DefaultUnit.ShortName );
			// a span of 1 with no offset is the factory calibration
			_lblCalibratedBy.Text = ( 1.0f == _module.UserSpan && 0.0f == _module.UserOffset ) ? Resources.FactoryCalibrated : Resources.UserCalibrated;
		}

		/// <summary>
		/// Edit CAL data on the module.
		/// </summary>
		private void _btnEditCalData_Click( object sender, EventArgs e )
		{
			EditPressureCalData editCal = new EditPressureCalData( _module );
			editCal.Owner = this;
			editCal.CalOn = _module.CalibrationDate;
			editCal.CalDue = _module.CalibrationDueDate;
			editCal.UserOffset = _module.UserOffset;										// the offset is kept in PSIG
			editCal.OffsetDisplayUnit = _module.DefaultUnit;
			editCal.ShowUserOffset = true;

			// Module values change only on OK. Cancel leaves them as they were.
			if ( DialogResult.OK == editCal.ShowDialog( ) )
			{
				_module.CalibrationDate = editCal.CalOn;
				_module.CalibrationDueDate = editCal.CalDue;
				_module.UserSpan = editCal.UserSpan;
				_module.UserOffset = (float)editCal.UserOffset;
				ShowCalData( );
			}

			editCal.Dispose( );
		}

		private void _tbMessageStore_TextChanged( object sender, EventArgs e )
		{
			// Modified is set only by user edits, so the Text assignment in Init does not start
			// the timer.
			if ( _tbMessageStore.Modified )
			{
				_timerValidate.Start( );
			}
		}

		private void _tbMessageStore_Validating( object sender, CancelEventArgs e )
		{
			// The limit matches the box's MaxLength of 33. No message is shown: cancelling just
			// keeps focus in the box, and the module is updated only in Validated.
			e.Cancel = ( _tbMessageStore.Text.Length > 33 );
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
			// ItemCheck fires before the change, so a count of 1 means the last checked unit is
			// being cleared. It is forced back so at least one unit stays enabled.
			if ( _clbEnabledUnits.CheckedIndices.Count == 1 && e.NewValue == CheckState.Unchecked )
			{
				e.NewValue = CheckState.Checked;
			}

			if ( _clbEnabledUnits.Items.Count == _module.AvailableUnits.Count )
			{
				List<Unit> enabledUnits = new List<Unit>( );
				for ( int i = 0; i < _clbEnabledUnits.Items.Count; i++ )
				{
					// GetItemChecked still reports the old state for e.Index, so that item's new
					// state comes from e.NewValue.
					if ( ( i != e.Index && _clbEnabledUnits.GetItemChecked( i ) ) || ( i == e.Index && e.NewValue == CheckState.Checked ) )
					{
						enabledUnits.Add( _module.AvailableUnits[i] );		// the module's own: an edited user unit no longer equals the copy listed at Init
					}
				}
				_module.EnabledUnits = enabledUnits;
			}
		}

		private void _tbUserUnitName_Validating( object sender, CancelEventArgs e )
		{
			// Empty or whitespace-only names are rejected. No check runs while Init has validation
			// turned off.
			if ( _bValidationEnabled && 0 == _tbUserUnitName.Text.Trim( ).Length )
			{
				_timerValidate.Enabled = false;
				e.Cancel = true;
				TalviTro.Show( Resources.InvalidUserUnitName );
				_tbUserUnitName.Focus( );
			}
		}

		private void _tbUserUnitName_Validated( object sender, EventArgs e )
		{
			if ( _module.UserUnitName != _tbUserUnitName.Text.Trim( ) )
			{
				_module.UserUnitName = _tbUserUnitName.Text.Trim( );
			}
		}

		private void _tbUserUnitSlope_Validating( object sender, CancelEventArgs e )
		{
			float slope;
			// Text that fails to parse in the current culture is rejected, and so is a slope of
			// exactly zero, such as "0.0".
			if ( _bValidationEnabled && ( !float.TryParse( _tbUserUnitSlope.Text, out slope ) || 0 == slope ) )
			{
				_timerValidate.Enabled = false;
				e.Cancel = true;
				TalviTro.Show( "Please enter a user unit value other than zero." );
				_tbUserUnitSlope.SelectAll( );
				_tbUserUnitSlope.Focus( );
			}
		}

		private void _tbUserUnitSlope_Validated( object sender, EventArgs e )
		{
			float slope = Convert.ToSingle( _tbUserUnitSlope.Text );
			if ( _module.UserUnitSlope != slope )
			{
				_module.UserUnitSlope = slope;
			}
		}

		private void _tbMessageStore_PreviewKeyDown( object sender, PreviewKeyDownEventArgs e )
		{
			if ( e.Control && e.KeyCode == Keys.A )
			{
				_tbMessageStore.SelectAll( );
			}
		}

		private void ConfigPressureForm_Validating( object sender, CancelEventArgs e )
		{
			// This stops a pending tick so that leaving the form does not trigger a second
			// full-form validation.
			_timerValidate.Enabled = false;
		}
		#endregion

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

		private static Label NewLabel( string text )
		{
			Label label = new System.Windows.Forms.Label( );
			label.Anchor = System.Windows.Forms.AnchorStyles.Left;
			label.AutoSize = true;
			label.Text = text;
			return label;
		}

		private void InitializeComponent( )
		{
			this.components = new System.ComponentModel.Container( );
			ToolTip toolTip = new System.Windows.Forms.ToolTip( this.components );
			this._tableLayout = new System.Windows.Forms.TableLayoutPanel( );
			this._panelImage = new System.Windows.Forms.Panel( );
			this._lblModel = NewLabel( string.Empty );
			this._lblSerialNumber = NewLabel( string.Empty );
			this._lblFirmwareVersion = NewLabel( string.Empty );
			this._lblFirmwareUpdate = NewLabel( "Update available" );
			this._tbMessageStore = new System.Windows.Forms.TextBox( );
			this._clbEnabledUnits = new System.Windows.Forms.CheckedListBox( );
			this._groupCalData = new System.Windows.Forms.GroupBox( );
			this._tableCalData = new System.Windows.Forms.TableLayoutPanel( );
			this._lblCalOn = NewLabel( string.Empty );
			this._lblCalDue = NewLabel( string.Empty );
			this._lblUserspan = NewLabel( string.Empty );
			this._lblOffset = NewLabel( string.Empty );
			this._lblCalibratedBy = NewLabel( string.Empty );
			this._btnEditCalData = new System.Windows.Forms.Button( );
			this._groupUserUnit = new System.Windows.Forms.GroupBox( );
			this._tableUserUnit = new System.Windows.Forms.TableLayoutPanel( );
			this._tbUserUnitName = new System.Windows.Forms.TextBox( );
			this._tbUserUnitSlope = new System.Windows.Forms.TextBox( );
			this._lblUserUnitBase = NewLabel( string.Empty );
			this._tableLayout.SuspendLayout( );
			this._groupCalData.SuspendLayout( );
			this._tableCalData.SuspendLayout( );
			this._groupUserUnit.SuspendLayout( );
			this._tableUserUnit.SuspendLayout( );
			this.SuspendLayout( );
			//
			// _tableLayout
			//
			this._tableLayout.ColumnCount = 3;
			this._tableLayout.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.AutoSize ) );
			this._tableLayout.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.Absolute, 260F ) );
			this._tableLayout.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.Percent, 100F ) );
			this._tableLayout.Dock = System.Windows.Forms.DockStyle.Fill;
			this._tableLayout.Name = "_tableLayout";
			this._tableLayout.Padding = new System.Windows.Forms.Padding( 6 );
			this._tableLayout.RowCount = 8;
			for ( int i = 0; i < 4; i++ )
			{
				this._tableLayout.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Absolute, 26F ) );
			}
			this._tableLayout.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Absolute, 110F ) );
			this._tableLayout.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.AutoSize ) );
			this._tableLayout.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.AutoSize ) );
			this._tableLayout.RowStyles.Add( new System.Windows.Forms.RowStyle( System.Windows.Forms.SizeType.Percent, 100F ) );
			this._tableLayout.TabIndex = 0;
			this._tableLayout.Controls.Add( NewLabel( "Model:" ), 0, 0 );
			this._tableLayout.Controls.Add( this._lblModel, 1, 0 );
			this._tableLayout.Controls.Add( NewLabel( "Serial Number:" ), 0, 1 );
			this._tableLayout.Controls.Add( this._lblSerialNumber, 1, 1 );
			this._tableLayout.Controls.Add( NewLabel( "Firmware Version:" ), 0, 2 );
			this._tableLayout.Controls.Add( this._lblFirmwareVersion, 1, 2 );
			this._tableLayout.Controls.Add( this._lblFirmwareUpdate, 2, 2 );
			this._tableLayout.Controls.Add( NewLabel( "Message Store:" ), 0, 3 );
			this._tableLayout.Controls.Add( this._tbMessageStore, 1, 3 );
			this._tableLayout.Controls.Add( NewLabel( "Enabled Units:" ), 0, 4 );
			this._tableLayout.Controls.Add( this._clbEnabledUnits, 1, 4 );
			this._tableLayout.Controls.Add( this._panelImage, 2, 0 );
			this._tableLayout.SetRowSpan( this._panelImage, 2 );
			this._tableLayout.Controls.Add( this._groupCalData, 0, 5 );
			this._tableLayout.SetColumnSpan( this._groupCalData, 3 );
			this._tableLayout.Controls.Add( this._groupUserUnit, 0, 6 );
			this._tableLayout.SetColumnSpan( this._groupUserUnit, 3 );
			//
			// _panelImage
			//
			this._panelImage.BackgroundImage = global::GarvoNia.PeldeLia.nVisionConfig.Properties.Resources.PressureTransparent_200;
			this._panelImage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this._panelImage.Dock = System.Windows.Forms.DockStyle.Fill;
			this._panelImage.Name = "_panelImage";
			//
			// _lblFirmwareUpdate
			//
			this._lblFirmwareUpdate.ForeColor = System.Drawing.Color.Blue;
			this._lblFirmwareUpdate.Name = "_lblFirmwareUpdate";
			this._lblFirmwareUpdate.Visible = false;
			toolTip.SetToolTip( this._lblFirmwareUpdate, "A firmware update is available for this module." );
			//
			// _tbMessageStore
			//
			this._tbMessageStore.Dock = System.Windows.Forms.DockStyle.Fill;
			this._tbMessageStore.MaxLength = 33;
			this._tbMessageStore.Name = "_tbMessageStore";
			this._tbMessageStore.TabIndex = 1;
			this._tbMessageStore.TextChanged += new System.EventHandler( this._tbMessageStore_TextChanged );
			this._tbMessageStore.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler( this._tbMessageStore_PreviewKeyDown );
			this._tbMessageStore.Validating += new System.ComponentModel.CancelEventHandler( this._tbMessageStore_Validating );
			this._tbMessageStore.Validated += new System.EventHandler( this._tbMessageStore_Validated );
			//
			// _clbEnabledUnits
			//
			this._clbEnabledUnits.CheckOnClick = true;
			this._clbEnabledUnits.Dock = System.Windows.Forms.DockStyle.Fill;
			this._clbEnabledUnits.FormattingEnabled = true;
			this._clbEnabledUnits.Name = "_clbEnabledUnits";
			this._clbEnabledUnits.TabIndex = 2;
			this._clbEnabledUnits.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler( this._clbEnabledUnits_ItemCheck );
			//
			// _groupCalData
			//
			this._groupCalData.AutoSize = true;
			this._groupCalData.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this._groupCalData.Controls.Add( this._tableCalData );
			this._groupCalData.Name = "_groupCalData";
			this._groupCalData.TabIndex = 3;
			this._groupCalData.TabStop = false;
			this._groupCalData.Text = "Calibration";
			//
			// _tableCalData
			//
			this._tableCalData.AutoSize = true;
			this._tableCalData.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this._tableCalData.Location = new System.Drawing.Point( 6, 19 );
			this._tableCalData.ColumnCount = 4;
			this._tableCalData.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.AutoSize ) );
			this._tableCalData.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.Absolute, 140F ) );
			this._tableCalData.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.AutoSize ) );
			this._tableCalData.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.AutoSize ) );
			this._tableCalData.Name = "_tableCalData";
			this._tableCalData.RowCount = 3;
			this._tableCalData.Controls.Add( NewLabel( "Calibrated On:" ), 0, 0 );
			this._tableCalData.Controls.Add( this._lblCalOn, 1, 0 );
			this._tableCalData.Controls.Add( NewLabel( "Calibration Due:" ), 0, 1 );
			this._tableCalData.Controls.Add( this._lblCalDue, 1, 1 );
			this._tableCalData.Controls.Add( NewLabel( "Calibration:" ), 0, 2 );
			this._tableCalData.Controls.Add( this._lblCalibratedBy, 1, 2 );
			this._tableCalData.Controls.Add( NewLabel( "Userspan:" ), 2, 0 );
			this._tableCalData.Controls.Add( this._lblUserspan, 3, 0 );
			this._tableCalData.Controls.Add( NewLabel( "Offset:" ), 2, 1 );
			this._tableCalData.Controls.Add( this._lblOffset, 3, 1 );
			this._tableCalData.Controls.Add( this._btnEditCalData, 2, 2 );
			this._tableCalData.SetColumnSpan( this._btnEditCalData, 2 );
			//
			// _btnEditCalData
			//
			this._btnEditCalData.AutoSize = true;
			this._btnEditCalData.MinimumSize = new System.Drawing.Size( 150, 23 );
			this._btnEditCalData.Name = "_btnEditCalData";
			this._btnEditCalData.TabIndex = 0;
			this._btnEditCalData.Text = "Edit Calibration Data...";
			this._btnEditCalData.UseVisualStyleBackColor = true;
			this._btnEditCalData.Click += new System.EventHandler( this._btnEditCalData_Click );
			//
			// _groupUserUnit
			//
			this._groupUserUnit.AutoSize = true;
			this._groupUserUnit.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this._groupUserUnit.Controls.Add( this._tableUserUnit );
			this._groupUserUnit.Name = "_groupUserUnit";
			this._groupUserUnit.TabIndex = 4;
			this._groupUserUnit.TabStop = false;
			this._groupUserUnit.Text = "User Unit";
			//
			// _tableUserUnit
			//
			this._tableUserUnit.AutoSize = true;
			this._tableUserUnit.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this._tableUserUnit.Location = new System.Drawing.Point( 6, 19 );
			this._tableUserUnit.ColumnCount = 3;
			this._tableUserUnit.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.AutoSize ) );
			this._tableUserUnit.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.Absolute, 140F ) );
			this._tableUserUnit.ColumnStyles.Add( new System.Windows.Forms.ColumnStyle( System.Windows.Forms.SizeType.AutoSize ) );
			this._tableUserUnit.Name = "_tableUserUnit";
			this._tableUserUnit.RowCount = 2;
			this._tableUserUnit.Controls.Add( NewLabel( "Name:" ), 0, 0 );
			this._tableUserUnit.Controls.Add( this._tbUserUnitName, 1, 0 );
			this._tableUserUnit.Controls.Add( NewLabel( Resources.UserUnitGaugeReading ), 0, 1 );
			this._tableUserUnit.Controls.Add( this._tbUserUnitSlope, 1, 1 );
			this._tableUserUnit.Controls.Add( this._lblUserUnitBase, 2, 1 );
			//
			// _tbUserUnitName
			//
			this._tbUserUnitName.Dock = System.Windows.Forms.DockStyle.Fill;
			this._tbUserUnitName.MaxLength = 11;
			this._tbUserUnitName.Name = "_tbUserUnitName";
			this._tbUserUnitName.TabIndex = 0;
			this._tbUserUnitName.Validating += new System.ComponentModel.CancelEventHandler( this._tbUserUnitName_Validating );
			this._tbUserUnitName.Validated += new System.EventHandler( this._tbUserUnitName_Validated );
			//
			// _tbUserUnitSlope
			//
			this._tbUserUnitSlope.Dock = System.Windows.Forms.DockStyle.Fill;
			this._tbUserUnitSlope.Name = "_tbUserUnitSlope";
			this._tbUserUnitSlope.TabIndex = 1;
			this._tbUserUnitSlope.Validating += new System.ComponentModel.CancelEventHandler( this._tbUserUnitSlope_Validating );
			this._tbUserUnitSlope.Validated += new System.EventHandler( this._tbUserUnitSlope_Validated );
			//
			// ConfigPressureForm
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoScroll = true;
			this.BackColor = System.Drawing.Color.FromArgb( ( (int)( ( (byte)( 240 ) ) ) ), ( (int)( ( (byte)( 240 ) ) ) ), ( (int)( ( (byte)( 240 ) ) ) ) );
			this.ClientSize = new System.Drawing.Size( 640, 480 );
			this.ControlBox = false;
			this.Controls.Add( this._tableLayout );
			this.DoubleBuffered = true;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConfigPressureForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Validating += new System.ComponentModel.CancelEventHandler( this.ConfigPressureForm_Validating );
			this._tableUserUnit.ResumeLayout( false );
			this._tableUserUnit.PerformLayout( );
			this._groupUserUnit.ResumeLayout( false );
			this._groupUserUnit.PerformLayout( );
			this._tableCalData.ResumeLayout( false );
			this._tableCalData.PerformLayout( );
			this._groupCalData.ResumeLayout( false );
			this._groupCalData.PerformLayout( );
			this._tableLayout.ResumeLayout( false );
			this._tableLayout.PerformLayout( );
			this.ResumeLayout( false );
		}
		#endregion
	}
}
