using System;
using System.Diagnostics;
using System.Windows.Forms;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Modules.nVisionModules;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules
{
	/// <summary>
	/// A class that encapsulates a control that configures a BARO module: the pressure settings
	/// plus whether the module is enabled. Its units are fixed, so the unit list is read-only.
	/// </summary>
	public class ConfigBAROForm : ConfigPressureForm
	{
		#region Designer Fields
		private System.Windows.Forms.CheckBox _ckEnabled;
		#endregion

		#region Constructor
		public ConfigBAROForm( )
		{
			_ckEnabled = new System.Windows.Forms.CheckBox( );
			_ckEnabled.AutoSize = true;
			_ckEnabled.Name = "_ckEnabled";
			_ckEnabled.Text = "Module enabled";
			_ckEnabled.UseVisualStyleBackColor = true;
			_ckEnabled.CheckedChanged += new System.EventHandler( this._ckEnabled_CheckedChanged );
			_tableLayout.Controls.Add( _ckEnabled, 1, 7 );
			_panelImage.BackgroundImage = global::GarvoNia.PeldeLia.nVisionConfig.Properties.Resources.BAROTransparent_200;
			_clbEnabledUnits.Enabled = false;
			this.Name = "ConfigBAROForm";
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Initializes the form for a new module.
		/// </summary>
		public override bool Init( ModulenVision module, FirmwareManager firmwareManager )
		{
			bool bRetVal = base.Init( module, firmwareManager );

			try
			{
				_ckEnabled.Checked = ( module as ModuleBARO ).Enabled;
			}
			catch ( Exception e )
			{
				Trace.TraceError( e.Message );
			}

			return bRetVal;
		}
		#endregion

		#region Event Handlers
		private void _ckEnabled_CheckedChanged( object sender, EventArgs e )
		{
			ModuleBARO module = _module as ModuleBARO;
			if ( null != module && module.Enabled != _ckEnabled.Checked )
			{
				module.Enabled = _ckEnabled.Checked;
			}
		}
		#endregion
	}
}
