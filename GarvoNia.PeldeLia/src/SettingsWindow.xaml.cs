/*
 * Lets the user edit update, export, time-format and PDF-signing settings. Current values are read
 * when the window loads, and file and folder choices are held in fields and shown in labels
 * shortened to fit. Nothing reaches the settings store until the window closes with DialogResult
 * true or unset. Then every value is saved, and the firmware update option is also pushed to the
 * main window's FirmwareManager. Adding firmware works differently: chosen files are copied into
 * App.FirmwarePath at once, whether or not the dialog is later confirmed.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
using System.Runtime.InteropServices;
using System.Text;
using GarvoNia.PeldeLia.Properties;
using GarvoNia.Common.Util;
using GarvoNia.Common.Util.WPF;
using System.Windows.Media;
using System.Threading;

namespace GarvoNia.PeldeLia
{
    public partial class SettingsWindow : Window, IComponentConnector
    {
        /// <summary>
        /// Shell function that writes into pszOut a form of szPath shortened with an ellipsis to at
        /// most cchMax characters; dwFlags is always passed as 0 here.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "PathCompactPathEx")]
        private static extern bool PathCompactPathEx([System.Runtime.InteropServices.Out] StringBuilder pszOut, string szPath, int cchMax, int dwFlags);

        /// <summary>
        /// Working copies of the three path settings, taken when the window is created; the browse
        /// buttons change these and Window_Closed writes them back.
        /// </summary>
        private string ExcelTemplate = Settings.Default.nVisionExcelTemplate;
        private string ExportFolder = Settings.Default.nVisionExportFolder;
        private string PDFKey = Settings.Default.PDFKey;

        public SettingsWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _ckAutoCheckForUpdates.IsChecked = Settings.Default.AutoCheckForUpdates;
            _rdUpdateFoundAsk.IsChecked = Settings.Default.AskToDownloadUpdates;
            _rdUpdateFoundDownload.IsChecked = !Settings.Default.AskToDownloadUpdates;
            _ckUpdateAllVersions.IsChecked = Settings.Default.AllowAllFirmwareUpdates;

            _lblExcelTemplate.Content = Settings.Default.nVisionExcelTemplate;
            _lblDefaultExportFolder.Content = Settings.Default.nVisionExportFolder;
            _lblPDFKey.Content = Settings.Default.PDFKey;

            // Adds one item per DataFormat value and selects the one whose numeric value equals
            // the stored DataTimeFormat; if the stored number matches none, the first item is
            // chosen below.
            foreach (DataTimeFormat.DataFormat df in Enum.GetValues(typeof(DataTimeFormat.DataFormat)))
            {
                int index = _cbTimeFormat.Items.Add(new DataTimeFormat(df));
                if ((int)df == Settings.Default.DataTimeFormat)
                {
                    _cbTimeFormat.SelectedIndex = index;
                }
            }
            if (_cbTimeFormat.SelectedIndex == -1)
                _cbTimeFormat.SelectedIndex = 0;

            _tbContact.Text = Settings.Default.PDFContact;
            _tbReason.Text = Settings.Default.PDFReason;
            _tbLocation.Text = Settings.Default.PDFLocation;

            // An empty key is shown as <None> rather than as a blank label.
            if (PDFKey == string.Empty)
            {
                SetLabelFileName(_lblPDFKey, "<None>");
            }
            else
            {
                SetLabelFileName(_lblPDFKey, PDFKey);
            }
            SetLabelFileName(_lblExcelTemplate, ExcelTemplate);
            SetLabelFileName(_lblDefaultExportFolder, ExportFolder);
        }

        /// <summary>
        /// Measures the text in the label's own font and DPI. While it is wider than the label, the
        /// allowed character count is scaled down by the width ratio and PathCompactPathEx produces
        /// a shorter form. Example: 120 characters measuring 600 pixels in a 300-pixel label give a
        /// limit of 60, and the loop repeats until the text fits.
        /// </summary>
        private void SetLabelFileName(System.Windows.Controls.Label label, string filename)
        {
            FormattedText ft = new FormattedText(filename,
                 Thread.CurrentThread.CurrentCulture,
                 label.FlowDirection,
                 new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch),
                 label.FontSize,
                 label.Foreground,
                 VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // Starts from the full name, so a name that already fits is shown unchanged.
            StringBuilder sb = new StringBuilder(filename);
            int len = sb.ToString().Length;
            double maxWidth = label.ActualWidth;
            // ActualWidth is 0 before layout, so the declared Width is used instead.
            if (maxWidth == 0)
            {
                maxWidth = label.Width;
            }

            while (ft.Width > maxWidth)
            {
                len = (int)(len / (ft.Width / maxWidth));
                PathCompactPathEx(sb, filename, len, 0);
                ft = new FormattedText(sb.ToString(),
                     System.Threading.Thread.CurrentThread.CurrentCulture,
                     label.FlowDirection,
                     new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch),
                     label.FontSize,
                     label.Foreground,
                     VisualTreeHelper.GetDpi(this).PixelsPerDip);
            }
            label.Content = sb.ToString();
        }

        private void _btnAddFirmware_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.CheckFileExists = true;
            ofd.CheckPathExists = true;
            ofd.DefaultExt = "*.cef";
            ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            ofd.Multiselect = true;
            ofd.RestoreDirectory = true;
            ofd.Filter = "Firmware Files (*.hex;*.cef;*.bin)|*.hex;*.cef;*.bin";
            ofd.FilterIndex = 0;

            // A null dialog result is treated like OK.
            if (ofd.ShowDialog() ?? true)
            {
                foreach (var path in ofd.FileNames)
                {
                    string name = Path.GetFileName(path);
                    try
                    {
                        // File.Copy without overwrite throws when a file of that name already
                        // exists, so duplicates are traced and skipped while the other files are
                        // still copied.
                        File.Copy(path, App.FirmwarePath + name);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceError(ex.Message);
                    }
                }
            }
        }

        private void _btnBrowseTemplate_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            // Opens in the current template's folder; an empty or missing folder falls back to the
            // Documents folder.
            ofd.InitialDirectory = string.IsNullOrEmpty(ExcelTemplate) ? string.Empty : Path.GetDirectoryName(ExcelTemplate);
            if (!System.IO.Directory.Exists(ofd.InitialDirectory))
            {
                ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            ofd.CheckFileExists = true;
            ofd.CheckPathExists = true;
            ofd.DefaultExt = "*.xltx";
            ofd.Multiselect = false;
            ofd.RestoreDirectory = true;
            ofd.Filter = "Excel Templates(*.xltx;*.xlt;*.xls)|*.xltx;*.xlt;*.xls";
            ofd.FilterIndex = 0;

            if (ofd.ShowDialog() ?? true)
            {
                // Only the field and label change here; the settings store is updated in
                // Window_Closed.
                ExcelTemplate = ofd.FileName;
                SetLabelFileName(_lblExcelTemplate, ExcelTemplate);
            }
        }

        private void _btnBrowsePDFKey_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();

            string keyPath = string.IsNullOrEmpty(PDFKey) ? string.Empty : Path.GetDirectoryName(PDFKey);
            // Same fallback as the template browser: no key or a missing folder opens Documents.
            if (keyPath == string.Empty || !Directory.Exists(keyPath))
            {
                keyPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            ofd.InitialDirectory = keyPath;

            ofd.CheckFileExists = true;
            ofd.CheckPathExists = true;
            ofd.DefaultExt = "*.pfx";
            ofd.Multiselect = false;
            ofd.RestoreDirectory = true;
            ofd.Filter = "Certificate(*.pfx)|*.pfx";
            ofd.FilterIndex = 0;

            if (ofd.ShowDialog() ?? true)
            {
                PDFKey = ofd.FileName;
                SetLabelFileName(_lblPDFKey, PDFKey);
            }
        }

        private void _btnBrowseExportFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            fbd.SelectedPath = ExportFolder;
            fbd.ShowNewFolderButton = true;
            if (System.Windows.Forms.DialogResult.OK == fbd.ShowDialog())
            {
                ExportFolder = fbd.SelectedPath;
                SetLabelFileName(_lblDefaultExportFolder, ExportFolder);
            }
            // Disposed after use because the Windows Forms dialog holds native resources.
            fbd.Dispose();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Saves when DialogResult is true or null; false, as set by Cancel, discards every
            // edit, including the browsed paths.
            if (DialogResult ?? true)
            {
                MainWindow mw = System.Windows.Application.Current.MainWindow as MainWindow;

                // A null (indeterminate) check state is stored as true.
                Settings.Default.AutoCheckForUpdates = _ckAutoCheckForUpdates.IsChecked ?? true;
                Settings.Default.AskToDownloadUpdates = _rdUpdateFoundAsk.IsChecked ?? true;
                Settings.Default.nVisionExcelTemplate = ExcelTemplate;
                Settings.Default.nVisionExportFolder = ExportFolder;
                // Every combo item is a DataTimeFormat added in Window_Loaded, so the cast reads
                // its Format back as the stored number.
                Settings.Default.DataTimeFormat = (int)((DataTimeFormat)_cbTimeFormat.SelectedItem).Format;

                Settings.Default.AllowAllFirmwareUpdates = _ckUpdateAllVersions.IsChecked ?? true;
                // Applied to the main window's FirmwareManager at once, so the change takes effect
                // without reloading settings.
                mw.FirmwareManager.AllowAllFirmwareUpdates = Settings.Default.AllowAllFirmwareUpdates;

                Settings.Default.PDFKey = PDFKey;
                Settings.Default.PDFContact = _tbContact.Text;
                Settings.Default.PDFLocation = _tbLocation.Text;
                Settings.Default.PDFReason = _tbReason.Text;

                Settings.Default.Save();
            }
        }

        private void _btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog, which raises Window_Closed, where the values
            // are saved.
            DialogResult = true;
        }

        private void _btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Runs once the window's native handle exists, and hides the system menu at that point.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            WpfWindowHelper.HideSysMenu(this);
            base.OnSourceInitialized(e);
        }
    }
}
