/*
 * Gives Windows Forms plugin windows a Form base that implements ICrystalPluginUI. Each member is
 * virtual and throws NotSupportedException, so a derived form has to override every member that
 * gets called on it.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.Util;
using System.Resources;
using GarvoNia.Chassis.Common;

namespace GarvoNia.PeldeLia.FormPlugin
{
    public class CrystalPluginForm : Form, ICrystalPluginUI
    {
        public CrystalPluginForm()
        {
        }

        /// <summary>
        /// This base never returns a result, so a derived form without its own Init fails on its
        /// first call.
        /// </summary>
        public virtual bool Init(ChassisBase chassis, FirmwareManager firmwareManager)
        {
            throw new NotSupportedException();
        }

        public virtual void Deinit()
        {
            throw new NotSupportedException();
        }

        public virtual void AvailableFirmwareChanged()
        {
            throw new NotSupportedException();
        }

        public virtual void ApplicationSettingsChanged()
        {
            throw new NotSupportedException();
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(CrystalPluginForm));
            this.SuspendLayout();
            resources.ApplyResources(this, "$this");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CrystalPluginForm";
            this.ResumeLayout(false);
        }
    }
}
