/*
 * Fills a spreadsheet template with one chassis run's module samples and saves it, optionally
 * opening the result. Export loads the template and substitutes the tag values from BuildTags into
 * the 'Data' sheet. It then blanks leftover module and scale tags and writes a sample-number
 * column, a time column and one value column per scale, starting at the [DataStart] marker. When a
 * sheet reaches its row limit, writing moves on to extra sheets named Data2, Data3 and so on.
 * AddChart then binds each chart on the 'Report' sheet to the first sheet's columns, or in PDF
 * mode puts a rendered graph image in the chart's place. Errors in this path are shown in a
 * message box and logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GarvoNia.Chassis;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using DevExpress.Office.Drawing;
using DevExpress.Pdf;
using DevExpress.Spreadsheet;
using DevExpress.Spreadsheet.Charts;
using DevExpress.Spreadsheet.Drawings;
using NLog;

namespace GarvoNia.PeldeLia.nVisionDataViewer.Export
{
    /// <summary>
    /// Per-module export settings and samples read by Export and AddChart; a module is written only
    /// when exportData is set and the checkbox for its scale is on.
    /// </summary>
    public struct RunModuleInfo
    {
        public string strPrecision;
        /// <summary>
        /// Samples in fromUnit; Export converts each one to toUnit before writing, and their count
        /// sets how many rows the module fills.
        /// </summary>
        public List<float> samples;
        public string strModulePosition;
        public string strDataType;
        /// <summary>
        /// Module number passed back to the chassis to look up precision, sample count and sensor
        /// type.
        /// </summary>
        public int iModuleNumber;
        public int iPosition;
        public Unit toUnit;
        public Unit fromUnit;
        public bool exportData;
        public bool bMeasurement;
        public bool bDiff;
        public bool bAvg;
        /// <summary>
        /// Picks the value column (Left +1, Right +2, BARO +3 from the time column) and the chart
        /// series; BARO values are written to the sheet but get no series.
        /// </summary>
        public DownloadChassisRunsForm.ExportScale scale;
        /// <summary>
        /// When set, the converted value is written as a float without rounding to the module
        /// precision.
        /// </summary>
        public bool bRaw;
    }

    public class ExportXLS : ExportBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Format handed to SaveDocument when the filled template is saved.
        /// </summary>
        private readonly DocumentFormat _exportFormat;

        /// <summary>
        /// When true, the saved file is opened with its associated program and its window is
        /// brought to the front.
        /// </summary>
        public bool Launch { get; set; }

        public string ChartTitle { get; set; }

        public string XAxisTitle { get; set; }

        /// <summary>
        /// Switches to PDF layout: no data columns are written, the data header area is cleared and
        /// charts are replaced by a picture of the graph.
        /// </summary>
        public bool ExportForPdf { get; set; }

        /// <summary>
        /// Colours for the left series and its axis title; the right side uses RightColor. Both
        /// default to black.
        /// </summary>
        public Color LeftColor { get; set; } = Color.Black;

        public Color RightColor { get; set; } = Color.Black;

        /// <summary>
        /// Run, module, unit and checkbox arguments go to the base class; only the output format is
        /// kept here.
        /// </summary>
        public ExportXLS(int runNumber, ChassisnVision chassis,
                            DownloadChassisRunsForm.GraphModule leftModule, DownloadChassisRunsForm.GraphModule rightModule, DownloadChassisRunsForm.GraphModule baroModule,
                            Unit leftUnit, Unit rightUnit, Unit baroUnit,
                            bool leftChecked, bool rightChecked, bool baroChecked,
                            DataTimeFormat dataTimeFormat, DateTime startgraph,
                            DownloadChassisRunsForm parentform, Rectangle? parentSize,
                            DocumentFormat exportFormat)
        : base(runNumber, chassis, leftModule, rightModule, baroModule, leftUnit, rightUnit, baroUnit, leftChecked, rightChecked, baroChecked, dataTimeFormat, startgraph, parentform, parentSize)
        {
            _exportFormat = exportFormat;
        }

        public override void Export()
        {
            // Tags are built before the template is opened because the substitution loop below
            // reads _dictTags.
            BuildTags();
            try
            {
                var workbook = new Workbook();
                try
                {
                    workbook.LoadDocument(TemplateFullPath);
                }
                catch
                {
                    // Any load failure is rethrown as an IOException so the outer handler shows
                    // this message instead of the library's.
                    throw new IOException("Unable to open template file");
                }

                Worksheet dataSheet;

                try
                {
                    dataSheet = workbook.Worksheets["Data"];
                }
                catch
                {
                    // A template without a usable 'Data' sheet is reported as a format problem.
                    throw new DataException("Template file not in expected format");
                }
                // Keeps the first data sheet, because dataSheet is moved to overflow sheets while
                // writing and the header row is copied from here.
                Worksheet mainSheet = dataSheet;
                // The marker must match the whole cell exactly and case-sensitively. Its row is
                // the first data row and its column holds time. If the marker occurs more than
                // once, SingleOrDefault throws and the outer catch reports it.
                Cell dataStart = dataSheet.Search("[DataStart]", new SearchOptions { MatchCase = true, MatchEntireCellContents = true, SearchBy = SearchBy.Rows, SearchIn = SearchIn.Values }).SingleOrDefault();
                // Set once any module overflows onto a second sheet; the report text box then says
                // the chart uses only the 'Data' sheet.
                bool tag = false;
                int maxSamples = 0;
                int numDataSheets = 1;
                // Sample interval in milliseconds from the run's frequency; e.g. 500 gives time
                // rows 0.0, 0.5, 1.0 in the seconds format.
                TimeSpan dtSampleFreq = new TimeSpan(0, 0, 0, 0, _chassis.RunSampleFrequency(_runNumber));

                // Without a [DataStart] marker nothing is filled or saved, and no error is shown.
                if (dataStart != null)
                {
                    bool firstModule = true;
                    // Holds the lock on the tag dictionary while its entries are substituted.
                    lock (_dictTags)
                    {
                        foreach (string search in _dictTags.Keys)
                        {
                            ReplaceTag(workbook.Worksheets["Data"], search, _dictTags[search]);
                        }
                    }

                    // Runs after substitution so only tags that got no value are blanked.
                    ClearRemainingTags(workbook);

                    if (ExportForPdf)
                    {
                        // In PDF mode, columns ColumnIndex-1 to ColumnIndex+4 are cleared on the
                        // marker row and the two rows above it, removing the marker and its
                        // headers.
                        dataSheet.Range.FromLTRB(dataStart.ColumnIndex - 1, dataStart.RowIndex - 2, dataStart.ColumnIndex + 4, dataStart.RowIndex).Clear();
                    }
                    else
                    {
                        foreach (var moduleInfo in _moduleInfoList)
                        {
                            if (moduleInfo.exportData)
                            {
                                // Each module starts again at the marker row, so modules share
                                // rows and each fills its own column.
                                int index = dataStart.RowIndex;
                                int indexFirstSample = index;
                                // Only modules whose scale checkbox is on are written; this also
                                // means iAdjustColumn below always ends up 1, 2 or 3.
                                if (moduleInfo.scale == DownloadChassisRunsForm.ExportScale.Left && _leftChecked ||
                                    moduleInfo.scale == DownloadChassisRunsForm.ExportScale.Right && _rightChecked ||
                                    moduleInfo.scale == DownloadChassisRunsForm.ExportScale.BARO && _baroChecked)
                                {
                                    TimeSpan dtSample = new TimeSpan();
                                    maxSamples = Math.Max(maxSamples, moduleInfo.samples.Count);
                                    int iPrecision = _chassis.RunModulePrecision(_runNumber, moduleInfo.iModuleNumber, moduleInfo.toUnit);
                                    // Cell format follows the chassis precision for the target
                                    // unit: precision 2 gives "0.00", and precision 0 keeps "0".
                                    // Switch units get a text format instead of digits.
                                    string numberFormat = "0";
                                    if (moduleInfo.fromUnit.Value == Unit.Units.Switch)
                                        numberFormat = "[=1] \"Open\";\"\";\"Closed\";\"\"";
                                    else if (iPrecision > 0)
                                    {
                                        numberFormat += ".";
                                        for (int iCounter = 0; iCounter < iPrecision; iCounter++)
                                        {
                                            numberFormat += "0";
                                        }
                                    }
                                    for (int iCounter = 0; iCounter < moduleInfo.samples.Count; iCounter++)
                                    {
                                        // Only the first module actually written fills the time
                                        // column, so its sample count sets how many time rows
                                        // exist.
                                        if (firstModule)
                                        {
                                            // dtSample is written before it is advanced, so the
                                            // first row is time zero. The two date formats add the
                                            // elapsed time to StartGraph to give absolute
                                            // timestamps.
                                            switch (_dataTimeFormat.Format)
                                            {
                                                case DataTimeFormat.DataFormat.secondsElapsed:
                                                    dataSheet.Cells[index, dataStart.ColumnIndex].NumberFormat = "#,##0.0";
                                                    dataSheet.Cells[index, dataStart.ColumnIndex].Value = Math.Round(dtSample.TotalSeconds, 1);
                                                    break;

                                                case DataTimeFormat.DataFormat.minutesElapsed:
                                                    dataSheet.Cells[index, dataStart.ColumnIndex].NumberFormat = "#,##0.000";
                                                    dataSheet.Cells[index, dataStart.ColumnIndex].Value = Math.Round(dtSample.TotalMinutes, 3);
                                                    break;

                                                case DataTimeFormat.DataFormat.hoursElapsed:
                                                    dataSheet.Cells[index, dataStart.ColumnIndex].NumberFormat = "#,##0.00000";
                                                    dataSheet.Cells[index, dataStart.ColumnIndex].Value = Math.Round(dtSample.TotalHours, 5);
                                                    break;

                                                case DataTimeFormat.DataFormat.hhmmssElapsed:
                                                    dataSheet.Cells[index, dataStart.ColumnIndex].NumberFormat = "[hh]:mm:ss.0";
                                                    dataSheet.Cells[index, dataStart.ColumnIndex].Value = dtSample;
                                                    break;

                                                case DataTimeFormat.DataFormat.MMDDYYhhmmss:
                                                    dataSheet.Cells[index, dataStart.ColumnIndex].NumberFormat = "mm-dd-yy h:mm:ss";
                                                    dataSheet.Cells[index, dataStart.ColumnIndex].Value = StartGraph + dtSample;
                                                    break;

                                                case DataTimeFormat.DataFormat.DDMMYYhhmmss:
                                                    dataSheet.Cells[index, dataStart.ColumnIndex].NumberFormat = "dd-mm-yy h:mm:ss";
                                                    dataSheet.Cells[index, dataStart.ColumnIndex].Value = StartGraph + dtSample;
                                                    break;
                                            }
                                            dataSheet.Cells[index, dataStart.ColumnIndex].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Right;
                                            // Width is copied from the marker cell so the
                                            // template's column layout is kept.
                                            dataSheet.Cells[index, dataStart.ColumnIndex].ColumnWidth = dataStart.ColumnWidth;
                                        }
                                        dtSample += dtSampleFreq;
                                        // Converts from the recorded unit to the export unit
                                        // before any rounding.
                                        double dblSample = Unit.Convert(moduleInfo.samples[iCounter], moduleInfo.fromUnit, moduleInfo.toUnit);
                                        int iAdjustColumn = -1;
                                        switch (moduleInfo.scale)
                                        {
                                            case DownloadChassisRunsForm.ExportScale.Left:
                                                iAdjustColumn = 1;
                                                break;

                                            case DownloadChassisRunsForm.ExportScale.Right:
                                                iAdjustColumn = 2;
                                                break;

                                            case DownloadChassisRunsForm.ExportScale.BARO:
                                                iAdjustColumn = 3;
                                                break;
                                        }
                                        // 1-based sample number in the column left of time; every
                                        // written module rewrites it, so it reaches the length of
                                        // the longest module.
                                        dataSheet.Cells[index, dataStart.ColumnIndex - 1].Value = iCounter + 1;
                                        if (moduleInfo.bRaw)
                                        {
                                            // Raw mode stores the converted value as a float,
                                            // skipping the precision rounding.
                                            var raw = (float)dblSample;
                                            dataSheet.Cells[index, dataStart.ColumnIndex + iAdjustColumn].Value = raw;
                                        }
                                        else
                                        {
                                            // Rounds to the module precision so the stored value
                                            // matches the digits the format shows.
                                            dblSample = Math.Round(dblSample, iPrecision);
                                            dataSheet.Cells[index, dataStart.ColumnIndex + iAdjustColumn].Value = dblSample;
                                        }
                                        dataSheet.Cells[index, dataStart.ColumnIndex + iAdjustColumn].NumberFormat = numberFormat;
                                        dataSheet.Cells[index, dataStart.ColumnIndex + iAdjustColumn].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Right;
                                        dataSheet.Cells[index, dataStart.ColumnIndex + iAdjustColumn].ColumnWidth = dataStart.ColumnWidth;
                                        // On the first sheet the switch happens after rows
                                        // RowIndex to RowIndex+31999, i.e. 32,000 samples. On
                                        // later sheets writing starts at row 1, so 31,999 samples
                                        // fit before the next switch.
                                        if (index - indexFirstSample == 31999)
                                        {
                                            tag = true;
                                            numDataSheets++;
                                            // Reuses an existing DataN sheet, e.g. one added by an
                                            // earlier module, or adds it. The header row above the
                                            // marker (five cells from the sample-number column)
                                            // goes into row 0, and the index++ below moves writing
                                            // to row 1.
                                            dataSheet = workbook.Worksheets.SingleOrDefault(s => s.Name.Equals("Data" + numDataSheets)) ??
                                                        workbook.Worksheets.Add("Data" + numDataSheets);
                                            indexFirstSample = 0;
                                            index = 0;
                                            dataSheet.Cells[index, dataStart.ColumnIndex - 1].CopyFrom(mainSheet.Range.FromLTRB(dataStart.ColumnIndex - 1, dataStart.RowIndex - 1, dataStart.ColumnIndex + 3, dataStart.RowIndex - 1));
                                        }
                                        index++;
                                    }
                                    // Cleared only after a module is actually written, so a
                                    // skipped module does not take over the time column.
                                    firstModule = false;
                                }
                                // Resets to the first sheet, the sheet count and the marker row so
                                // the next module starts at the top again.
                                dataSheet = workbook.Worksheets["Data"];
                                numDataSheets = 1;
                                index = dataStart.RowIndex;
                            }
                        }
                    }

                    Worksheet reportsheet = workbook.Worksheets["Report"];
                    // The note shape keeps a warning only when data overflowed outside PDF mode;
                    // otherwise it is removed.
                    var textbox1 = reportsheet.Shapes.SingleOrDefault(s => s.Name.Equals("TextBox 2"));
                    if (textbox1 != null)
                    {
                        if (ExportForPdf == false & tag)
                            textbox1.ShapeText.Characters().Text = "Chart contains only points from sheet 'Data'";
                        else
                            textbox1.Delete();
                    }

                    // Charts on the report sheet are rewired, or replaced by a picture, in
                    // AddChart.
                    for (int cCounter = 0; cCounter < reportsheet.Charts.Count; cCounter++)
                    {
                        var chart = reportsheet.Charts[cCounter];
                        AddChart(chart, mainSheet, reportsheet, dataStart);
                    }

                    // Saved only after data and charts are done; a save failure goes to the outer
                    // catch.
                    workbook.SaveDocument(DestinationFullPath, _exportFormat);

                    if (Launch)
                    {
                        // Opening the path relies on the shell's file association. When Start
                        // returns no new process, the code looks for a running EXCEL process or
                        // one whose window title contains the file name.
                        var excelProcess = Process.Start(new ProcessStartInfo(DestinationFullPath) { WindowStyle = ProcessWindowStyle.Normal });
                        if (excelProcess == null)
                        {
                            string strExcelFileName = Path.GetFileName(DestinationFullPath);
                            excelProcess = Process.GetProcesses().SingleOrDefault(process => process.ProcessName.Equals("EXCEL") || process.MainWindowTitle.Contains(strExcelFileName));
                        }

                        // Hides the export dialog, then waits up to five seconds for the program
                        // to go idle before bringing its main window forward.
                        _parentform.HideExportDialogHelper();
                        if (excelProcess?.WaitForInputIdle(5000) == true)
                        {
                            Win32.SetForegroundWindow(excelProcess.MainWindowHandle);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the rethrown template errors, is shown to the user and
                // logged; nothing reaches the caller.
                TalviTro.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, _parentSize);
                Logger.Error(ex, "Error while exporting excel file");
            }
        }

        /// <summary>
        /// Prepares one template chart. PDF mode puts an image in its place; otherwise the chart's
        /// two series are bound to the first data sheet's columns and the axes are formatted.
        /// </summary>
        private void AddChart(Chart chart, Worksheet firstWorksheet, Worksheet reportSheet, Cell dataStart)
        {
            if (ExportForPdf)
            {
                // The graph image is only used for its aspect ratio. The border is switched off
                // while the picture is rendered and restored afterwards.
                var image = _zedGraph.GetImage();
                var oldBorderStyle = _zedGraph.BorderStyle;
                _zedGraph.BorderStyle = BorderStyle.None;

                // Height is the chart height times the image's height/width ratio; e.g. an 800x400
                // image and a 600x300 chart give a 600x150 picture, rendered at 2400x590.
                var ratio = (float)image.Height / image.Width;
                var width = chart.Width;
                var height = ratio * chart.Height;

                var resizedImage = GetImage(width * 4, height * 4 - 10);
                reportSheet.Pictures.AddPicture(resizedImage, chart.Left, chart.Top, width, height);

                // The chart is deleted once the picture has been placed at its position.
                chart.Delete();
                _zedGraph.BorderStyle = oldBorderStyle;
            }
            else
            {
                bool firstModule = true;
                // Set when a right-scale switch-test module is charted; used below to copy its
                // fixed scaling onto the left-position axis when the left scale is off.
                bool bMakeEqualScales = false;
                foreach (var moduleInfo in _moduleInfoList)
                {
                    if (moduleInfo.exportData)
                    {
                        if (firstModule)
                        {
                            // The title is set once, at the first exported module; a template
                            // chart without a title is left alone.
                            chart.Title?.SetValue(ChartTitle);
                            firstModule = false;
                        }

                        Series series;
                        int column = 1;
                        // Left maps to series 0 on the primary axis and column +1; Right maps to
                        // series 1 on the secondary axis and column +2. Other scales get no
                        // series.
                        switch (moduleInfo.scale)
                        {
                            case DownloadChassisRunsForm.ExportScale.Left:
                                series = chart.Series[0];
                                series.AxisGroup = AxisGroup.Primary;
                                column = 1;
                                break;

                            case DownloadChassisRunsForm.ExportScale.Right:
                                series = chart.Series[1];
                                series.AxisGroup = AxisGroup.Secondary;
                                column = 2;
                                break;

                            default:
                                series = null;
                                break;
                        }

                        if (series != null)
                        {
                            series.SeriesName.SetValue(moduleInfo.toUnit.ToString());
                            int iTopCell = dataStart.RowIndex;
                            // Ranges start at the marker row and end at the earlier of 31,999 rows
                            // below it or the run's sample count, so they cover the first data
                            // sheet only; e.g. marker row 5 and 50,000 samples give rows 5 to
                            // 32004.
                            int iBottomCell = Math.Min(dataStart.RowIndex + 31999, dataStart.RowIndex + _chassis.RunSamples(_runNumber, moduleInfo.iModuleNumber).Count);
                            var xrange = dataStart.Worksheet.Range.FromLTRB(dataStart.ColumnIndex, iTopCell, dataStart.ColumnIndex, iBottomCell);
                            var yrange = dataStart.Worksheet.Range.FromLTRB(dataStart.ColumnIndex + column, iTopCell, dataStart.ColumnIndex + column, iBottomCell);
                            // Arguments come from the time column and values from the module's
                            // column, both on the marker's sheet.
                            series.Arguments = ChartData.FromRange(xrange);
                            series.Values = ChartData.FromRange(yrange);
                            if (moduleInfo.scale == DownloadChassisRunsForm.ExportScale.Left)
                            {
                                Axis leftaxis = chart.PrimaryAxes.Single(a => a.Position == AxisPosition.Left);
                                series.Outline.SetSolidFill(LeftColor);
                                // Switch tests get a fixed axis from -1.0 to 1.9 with unit 1, so
                                // ticks fall at -1, 0 and 1.
                                if (_chassis.RunModuleType(_runNumber, moduleInfo.iModuleNumber) == ChassisnVision.SensorType.SwitchTest)
                                {
                                    leftaxis.Scaling.AutoMax = false;
                                    leftaxis.Scaling.AutoMin = false;
                                    leftaxis.Scaling.Max = 1.9;
                                    leftaxis.Scaling.Min = -1.0;
                                    leftaxis.MajorUnit = 1;
                                    leftaxis.MinorUnit = 1;
                                }
                                leftaxis.Title.Font.Color = LeftColor;
                                leftaxis.Title.SetValue(series.SeriesName.PlainText);
                                leftaxis.MajorGridlines.Visible = true;
                            }
                            else if (moduleInfo.scale == DownloadChassisRunsForm.ExportScale.Right)
                            {
                                Axis rightaxis = chart.SecondaryAxes.Single(a => a.Position == AxisPosition.Right);
                                series.Outline.SetSolidFill(RightColor);
                                if (_chassis.RunModuleType(_runNumber, moduleInfo.iModuleNumber) == ChassisnVision.SensorType.SwitchTest)
                                {
                                    // Same fixed switch-test scaling as on the left, and the flag
                                    // records it for the left-scale-off case below.
                                    bMakeEqualScales = true;
                                    rightaxis.Scaling.AutoMax = false;
                                    rightaxis.Scaling.AutoMin = false;
                                    rightaxis.Scaling.Max = 1.9;
                                    rightaxis.Scaling.Min = -1.0;
                                    rightaxis.MajorUnit = 1;
                                    rightaxis.MinorUnit = 1;
                                }
                                rightaxis.Title.Font.Color = RightColor;
                                rightaxis.Title.SetValue(series.SeriesName.PlainText);
                            }
                        }
                    }
                }

                // The bottom axis gets the caller's title, positioned by a layout factor of 40,
                // and a time format chosen from the same DataTimeFormat as the time column.
                // Turning IsSourceLinked off makes the chart use this format instead of the
                // cells'.
                var xaxis = chart.PrimaryAxes.Single(a => a.Position == AxisPosition.Bottom);
                xaxis.Title.SetValue(XAxisTitle);
                xaxis.Title.Layout.Left.SetPosition(LayoutMode.Factor, 40);
                string numberFormat = "";
                switch (_dataTimeFormat.Format)
                {
                    case DataTimeFormat.DataFormat.DDMMYYhhmmss:
                        numberFormat = "dd-mm-yy hh:mm:ss";
                        break;

                    case DataTimeFormat.DataFormat.MMDDYYhhmmss:
                        numberFormat = "mm-dd-yy hh:mm:ss";
                        break;

                    case DataTimeFormat.DataFormat.secondsElapsed:
                        numberFormat = "###,###,##0.0";
                        break;

                    case DataTimeFormat.DataFormat.minutesElapsed:
                        numberFormat = "###,##0.00";
                        break;

                    case DataTimeFormat.DataFormat.hoursElapsed:
                        numberFormat = "###,##0.0";
                        break;

                    case DataTimeFormat.DataFormat.hhmmssElapsed:
                        numberFormat = "[hh]:mm:ss;@";
                        break;
                }
                xaxis.NumberFormat.FormatCode = numberFormat;
                xaxis.NumberFormat.IsSourceLinked = false;
                // With the left scale off, series 0 is deleted and the right series moves to index
                // 0. It keeps its saved name, and the left-position primary axis takes that name
                // as its title in RightColor. If the right module was a switch test, that axis
                // first copies the right axis's fixed scaling and units.
                if (!_leftChecked)
                {
                    Axis rightaxis = chart.PrimaryAxes.Single(a => a.Position == AxisPosition.Left);
                    Axis leftAxis = chart.SecondaryAxes.Single(a => a.Position == AxisPosition.Right);

                    if (bMakeEqualScales)
                    {
                        rightaxis.Scaling.AutoMax = leftAxis.Scaling.AutoMax;
                        rightaxis.Scaling.AutoMin = leftAxis.Scaling.AutoMin;
                        rightaxis.Scaling.Max = leftAxis.Scaling.Max;
                        rightaxis.Scaling.Min = leftAxis.Scaling.Min;
                        if (leftAxis.AutoMajorUnit)
                            rightaxis.SetAutoMajorUnit();
                        if (leftAxis.AutoMinorUnit)
                            rightaxis.SetAutoMinorUnit();
                        rightaxis.MajorUnit = leftAxis.MajorUnit;
                        rightaxis.MinorUnit = leftAxis.MinorUnit;
                    }
                    string seriesName = chart.Series[1].SeriesName.PlainText;
                    chart.Series[0].Delete();
                    chart.Series[0].SeriesName.SetValue(seriesName);
                    rightaxis.Title.SetValue(seriesName);
                    rightaxis.Title.Font.Color = RightColor;
                }
                // With the right scale off, whatever series is at index 1 is deleted.
                if (!_rightChecked)
                {
                    chart.Series[1].Delete();
                }
            }
        }

        /// <summary>
        /// Blanks any cell on 'Data' that still holds one of these tag prefixes after substitution,
        /// so placeholders that got no value are left empty in the output.
        /// </summary>
        private void ClearRemainingTags(Workbook workbook)
        {
            ClearCellsStartingWith(workbook.Worksheets["Data"], "[LowerModule");
            ClearCellsStartingWith(workbook.Worksheets["Data"], "[UpperModule");
            ClearCellsStartingWith(workbook.Worksheets["Data"], "[LeftScale");
            ClearCellsStartingWith(workbook.Worksheets["Data"], "[RightScale");
            ClearCellsStartingWith(workbook.Worksheets["Data"], "[BARO");
        }

        private void ClearCellsStartingWith(Worksheet sheet, string strSearch)
        {
            // The search ignores case and matches part of a cell, so any cell containing the text
            // is emptied, not only cells that start with it.
            foreach (Cell tag in sheet.Search(strSearch, new SearchOptions { MatchCase = false, MatchEntireCellContents = false, SearchBy = SearchBy.Columns, SearchIn = SearchIn.Values }))
            {
                tag.Value = string.Empty;
            }
        }

        /// <summary>
        /// Fills one tag in every 'Data' cell that contains it, matching case-insensitively.
        /// </summary>
        private void ReplaceTag(Worksheet sheet, string tagSearch, TagData tagData)
        {
            foreach (Cell tag in sheet.Search(tagSearch, new SearchOptions { MatchCase = false, MatchEntireCellContents = false, SearchBy = SearchBy.Columns, SearchIn = SearchIn.Values }))
            {
                // String values replace just the tag text and keep the rest of the cell. DateTime
                // values replace the whole cell and apply the tag's number format. Values of other
                // types leave the cell unchanged.
                if (tagData.Value is string strValue)
                {
                    tag.Value = tag.Value.TextValue.Replace(tagSearch, strValue);
                }
                else if (tagData.Value is DateTime date)
                {
                    tag.Value = date;
                    tag.NumberFormat = tagData.NumberFormat;
                }
            }
        }
    }
}
