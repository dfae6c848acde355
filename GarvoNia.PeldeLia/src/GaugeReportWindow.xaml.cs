/*
 * Window that shows a gauge report in an embedded browser, with buttons to save a PDF copy, print,
 * or close. The constructor stores the report address, the PDF path and the serial number, then
 * navigates to the report. Saving copies the PDF to a chosen file and opens it; printing hands the
 * report address to the shell with the Print verb. At initialization the window centres itself
 * over the main window, and the system menu is hidden once its handle exists.
 */
using GarvoNia.Common.Util.WPF;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GarvoNia.Common.Util;
using Forms = System.Windows.Forms;

namespace GarvoNia.PeldeLia
{
    /// <summary>
    /// Interaction logic for GaugeReportWindow.xaml
    /// </summary>
    public partial class GaugeReportWindow : Window
    {
        private string _reportUri;
        private string _pdfUri;
        private string _serialNumber;

        #region Constructor
        public GaugeReportWindow(string reportUri, string pdfUri, string serialNumber)
        {
            _reportUri = reportUri;
            _pdfUri = pdfUri;
            _serialNumber = serialNumber;
            InitializeComponent();
            // Navigates as soon as the controls exist; an invalid reportUri makes the Uri
            // constructor throw here.
            _browser.Navigate(new Uri(_reportUri));
        }
        #endregion

        #region Events
        /// <summary>
        /// Centres this window over the main window. For example, a main window with Top 100 and
        /// ActualHeight 600, and this window with Height 400, gives Top = 100 + 300 − 200 = 200.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            double top = System.Windows.Application.Current.MainWindow.Top;
            double left = System.Windows.Application.Current.MainWindow.Left;
            //height and widh of main window
            double height = System.Windows.Application.Current.MainWindow.ActualHeight;
            double width = System.Windows.Application.Current.MainWindow.ActualWidth;

            //left and top of the window we're opening

            Top = Convert.ToInt32(top + (height / 2) - (this.Height / 2));
            Left = Convert.ToInt32(left + (width / 2) - (this.Width / 2));
        }
        #endregion

        #region Private Methods
        private void _btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Returns silently when no file is chosen. An existing target is deleted first, because
        /// File.OpenWrite does not truncate, and a longer old file would otherwise leave stale
        /// trailing bytes. The copy is then opened with the shell's default handler.
        /// </summary>
        private void _btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var fileName = getSaveFile();
                if (fileName == null)
                    return;

                if (File.Exists(fileName))
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (Exception)
                    {
                        // A locked existing file ends the save here with its own message, without
                        // reaching the general catch.
                        TalviTro.Show("Unable to save As Received / As Left Report.\n" +
                            "Existing file is locked and cannot be overriden.", "Error Saving Report", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Error);
                        return;
                    }
                }

                using (Stream input = File.OpenRead(_pdfUri))
                {
                    using (Stream output = File.OpenWrite(fileName))
                    {
                            input.CopyTo(output);
                    }
                }

                (new Process { StartInfo = { FileName = fileName} }).Start();
            }
            catch (Exception ex)
            {
                TalviTro.Show(string.Format("Unable to save As Received / As Left Report\n{0}", ex.Message),
                    "Error Saving Report", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Error);
            }
        }

        private void _btnPrint_Click(object sender, RoutedEventArgs e)
        {
            (new Process { StartInfo = { Verb = "Print", FileName = _reportUri } }).Start();
        }

        /// <summary>
        /// Returns null for any result other than OK, and callers treat null as cancelled. The
        /// suggested name ends with the month, day and year, unpadded and joined by hyphens.
        /// </summary>
        private string getSaveFile()
        {
            string fileName = null;
            var sfd = new Forms.SaveFileDialog();
            sfd.FileName = string.Format("As Left As Received report for {0} on {1}-{2}-{3}", _serialNumber, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Year);
            sfd.DefaultExt = ".pdf";
            sfd.Filter = "PDF File (.pdf)|*.PDF";
            var res = sfd.ShowDialog();
            if (res.ToString() == "OK")
                fileName = sfd.FileName;

            return fileName;
        }
        #endregion
        protected override void OnSourceInitialized(EventArgs e)
        {
            // Hides the system menu once the window handle exists, which is why it runs here
            // rather than in the constructor.
            WpfWindowHelper.HideSysMenu(this);
        }
    }
}
