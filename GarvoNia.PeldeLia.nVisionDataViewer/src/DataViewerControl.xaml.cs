using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.PeldeLia.FormPlugin;
using System.Configuration;
using System.Windows.Controls;

namespace GarvoNia.PeldeLia.nVisionDataViewer
{
    /// <summary>
    /// Interaction logic for DataViewerControl.xaml
    /// </summary>
    public partial class DataViewerControl : UserControl, ICrystalPluginUI
    {
        #region Constructors
        /// <summary>
        /// The form is built once here and reused, so Init and Deinit may pair up many times on the
        /// same instance.
        /// </summary>
        public DataViewerControl(ApplicationSettingsBase settings)
        {
            InitializeComponent();
            _dataViewerForm = new DataViewForm(settings);
            // A Form is top-level by default, and WindowsFormsHost cannot take a top-level form as
            // its child, so this must be cleared before assigning Child.
            _dataViewerForm.TopLevel = false;
            _wfHost.Child = _dataViewerForm;
        }
        #endregion

        #region Methods - Public
        public bool Init(ChassisBase chassis, FirmwareManager firmwareManager)
        {
            // Returns the form's own result unchanged.
            return _dataViewerForm.Init(chassis, firmwareManager);
        }
        public void Deinit()
        {
            _dataViewerForm.Deinit();
        }
        public void AvailableFirmwareChanged()
        {
            _dataViewerForm.AvailableFirmwareChanged();
        }
        public void ApplicationSettingsChanged()
        {
            _dataViewerForm.ApplicationSettingsChanged();
        }
        #endregion
        #region Members
        private DataViewForm _dataViewerForm;
        #endregion
    }
}
