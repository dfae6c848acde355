using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ClosedXML.Excel;
using DevExpress.Pdf;
using DocumentFormat.OpenXml.Packaging;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using GarvoNia.PeldeLia.nVisionDataViewer;
using GarvoNia.PeldeLia.nVisionDataViewer.Export;
using NPOI.HSSF.UserModel;
using PdfSharp.Pdf.IO;
using Xunit;
using static GarvoNia.PeldeLia.nVisionDataViewer.DownloadChassisRunsForm;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using DataFormat = GarvoNia.Common.Util.DataTimeFormat.DataFormat;
using SheetFormat = DevExpress.Spreadsheet.DocumentFormat;

namespace PeldeLia.Tests.Viewer
{
    /// <summary>
    /// nVisionDataViewer's export jobs, each through ExportCSV/ExportXLS/ExportPDF built and called the way
    /// DownloadChassisRunsForm.btnExport_Click and DoExport build and call them, on a recorded run.
    /// </summary>
    [Collection(ViewerRun.Collection)]
    public class ExportTests : IClassFixture<ViewerRun>, IDisposable
    {
        private static readonly string Template = Path.Combine(AppContext.BaseDirectory, "Templates", "nVisionDataView.xltx");
        private readonly ViewerRun _run;
        private readonly string _dir = Directory.CreateTempSubdirectory("viewer").FullName;

        public ExportTests(ViewerRun run)
        {
            _run = run;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch { }
        }

        private ExportCSV Csv(string file, bool rightChecked = true, Unit leftUnit = null)
        {
            ExportCSV csv = new ExportCSV(_run.Run, _run.Chassis, _run.Left, _run.Right, null, leftUnit ?? _run.LeftUnit, _run.RightUnit, null,
                true, rightChecked, false, new DataTimeFormat(DataFormat.secondsElapsed), _run.Chassis.RunStartTime(_run.Run), null, null);
            csv.DestinationFullPath = Path.Combine(_dir, file);
            return csv;
        }

        private ExportXLS Xls(string file, SheetFormat format, bool rightChecked = true)
        {
            ExportXLS xls = new ExportXLS(_run.Run, _run.Chassis, _run.Left, _run.Right, null, _run.LeftUnit, _run.RightUnit, null,
                true, rightChecked, false, new DataTimeFormat(DataFormat.secondsElapsed), _run.Chassis.RunStartTime(_run.Run), null, null, format);
            xls.DestinationFullPath = Path.Combine(_dir, file);
            xls.TemplateFullPath = Template;
            xls.LeftColor = System.Drawing.Color.FromArgb(0, 156, 255);
            xls.RightColor = System.Drawing.Color.FromArgb(255, 0, 0);
            xls.ChartTitle = "Run title";
            xls.XAxisTitle = new DataTimeFormat(DataFormat.secondsElapsed).ToString();
            return xls;
        }

        /// <summary>A reading as the export writes it: converted to the chosen unit at its precision.</summary>
        private string Reading(int module, Unit unit, int point)
        {
            int precision = _run.Chassis.RunModulePrecision(_run.Run, module, unit);
            double value = Unit.Convert(_run.Chassis.RunSamples(_run.Run, module)[point], _run.Chassis.RunBaseUnit(_run.Run, module), unit);
            return value.ToString("f" + precision);
        }

        [Fact]
        public void Csv_WritesTheTemplateHeaderThenOneRowPerPoint()
        {
            ExportCSV csv = Csv("run.csv");
            csv.Export();

            string[] lines = File.ReadAllLines(csv.DestinationFullPath);
            Assert.Equal("ChassisSerialNumber," + _run.Chassis.SerialNumber, lines[0]);
            // The first run, one-based; its afternoon start on the 24-hour clock.
            Assert.Contains("Run,1", lines);
            Assert.Contains("RunStartTime," + _run.Start.ToString("dd-MMM-yy HH:mm:ss"), lines);
            Assert.Contains("LeftScaleUnits,\"" + _run.LeftUnit + "\"", lines);
            Assert.Contains("RightScaleSerialNumber," + _run.Chassis.RunModuleSerialNumber(_run.Run, 1), lines);
            Assert.DoesNotContain(lines, l => l.Contains('['));
            int header = Array.IndexOf(lines, "Point#,Time,LeftScaleReading,RightScaleReading");
            Assert.True(header > 0);
            Assert.Equal(_run.Points, lines.Length - header - 1);
            Assert.Equal(string.Format("2,{0:f1},\"{1}\",\"{2}\"", _run.Chassis.RunSampleFrequency(_run.Run) / 1000.0, Reading(0, _run.LeftUnit, 1), Reading(1, _run.RightUnit, 1)),
                lines[header + 2]);
        }

