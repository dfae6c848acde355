using System.Windows;

namespace GarvoNia.PeldeLia.nVisionDataViewer
{
    /// <summary>
    /// Wait window shown while an export runs. It has no close button: DownloadChassisRunsForm
    /// hides it when the export ends and shows the same instance for the next export.
    /// </summary>
    public partial class ExportWaitDialog : Window
    {
        public ExportWaitDialog()
        {
            InitializeComponent();
        }
    }
}
