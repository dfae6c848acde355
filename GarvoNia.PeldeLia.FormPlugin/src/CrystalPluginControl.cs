/*
 * Gives WPF plugin views a UserControl base that implements ICrystalPluginUI. Every interface
 * member here is virtual and throws NotSupportedException, so a subclass must override each member
 * that gets called on it.
 */
using System;
using System.ComponentModel;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.Util;
using System.Windows.Controls;
using System.Resources;

namespace GarvoNia.PeldeLia.FormPlugin
{
    public class CrystalPluginControl : UserControl, ICrystalPluginUI
    {
        public CrystalPluginControl()
        {
        }

        /// <summary>
        /// This base returns no bool and throws instead, so any subclass used through
        /// ICrystalPluginUI must override Init.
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(CrystalPluginControl));
            resources.ApplyResources(this, "$this");
        }
    }
}