        /// <summary>
        /// A template line holding a tag the exporter has no value for is dropped whole, not blanked:
        /// the user-unit tags for kPa, the BARO tags with no BARO module, and every right-scale tag
        /// once that scale is unchecked (an unchecked scale gets no tags at all).
        /// </summary>
        [Fact]
        public void Csv_DropsTheLinesOfUnresolvedTags()
        {
            ExportCSV csv = Csv("tags.csv", rightChecked: false);
            csv.Export();

            string[] lines = File.ReadAllLines(csv.DestinationFullPath);
            Assert.DoesNotContain(lines, l => l.StartsWith("LeftScaleUserFactor") || l.StartsWith("BAROExport") || l.StartsWith("RightScale"));
            Assert.Contains("LeftScaleUnits,\"" + _run.LeftUnit + "\"", lines);
            Assert.Contains("Point#,Time,LeftScaleReading", lines);

            // The BARO export's Average line too: only an average measurement has an average, so
            // a BARO module's is dropped, not written as NaN.
            int baroModule = Enumerable.Range(0, _run.Chassis.RunNumModules(_run.Run)).Single(m => _run.Chassis.RunModuleType(_run.Run, m) == GarvoNia.Chassis.ChassisnVision.SensorType.Barometric);
            ExportCSV baro = new ExportCSV(_run.Run, _run.Chassis, _run.Left, null, new GraphModule(GraphModule.Module.BARO, "", 3, baroModule), _run.LeftUnit, null, _run.Chassis.RunDefaultUnit(_run.Run, baroModule),
                true, false, true, new DataTimeFormat(DataFormat.secondsElapsed), _run.Chassis.RunStartTime(_run.Run), null, null);
            baro.DestinationFullPath = Path.Combine(_dir, "baro.csv");
            baro.Export();
            lines = File.ReadAllLines(baro.DestinationFullPath);
            Assert.Contains("BAROExportSerialNumber," + _run.Chassis.RunModuleSerialNumber(_run.Run, baroModule), lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("BAROExportModuleAverage"));
        }

        /// <summary>
        /// A reading goes out in the unit chosen for its scale, at the precision the gauge gives for
        /// that unit (3 decimals here): 14.5 psi as psi, kPa (GarvoNia.UnitConversions holds 6.8948 kPa/psi) and bar.
        /// </summary>
        [Theory]
        [InlineData(Unit.Units.PSIA, "14.500")]
        [InlineData(Unit.Units.kPa, "99.975")]
        [InlineData(Unit.Units.BAR, "1.000")]
        public void Csv_ConvertsReadingsToTheChosenUnitAtItsPrecision(Unit.Units unit, string expected)
        {
            List<float> samples = _run.Chassis.RunSamples(_run.Run, _run.Left.ModuleNumber);
            float saved = samples[0];
            try
            {
                samples[0] = 14.5f;
                ExportCSV csv = Csv("unit.csv", leftUnit: _run.Chassis.RunAvailableUnits(_run.Run, _run.Left.ModuleNumber).Single(u => u.Value == unit));
                csv.Export();

                string[] lines = File.ReadAllLines(csv.DestinationFullPath);
                string first = lines[Array.IndexOf(lines, "Point#,Time,LeftScaleReading,RightScaleReading") + 1];
                Assert.Equal("\"" + expected + "\"", first.Split(',')[2]);
            }
            finally
            {
                samples[0] = saved;
            }
        }

