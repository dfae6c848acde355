/*
 * Hosts the chassis data viewer inside a borderless plugin form that has no taskbar entry. Init
 * casts the chassis to ChassisnVision and builds a DownloadChassisRunsForm with the settings given
 * to the constructor, then embeds it in the panel. Deinit closes and disposes the hosted forms.
 * The panel's visibility follows the form's visibility.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Configuration;

using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.PeldeLia.FormPlugin;


namespace GarvoNia.PeldeLia.nVisionDataViewer
{
    public partial class DataViewForm : CrystalPluginForm
    {
        /// <summary>
        /// Settings received at construction and passed on to each hosted form that Init creates.
        /// </summary>
        private ApplicationSettingsBase _settings;

        public DataViewForm(ApplicationSettingsBase settings)
        {
            _settings = settings;

            InitializeComponent();

            // Keeps the panel's visibility in step with the form's visibility.
            this.VisibleChanged += DataViewForm_VisibleChanged;
        }

        private void DataViewForm_VisibleChanged(object sender, EventArgs e)
        {
            _panelForms.Visible = this.Visible;
        }

        public override void Deinit()
        {
            // Closes and disposes each hosted child that is a Form, then clears the panel so a
            // later Init starts empty.
            foreach (Control control in _panelForms.Controls)
            {
                if (control is Form)
                {
                    (control as Form).Close();
                    (control as Form).Dispose();
                }
            }
            _panelForms.Controls.Clear();
        }

		/// <summary>
		/// Returns true only when the viewer form was built and added. A chassis that is not a
		/// ChassisnVision makes the cast throw; the exception is traced and false is returned.
		/// </summary>
		public override bool Init(Chassis.ChassisBase chassis, FirmwareManager firmwareManager)
        {
            bool bRes = false;
            try
            {
                ChassisnVision chassisnVision = (ChassisnVision)chassis;
                DownloadChassisRunsForm dataViewerForm = new DownloadChassisRunsForm(ref chassisnVision, _settings);

                dataViewerForm.Dock = DockStyle.Fill;
                dataViewerForm.FormBorderStyle = FormBorderStyle.None;
                // A Form must stop being top-level before it can be added to another control's
                // Controls collection.
                dataViewerForm.TopLevel = false;
                dataViewerForm.Visible = true;

                _panelForms.Controls.Add(dataViewerForm);
                
                bRes = true;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
            }
            return bRes;
        }

        private void _tsbSwitchView_Click(object sender, EventArgs e)
        {
            try
            {
                // Shows only the form stored in the clicked button's Tag and hides every other
                // child. A Tag that is not a Form hides them all.
                Form form = (sender as ToolStripButton).Tag as Form;
                foreach (Control control in _panelForms.Controls)
                {
                    control.Visible = control.Equals(form);
                }
            }
            catch (NullReferenceException)
            {
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
            }
        }

        private void _tsForms_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
        }

        private void DataViewForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Removes the hosted forms from the panel when this form closes, without disposing
            // them.
            _panelForms.Controls.Clear();
        }

        public override void AvailableFirmwareChanged()
        {
        }

        public override void ApplicationSettingsChanged() { }
    }

}
