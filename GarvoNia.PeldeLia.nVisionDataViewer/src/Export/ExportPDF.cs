/*
 * Builds a PDF report from an Excel template and can sign it. CreatePdf loads the workbook at
 * ExcelTemplatePath and recalculates it. It then exports the workbook to PDF in memory, loads that
 * into a document processor and attaches the Excel and CSV files. Export then calls SignPdf when
 * Signed is set, saves with the resulting signature and offers to open the file. _document and
 * _signature carry state between these steps, and Settings must be assigned before a signed export
 * because SignPdf hands _settings to its dialog.
 */
using GarvoNia.Chassis;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using DevExpress.Pdf;
using DevExpress.Spreadsheet;
using NLog;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using static GarvoNia.PeldeLia.nVisionDataViewer.DownloadChassisRunsForm;

namespace GarvoNia.PeldeLia.nVisionDataViewer.Export
{
    public class ExportPDF : ExportBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        protected string PdfKey;
        protected string PdfReason;
        protected string PdfLocation;
        protected string PdfContact;
        private ApplicationSettingsBase _settings;
        private PdfDocumentProcessor _document;
        /// <summary>
        /// When signing is skipped, this stays null on a fresh instance, and SaveDocument then
        /// writes an unsigned file.
        /// </summary>
        private PdfSignature _signature;
        public bool Signed { get; set; }
        public string CsvAttachmentPath { get; set; }
        public string ExcelAttachmentPath { get; set; }
        public string ExcelTemplatePath { get; set; }
        public ApplicationSettingsBase Settings
        {
            get => _settings;
            set
            {
                _settings = value;
                // The setter copies four named settings as strings. These are only defaults;
                // SignPdf overwrites them with the values entered in its dialog.
                PdfKey = (string)_settings.PropertyValues["PDFKey"].PropertyValue;
                PdfReason = (string)_settings.PropertyValues["PDFReason"].PropertyValue;
                PdfLocation = (string)_settings.PropertyValues["PDFLocation"].PropertyValue;
                PdfContact = (string)_settings.PropertyValues["PDFContact"].PropertyValue;
            }
        }

        public ExportPDF(int runNumber, ChassisnVision chassis, GraphModule leftModule, GraphModule rightModule,
            GraphModule baroModule, Unit leftUnit, Unit rightUnit, Unit baroUnit, bool leftChecked, bool rightChecked,
            bool baroChecked, DataTimeFormat dataTimeFormat, DateTime startgraph, DownloadChassisRunsForm parentform, Rectangle? parentSize) :
            base(runNumber, chassis, leftModule, rightModule, baroModule, leftUnit, rightUnit, baroUnit, leftChecked, rightChecked, baroChecked,
                 dataTimeFormat, startgraph, parentform, parentSize)
        {
        }

        private void CreatePdf()
        {
            _document = new PdfDocumentProcessor();
            _document.CreateEmptyDocument();
            var workbook = new Workbook();
            workbook.LoadDocument(ExcelTemplatePath);
            // A full recalculation makes the exported PDF show current formula results rather than
            // the values stored in the file.
            workbook.CalculateFull();
            var memoryStream = new MemoryStream();
            workbook.ExportToPdf(memoryStream);

            // The memory stream is rewound so the whole exported PDF is loaded. The empty document
            // created above is replaced.
            memoryStream.Position = 0;
            _document.LoadDocument(memoryStream);

            // Both attachments use only the file name and read the whole file into memory. A
            // missing file throws, and Export's outer catch reports that.
            var excelAttachment = new PdfFileAttachment
            {
                Description = "",
                FileName = Path.GetFileName(ExcelAttachmentPath),
                Data = File.ReadAllBytes(ExcelAttachmentPath)
            };
            var csvAttachment = new PdfFileAttachment
            {
                Description = "",
                FileName = Path.GetFileName(CsvAttachmentPath),
                Data = File.ReadAllBytes(CsvAttachmentPath)
            };
            _document.AttachFile(excelAttachment);
            _document.AttachFile(csvAttachment);
        }

        private bool SignPdf()
        {
            try
            {
                var pdfSettingsDialog = new PDFSettingsDialog(_settings, _parentSize);
                // A cancelled dialog returns true without setting _signature, so Export still
                // saves, using whatever _signature holds.
                if (pdfSettingsDialog.ShowDialog() != true)
                {
                    return true;
                }

                PdfKey = pdfSettingsDialog.PDFKey;
                PdfReason = pdfSettingsDialog.PDFReason;
                PdfLocation = pdfSettingsDialog.PDFLocation;
                PdfContact = pdfSettingsDialog.PDFContact;

                // PdfKey is used as the certificate file path. A wrong password raises
                // CryptographicException, which the catch below turns into false, so Export
                // returns without saving.
                var certificate = new X509Certificate2(PdfKey, pdfSettingsDialog.PDFPassword);
                // Takes the CN part of the subject, trimmed of the space after a comma, and drops
                // the "CN=". More than one CN entry makes SingleOrDefault throw.
                var name = certificate.Subject.Split(',')
                                        .SingleOrDefault(s => s.Trim().StartsWith("CN"))
                                        ?.Trim().Substring(3);

                _signature = new PdfSignature(certificate)
                {
                    Location = PdfLocation,
                    ContactInfo = PdfContact,
                    Reason = PdfReason,
                    Name = name
                };
                return true;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                TalviTro.Show("Incorrect password for this Certificate. Please try again.",
                    "Incorrect Password", MessageBoxButtons.OK, MessageBoxIcon.Error, _parentSize);
                return false;
            }
            catch (Exception e)
            {
                Logger.Error("Error occured while signing the log report", e);
                // Rethrowing sends the error to Export's outer catch, which logs it again and
                // shows the template error message.
                throw;
            }
        }

        public override void Export()
        {
            try
            {
                CreatePdf();
                if (Signed)
                {
                    if (!SignPdf())
                        return;
                }
                // Saving happens only after a successful or cancelled signing step. Any earlier
                // failure skips it and leaves no file from this call.
                _document.SaveDocument(DestinationFullPath, new PdfSaveOptions { Signature = _signature });
                // The export dialog is hidden before the question appears, so the question box is
                // not shown behind it.
                _parentform.HideExportDialogHelper();
                if (TalviTro.Show("Do you want to view the PDF file?", "File has been created",
                            MessageBoxButtons.YesNo, MessageBoxIcon.None, _parentSize) == DialogResult.Yes)
                {
                    try
                    {
                        // Passing a file path starts the application associated with PDF files. A
                        // failure here is logged and shown, but the saved file stays in place.
                        Process.Start(DestinationFullPath);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Could not start PDF file", e);
                        TalviTro.Show("Error opening PDF file",
                            "Error Opening PDF", MessageBoxButtons.OK, MessageBoxIcon.Error, _parentSize);

                    }
                }
            }
            catch (Exception sdf)
            {
                Logger.Error("Error creating PDF", sdf);
                TalviTro.Show("Error exporting to PDF.  Please check your template to make sure it is valid",
                            "Error Creating PDF", MessageBoxButtons.OK, MessageBoxIcon.Error, _parentSize);
            }
        }
    }
}