        [Fact]
        public void Xlsx_FillsTheTemplateAndBindsTheChartToTheData()
        {
            ExportXLS xls = Xls("run.xlsx", SheetFormat.Xlsx);
            xls.Export();

            using (XLWorkbook book = new XLWorkbook(xls.DestinationFullPath))
            {
                IXLWorksheet data = book.Worksheet("Data");
                Assert.Equal(_run.Chassis.SerialNumber, data.Cell("B3").GetString());
                Assert.DoesNotContain(data.CellsUsed(), c => c.GetString().Contains('['));
                // [DataStart] is B43: point number to its left, time in it, left and right readings after it.
                Assert.Equal(1, data.Cell("A43").GetValue<int>());
                Assert.Equal(0.0, data.Cell("B43").GetValue<double>());
                Assert.Equal(Reading(0, _run.LeftUnit, 1), data.Cell("C44").GetValue<double>().ToString("f" + _run.Chassis.RunModulePrecision(_run.Run, 0, _run.LeftUnit)));
                Assert.Equal(Reading(1, _run.RightUnit, 1), data.Cell("D44").GetValue<double>().ToString("f" + _run.Chassis.RunModulePrecision(_run.Run, 1, _run.RightUnit)));
                Assert.Equal(_run.Points, data.Column("A").CellsUsed().Count(c => c.Address.RowNumber >= 43));
            }
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(xls.DestinationFullPath, false))
            {
                ChartPart chart = document.WorkbookPart.WorksheetParts.Single(p => p.DrawingsPart != null).DrawingsPart.ChartParts.Single();
                string[] values = chart.ChartSpace.Descendants<C.YValues>().Select(v => v.Descendants<C.Formula>().Single().Text).ToArray();
                Assert.Equal(new[] { "'Data'!$C$43:$C$" + (43 + _run.Points), "'Data'!$D$43:$D$" + (43 + _run.Points) }, values);
            }
        }

        /// <summary>
        /// A tag the exporter has no value for: a cell holding one of the module or scale families
        /// ([LeftScale..., and so on) is emptied whole, text around the tag included, while a tag of
        /// no such family is left as written.
        /// </summary>
        [Fact]
        public void Xlsx_EmptiesACellWithAnUnresolvedScaleTagAndLeavesAnUnknownTag()
        {
            string template = Path.Combine(_dir, "tags.xltx");
            using (XLWorkbook copy = new XLWorkbook(Template))
            {
                copy.Worksheet("Data").Cell("F3").Value = "[NoSuchTag]";
                copy.Worksheet("Data").Cell("F4").Value = "Note: [LeftScaleNoSuchTag] here";
                copy.SaveAs(template);
            }
            ExportXLS xls = Xls("tags.xlsx", SheetFormat.Xlsx);
            xls.TemplateFullPath = template;
            xls.Export();

            using (XLWorkbook book = new XLWorkbook(xls.DestinationFullPath))
            {
                IXLWorksheet data = book.Worksheet("Data");
                Assert.Equal("[NoSuchTag]", data.Cell("F3").GetString());
                Assert.True(data.Cell("F4").IsEmpty());
                // [LeftScaleUserFactor] is written only for a user unit, and kPa is none.
                Assert.Equal("User Factor", data.Cell("A24").GetString());
                Assert.True(data.Cell("B24").IsEmpty());
                Assert.Equal(_run.Chassis.SerialNumber, data.Cell("B3").GetString());
            }
        }

        [Fact]
        public void Xls_FillsTheTemplate()
        {
            ExportXLS xls = Xls("run.xls", SheetFormat.Xls);
            xls.Export();

            using (FileStream stream = File.OpenRead(xls.DestinationFullPath))
            {
                HSSFWorkbook book = new HSSFWorkbook(stream);
                NPOI.SS.UserModel.ISheet data = book.GetSheet("Data");
                Assert.Equal(_run.Chassis.SerialNumber, data.GetRow(2).GetCell(1).StringCellValue);
                Assert.Equal(1, data.GetRow(42).GetCell(0).NumericCellValue);
                Assert.Equal(Reading(0, _run.LeftUnit, 1), data.GetRow(43).GetCell(2).NumericCellValue.ToString("f" + _run.Chassis.RunModulePrecision(_run.Run, 0, _run.LeftUnit)));
                Assert.NotNull(book.GetSheet("Report"));
            }
        }

