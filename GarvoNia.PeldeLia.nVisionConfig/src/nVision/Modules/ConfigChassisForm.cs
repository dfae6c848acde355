/*
 * Base WinForms form for chassis configuration. Init accepts an nVision chassis and a firmware
 * manager and returns true, Deinit does nothing, and InitializeComponent sets up a borderless form
 * with no caption buttons, icon or taskbar entry.
 */
using System.ComponentModel;
using System.Windows.Forms;
using GarvoNia.Common.Util;
using GarvoNia.PeldeLia.FormPlugin;
using GarvoNia.PeldeLia.nVisionConfig.Properties;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.Util;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules
{
    public class ConfigChassisForm : CrystalPluginForm, IConfigChassisInit
    {
        #region IConfigChassisInit Members

        public virtual bool Init( ChassisnVision chassis, FirmwareManager firmwareManager )
        {
            return true;
        }

        public override void Deinit()
        {
        }

        #endregion

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager( typeof( ConfigChassisForm ) );
            this.SuspendLayout();
            // 
            // ConfigChassisForm
            // 
            resources.ApplyResources( this, "$this" );
            this.ControlBox = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigChassisForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.ResumeLayout( false );
        }
    }
}
