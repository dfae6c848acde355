using System;
using System.Diagnostics;
using System.Windows.Forms;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision;
using GarvoNia.Modules;
using GarvoNia.Modules.nVisionModules;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules
{
	/// <summary>
	/// A class that encapsulates a control that shows a module that could not be identified.
	/// </summary>
	public class ConfigBrokenModuleForm : ConfigModuleForm
	{
		#region Instance Fields
		private ModuleUnknown _module;													// the module that we're configuring
		#endregion

		#region Designer Fields
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label _lblSerialNumber;
		private System.Windows.Forms.Label _lblModel;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
		private System.Windows.Forms.Label _lblFirmwareVersion;
		private System.Windows.Forms.Panel _panelImage;
		#endregion

		#region Constructor
		/// <summary>
		/// A constructor that initializes the form's controls.
		/// </summary>
		public ConfigBrokenModuleForm( )
		{
			InitializeComponent( );
			_timerValidate = null;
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
			_module = module as ModuleUnknown;

			bool bRetVal = base.Init( module, firmwareManager );

			try
			{
				_lblModel.Text = _module.Model;
				_lblSerialNumber.Text = _module.SerialNumber;

				switch ( _module.ProductID )
				{
				case ProductIDs.RTDModule:
					_panelImage.BackgroundImage = Properties.Resources.RTD100Transparent_200_Broken;
					break;
				case ProductIDs.PMModule:
					_panelImage.BackgroundImage = Properties.Resources.PressureTransparent_200_Broken;
					break;
				case ProductIDs.MA20Module:
					_panelImage.BackgroundImage = Properties.Resources.MA20Transparent_200_Broken;
					break;
				case ProductIDs.BAROModule:
					_panelImage.BackgroundImage = Properties.Resources.BAROTransparent_200_Broken;
					break;
				}

				bRetVal = true;
			}
			catch ( Exception e )
			{
				Trace.TraceError( e.Message );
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
		}

		/// <summary>
		/// application settings have changed
		/// </summary>
		public override void ApplicationSettingsChanged( )
		{
			AvailableFirmwareChanged( );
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

		private void InitializeComponent( )
		{
			System.Windows.Forms.Label label8;
			System.Windows.Forms.Label label1;
			System.Windows.Forms.Label label2;
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( ConfigBrokenModuleForm ) );
			this._lblSerialNumber = new System.Windows.Forms.Label( );
			this._lblModel = new System.Windows.Forms.Label( );
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel( );
			this._lblFirmwareVersion = new System.Windows.Forms.Label( );
			this._panelImage = new System.Windows.Forms.Panel( );
			label8 = new System.Windows.Forms.Label( );
			label1 = new System.Windows.Forms.Label( );
			label2 = new System.Windows.Forms.Label( );
			( ( System.ComponentModel.ISupportInitialize )( this._timerValidate ) ).BeginInit( );
			this.tableLayoutPanel1.SuspendLayout( );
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
			// label1
			//
			resources.ApplyResources( label1, "label1" );
			label1.Name = "label1";
			//
			// label2
			//
			resources.ApplyResources( label2, "label2" );
			label2.Name = "label2";
			//
			// _lblSerialNumber
			//
			resources.ApplyResources( this._lblSerialNumber, "_lblSerialNumber" );
			this._lblSerialNumber.Name = "_lblSerialNumber";
			//
			// _lblModel
			//
			resources.ApplyResources( this._lblModel, "_lblModel" );
			this._lblModel.Name = "_lblModel";
			//
			// tableLayoutPanel1
			//
			resources.ApplyResources( this.tableLayoutPanel1, "tableLayoutPanel1" );
			this.tableLayoutPanel1.Controls.Add( label1, 0, 1 );
			this.tableLayoutPanel1.Controls.Add( label8, 0, 2 );
			this.tableLayoutPanel1.Controls.Add( this._lblModel, 1, 1 );
			this.tableLayoutPanel1.Controls.Add( this._lblSerialNumber, 1, 2 );
			this.tableLayoutPanel1.Controls.Add( label2, 0, 3 );
			this.tableLayoutPanel1.Controls.Add( this._lblFirmwareVersion, 1, 3 );
			this.tableLayoutPanel1.Controls.Add( this._panelImage, 4, 1 );
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			//
			// _lblFirmwareVersion
			//
			resources.ApplyResources( this._lblFirmwareVersion, "_lblFirmwareVersion" );
			this.tableLayoutPanel1.SetColumnSpan( this._lblFirmwareVersion, 2 );
			this._lblFirmwareVersion.Name = "_lblFirmwareVersion";
			//
			// _panelImage
			//
			this._panelImage.BackgroundImage = Properties.Resources.PressureTransparent_200_Broken;
			resources.ApplyResources( this._panelImage, "_panelImage" );
			this.tableLayoutPanel1.SetColumnSpan( this._panelImage, 2 );
			this._panelImage.Name = "_panelImage";
			this.tableLayoutPanel1.SetRowSpan( this._panelImage, 8 );
			//
			// ConfigBrokenModuleForm
			//
			resources.ApplyResources( this, "$this" );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.FromArgb( 240, 240, 240 );
			this.Controls.Add( this.tableLayoutPanel1 );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "ConfigBrokenModuleForm";
			( ( System.ComponentModel.ISupportInitialize )( this._timerValidate ) ).EndInit( );
			this.tableLayoutPanel1.ResumeLayout( false );
			this.tableLayoutPanel1.PerformLayout( );
			this.ResumeLayout( false );
		}
		#endregion
	}
}