        /// <summary>
        /// The PDF job as btnExport_Click prepares it and DoExport runs it: the CSV and xlsx
        /// attachments, the graph workbook, then the PDF. A signed PDF takes the signature that
        /// PDFSettingsDialog (WPF) would give, made here from a certificate of the test's own.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Pdf_HoldsTheReportPagesAndTheXlsxAndCsv(bool signed)
        {
            XDisplay.Ensure();
            ViewerSettings settings = new ViewerSettings();
            _ = settings.PDFKey;
            string pdfPath = Path.Combine(_dir, "run.pdf");
            string graphPath = Path.Combine(_dir, "graph.xlsx");

            ExportCSV csv = Csv("run.csv");
            ExportXLS xls = Xls("graph.xlsx", SheetFormat.Xlsx);
            xls.Graph = _run.Graph();
            xls.ExportForPdf = true;
            xls.Export();
            xls.DestinationFullPath = Path.Combine(_dir, "run.xlsx");
            xls.ExportForPdf = false;
            ExportPDF pdf = new ExportPDF(_run.Run, _run.Chassis, _run.Left, _run.Right, null, _run.LeftUnit, _run.RightUnit, null,
                true, true, false, new DataTimeFormat(DataFormat.secondsElapsed), _run.Chassis.RunStartTime(_run.Run), null, null);
            pdf.DestinationFullPath = pdfPath;
            pdf.Settings = settings;
            pdf.ExcelTemplatePath = graphPath;
            pdf.ExcelAttachmentPath = xls.DestinationFullPath;
            pdf.CsvAttachmentPath = csv.DestinationFullPath;
            if (signed)
            {
                typeof(ExportPDF).GetField("_signature", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .SetValue(pdf, new PdfSignature(Certificate()) { Reason = "Test", Location = "Lab", ContactInfo = "lab@example.com", Name = "Viewer Test" });
            }

            // After saving, ExportPDF hides the wait dialog through its form (which cannot be built
            // here: its wait dialog is WPF) and then shows a modal TalviTro, so the job runs on a
            // background thread of its own and the test reads the PDF once it is written.
            Thread worker = new Thread(() =>
            {
                try
                {
                    csv.Export();
                    xls.Export();
                    pdf.Export();
                }
                catch
                {
                }
            }) { IsBackground = true };
            worker.Start();
            Assert.True(WaitForFile(pdfPath, worker), "no PDF written");

            byte[] bytes = File.ReadAllBytes(pdfPath);
            using (PdfSharp.Pdf.PdfDocument document = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import))
            {
                Assert.True(document.PageCount > 0);
            }
            string text = Encoding.Latin1.GetString(bytes);
            Assert.Contains("(run.xlsx)", text);
            Assert.Contains("(run.csv)", text);
            Assert.Equal(signed, text.Contains("/ByteRange"));
        }

        private static bool WaitForFile(string path, Thread worker)
        {
            long length = -1;
            for (int i = 0; i < 600; i++)
            {
                if (File.Exists(path))
                {
                    long now = new FileInfo(path).Length;
                    if (now > 0 && (now == length || !worker.IsAlive))
                    {
                        return true;
                    }
                    length = now;
                }
                else if (!worker.IsAlive)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return false;
        }

        private static X509Certificate2 Certificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=Viewer Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx, "pw"), "pw", X509KeyStorageFlags.Exportable);
                }
            }
        }

        /// <summary>
        /// Past 32,000 rows the data goes on to sheet Data2, under a copy of the header row, and the
        /// chart keeps the rows of sheet "Data" with a note saying so. With the right scale
        /// unchecked, its tags are blanked and its series is removed.
        /// </summary>
        [Fact]
        public void Xlsx_SpillsPast32000RowsToData2AndBlanksAnUncheckedScale()
        {
            List<float> left = _run.Chassis.RunSamples(_run.Run, 0);
            List<float> saved = new List<float>(left);
            try
            {
                while (left.Count < 32003)
                {
                    left.Add(saved[left.Count % saved.Count]);
                }
                ExportXLS xls = Xls("long.xlsx", SheetFormat.Xlsx, rightChecked: false);
                xls.Export();

                using (XLWorkbook book = new XLWorkbook(xls.DestinationFullPath))
                {
                    IXLWorksheet data = book.Worksheet("Data");
                    Assert.Equal(32000, data.Cell("A43").CellBelow(31999).GetValue<int>());
                    Assert.True(data.Cell("A43").CellBelow(32000).IsEmpty());
                    IXLWorksheet data2 = book.Worksheet("Data2");
                    Assert.Equal("Point #", data2.Cell("A1").GetString());
                    Assert.Equal("Left Scale", data2.Cell("C1").GetString());
                    Assert.Equal(32001, data2.Cell("A2").GetValue<int>());
                    Assert.Equal(32003, data2.Cell("A4").GetValue<int>());
                    Assert.True(data.Cell("C15").IsEmpty());
                    Assert.DoesNotContain(data.CellsUsed(), c => c.GetString().Contains('['));
                }
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(xls.DestinationFullPath, false))
                {
                    DrawingsPart drawing = document.WorkbookPart.WorksheetParts.Single(p => p.DrawingsPart != null).DrawingsPart;
                    Assert.Equal(new[] { "'Data'!$C$43:$C$32042" }, drawing.ChartParts.Single().ChartSpace.Descendants<C.YValues>().Select(v => v.Descendants<C.Formula>().Single().Text).ToArray());
                    Assert.Contains("Chart contains only points from sheet 'Data'", drawing.WorksheetDrawing.InnerText);
                }
            }
            finally
            {
                left.Clear();
                left.AddRange(saved);
            }
        }

        /// <summary>
        /// The run list's rows share one poll timer (the rows that tell when a run is downloaded for
        /// export): a row taken away leaves the others polling until their run is complete.
        /// </summary>
        [Fact]
        public void RunRows_KeepPollingWhenAnotherRowIsDisposed()
        {
            DataViewerRunProgress gone = new DataViewerRunProgress(_run.Chassis, _run.Run);
            DataViewerRunProgress row = new DataViewerRunProgress(_run.Chassis, _run.Run);
            ((IDisposable)gone).Dispose();
            for (int i = 0; i < 50 && !row.Complete; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(row.Complete);
            row.Dispose();
        }
    }

    /// <summary>The time column of the CSV export (DownloadChassisRunsForm.FormatRunDataTime).</summary>
    public class ExportTimeTests
    {
        /// <summary>
        /// Each time format of the export, for a point 3725.3 s after a run that started on 5 March
        /// 2024 at 13:00:00 (an afternoon hour, which a 12-hour clock without AM/PM would misprint),
        /// and the day count of the elapsed format.
        /// </summary>
        [Theory]
        [InlineData(DataFormat.secondsElapsed, 3725.3, "3725.3")]
        [InlineData(DataFormat.minutesElapsed, 3725.3, "62.088")]
        [InlineData(DataFormat.hoursElapsed, 3725.3, "1.03481")]
        [InlineData(DataFormat.hhmmssElapsed, 3725.3, " 01:02:05.3")]
        [InlineData(DataFormat.hhmmssElapsed, 90061.5, "1d 01:01:01.5")]
        [InlineData(DataFormat.DDMMYYhhmmss, 3725.3, "05-03-24 14:02:05.3")]
        [InlineData(DataFormat.MMDDYYhhmmss, 3725.3, "03-05-24 14:02:05.3")]
        public void ExportTimes_FollowTheChosenFormat(DataFormat format, double seconds, string expected)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            DateTime start = new DateTime(2024, 3, 5, 13, 0, 0);
            Assert.Equal(expected, FormatRunDataTime(new DataTimeFormat(format), start.AddMilliseconds(seconds * 1000), start));
        }
    }
}
