/*
 * Writes one run's data to a CSV file in one of two ways. Export copies an embedded template
 * resource to DestinationFullPath and replaces each tag from _dictTags with its value. It then
 * deletes lines that still hold a tag prefix and appends the sample table. OldExport writes the
 * chassis and module header rows directly, then the same sample table. Both call BuildTags before
 * reading _moduleInfoList or _dictTags, and Export reads and rewrites the same file several times,
 * so its steps must run in this order on one path.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GarvoNia.Chassis;
using GarvoNia.PeldeLia.nVisionDataViewer.Properties;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using static GarvoNia.PeldeLia.nVisionDataViewer.DownloadChassisRunsForm;

namespace GarvoNia.PeldeLia.nVisionDataViewer.Export
{
    public class ExportCSV : ExportBase
    {
        /// <summary>
        /// Passes every argument straight to ExportBase; the class adds no state of its own, only
        /// the CSV writing steps.
        /// </summary>
        public ExportCSV(int runNumber, ChassisnVision chassis, GraphModule leftModule, GraphModule rightModule, 
            GraphModule baroModule, Unit leftUnit, Unit rightUnit, Unit baroUnit, bool leftChecked, bool rightChecked, 
            bool baroChecked, DataTimeFormat dataTimeFormat, DateTime startgraph, DownloadChassisRunsForm parentform, 
            Rectangle? parentSize) : 
            base(runNumber, chassis, leftModule, rightModule, baroModule, leftUnit, rightUnit, baroUnit, leftChecked, rightChecked, 
                baroChecked, dataTimeFormat, startgraph, parentform, parentSize)
        {
        }

        /// <summary>
        /// Writes every header line in code instead of from a template. Any exception is shown in a
        /// message box, and a failed write can leave a partial file.
        /// </summary>
        public void OldExport()
        {
            // BuildTags runs outside the try, so an exception thrown there reaches the caller
            // instead of the error message box.
            BuildTags();
            try
            {
                // The append flag is false, so an existing file at the destination is overwritten
                // from the start.
                using (StreamWriter sw = new StreamWriter(DestinationFullPath, false))
                {
                    sw.WriteLine($"ChassisSerialNumber,{_chassis.SerialNumber}");
                    sw.WriteLine($"ChassisModel,{_chassis.Model}");
                    sw.WriteLine($"ChassisMessageStore,\"{_chassis.MessageStore}\"");
                    sw.WriteLine($"ChassisFirmwareVersion,{_chassis.FirmwareVersion}");
                    // _runNumber is zero-based in every chassis call but written one-based, so run
                    // index 0 appears as "Run,1".
                    sw.WriteLine($"Run,{_runNumber + 1}");
                    sw.WriteLine($"RunStartTime,{_chassis.RunStartTime(_runNumber).ToString("dd-MMM-yy HH:mm:ss")}");
                    sw.WriteLine($"RunDuration,{_chassis.RunDuration(_runNumber)}");
                    sw.WriteLine($"RunTag,\"{_chassis.RunTag(_runNumber)}\"");
                    // The sample frequency is divided by 1000 and shown with one decimal in the
                    // current culture, so 500 becomes "0.5", or "0,5" where the comma is the
                    // decimal separator; the quotes keep such a comma inside one cell.
                    sw.WriteLine($"LoggingInterval,\"{(_chassis.RunSampleFrequency(_runNumber) / 1000f).ToString("f1", System.Globalization.CultureInfo.CurrentCulture)}\"");

                    //get any Raw indexes
                    int rawIndex = -1;
                    // For each exported average entry, this looks for another exported entry at
                    // the same iPosition that is neither an average nor a measurement. It marks
                    // that entry bRaw and moves it to the end of the list, and rawIndex records
                    // the index it was taken from.
                    for (int i = 0; i < _moduleInfoList.Count; i++)
                    {
                        if (_moduleInfoList[i].bAvg && _moduleInfoList[i].exportData)
                        {
                            for (int j = 0; j < _moduleInfoList.Count; j++)
                            {
                                if (_moduleInfoList[i].iPosition == _moduleInfoList[j].iPosition &&
                                    !_moduleInfoList[j].bAvg && !_moduleInfoList[j].bMeasurement && _moduleInfoList[j].exportData)
                                {
                                    RunModuleInfo raw = _moduleInfoList[j];
                                    raw.bRaw = true;
                                    _moduleInfoList.RemoveAt(j);
                                    _moduleInfoList.Add(raw);
                                    rawIndex = j;
                                }
                            }
                        }
                    }
                    // Only when a raw entry was moved, exported right-scale entries at any index
                    // other than rawIndex are also moved to the end of the list. This decides the
                    // column order of the header blocks and the sample table.
                    if (rawIndex != -1)
                    {
                        //put raw and scale right last
                        for (int i = 0; i < _moduleInfoList.Count; i++)
                        {
                            if (_moduleInfoList[i].exportData && i != rawIndex && _moduleInfoList[i].scale == ExportScale.Right)
                            {
                                RunModuleInfo raw = _moduleInfoList[i];
                                _moduleInfoList.RemoveAt(i);
                                _moduleInfoList.Add(raw);
                            }
                        }
                    }
                    // The flags record which positions already had a detail block in the second
                    // pass: lowerWritten for iPosition 1 and upperWritten for 2. iModules counts
                    // exported entries; when it stays zero, no sample table is written at all.
                    bool written = false;
                    bool lowerWritten = false;
                    bool upperWritten = false;
                    int iModules = 0;
                    foreach (RunModuleInfo runModuleInfo in _moduleInfoList)
                    {
                        if (runModuleInfo.exportData)
                        {
                            iModules++;
                            // Each exported entry writes its serial line by kind. A
                            // non-measurement entry writes only its own serial number. A
                            // differential measurement writes the serials of modules 0 and 1
                            // joined by " / ", plus its tare. An average writes its serial and the
                            // module average.
                            if (!runModuleInfo.bMeasurement)
                            {
                                sw.WriteLine($"{runModuleInfo.strModulePosition}SerialNumber,{_chassis.RunModuleSerialNumber(_runNumber, runModuleInfo.iModuleNumber)}");
                            }
                            else if (runModuleInfo.bDiff)
                            {
                                float tare = _chassis.RunTare(_runNumber, runModuleInfo.iModuleNumber);
                                int precision = _chassis.RunModulePrecision(_runNumber, runModuleInfo.iModuleNumber, runModuleInfo.toUnit);
                                // The tare is converted to the target unit and rounded to the
                                // module's precision before it is formatted. For example, 1.23456
                                // with precision 3 becomes 1.235.
                                double value = Unit.Convert(tare, runModuleInfo.fromUnit, runModuleInfo.toUnit);
                                value = Math.Round(value, precision);
                                sw.WriteLine($"{runModuleInfo.strModulePosition}SerialNumber,{_chassis.RunModuleSerialNumber(_runNumber, 0) + " / " + _chassis.RunModuleSerialNumber(_runNumber, 1)}");
                                sw.WriteLine($"{runModuleInfo.strModulePosition}Tare,\"{value.ToString(runModuleInfo.strPrecision)}\"");
                            }
                            else if (runModuleInfo.bAvg)
                            {
                                float average = _chassis.RunAverage(_runNumber, runModuleInfo.iModuleNumber);
                                int precision = _chassis.RunModulePrecision(_runNumber, runModuleInfo.iModuleNumber, runModuleInfo.toUnit);
                                double value = Unit.Convert(average, runModuleInfo.fromUnit, runModuleInfo.toUnit);
                                value = Math.Round(value, precision);
                                sw.WriteLine($"{runModuleInfo.strModulePosition}SerialNumber,{_chassis.RunModuleSerialNumber(_runNumber, runModuleInfo.iModuleNumber)}");
                                sw.WriteLine($"{runModuleInfo.strModulePosition}ModuleAverage,\"{value.ToString(runModuleInfo.strPrecision)}\"");
                            }
                            // Every exported entry, of any kind, then writes its data type and
                            // target unit name.
                            sw.WriteLine($"{runModuleInfo.strModulePosition}Datatype,{runModuleInfo.strDataType}");
                            sw.WriteLine($"{runModuleInfo.strModulePosition}Units,\"{runModuleInfo.toUnit.ToString()}\"");
                            // A user-defined target unit also writes its slope and offset to five
                            // decimals and its resolution.
                            if (runModuleInfo.toUnit is UserUnit)
                            {
                                sw.WriteLine($"{runModuleInfo.strModulePosition}UserFactor,\"{((UserUnit)runModuleInfo.toUnit).Slope.ToString("f5")}\"");
                                sw.WriteLine($"{runModuleInfo.strModulePosition}UserOffset,\"{((UserUnit)runModuleInfo.toUnit).Offset.ToString("f5")}\"");
                                // Resolution counts decimal places. A resolution of 3 gives the
                                // format "f3" and the value 1/10^3 = 0.001, written as "0.001".
                                string resString = string.Format("f{0}", ((UserUnit)runModuleInfo.toUnit).Resolution);
                                double resValue = 1.0 / Math.Pow(10, ((UserUnit)runModuleInfo.toUnit).Resolution);
                                sw.WriteLine($"{runModuleInfo.strModulePosition}UserResolution,\"{resValue.ToString(resString)}\"");
                            }
                        }
                    }
                    // The second pass covers only entries that are not exported, writing one block
                    // per position: model, message store, serial number, firmware, calibration due
                    // date and units.
                    foreach (RunModuleInfo runModuleInfo in _moduleInfoList)
                    {
                        if (!runModuleInfo.exportData)
                        {
                            bool bNeedToWrite = false;
                            if (runModuleInfo.iPosition == 1 && !lowerWritten)
                            {
                                bNeedToWrite = true;
                            }
                            else if (runModuleInfo.iPosition == 2 && !upperWritten)
                            {
                                bNeedToWrite = true;
                            }
                            else if (runModuleInfo.iPosition == 3 && !written)
                            {
                                bNeedToWrite = true;
                            }

                            if (bNeedToWrite)
                            {
                                sw.WriteLine($"{runModuleInfo.strModulePosition}Model,{_chassis.RunModuleModel(_runNumber, runModuleInfo.iModuleNumber)}");
                                sw.WriteLine($"{runModuleInfo.strModulePosition}MessageStore,\"{_chassis.RunModuleMessageStore(_runNumber, runModuleInfo.iModuleNumber)}\"");
                                sw.WriteLine($"{runModuleInfo.strModulePosition}SerialNumber,{_chassis.RunModuleSerialNumber(_runNumber, runModuleInfo.iModuleNumber)}");
                                sw.WriteLine($"{runModuleInfo.strModulePosition}FirmwareVersion,{_chassis.RunModuleFirmwareVersion(_runNumber, runModuleInfo.iModuleNumber)}");
                                sw.WriteLine($"{runModuleInfo.strModulePosition}CalDue,{_chassis.RunModuleCalDue(_runNumber, runModuleInfo.iModuleNumber).ToString("dd-MMM-yy")}");
                                sw.WriteLine($"{runModuleInfo.strModulePosition}Units,\"{runModuleInfo.toUnit.ToString()}\"");
                                if (runModuleInfo.toUnit is UserUnit)
                                {
                                    sw.WriteLine($"{runModuleInfo.strModulePosition}UserFactor,\"{((UserUnit)runModuleInfo.toUnit).Slope.ToString("f5")}\"");
                                    sw.WriteLine($"{runModuleInfo.strModulePosition}UserOffset,\"{((UserUnit)runModuleInfo.toUnit).Offset.ToString("f5")}\"");
                                    string resString = string.Format("f{0}", ((UserUnit)runModuleInfo.toUnit).Resolution);
                                    double resValue = 1.0 / Math.Pow(10, ((UserUnit)runModuleInfo.toUnit).Resolution);
                                    sw.WriteLine($"{runModuleInfo.strModulePosition}UserResolution,\"{resValue.ToString(resString)}\"");
                                }
                                // Only non-measurement entries at position 1 or 2 set their flag.
                                // After that, a later unexported entry at the same position writes
                                // no second block, while measurement entries leave the flag unset.
                                if (!runModuleInfo.bMeasurement)
                                {
                                    if (runModuleInfo.iPosition == 1)
                                    {
                                        lowerWritten = true;
                                    }
                                    else if (runModuleInfo.iPosition == 2)
                                    {
                                        upperWritten = true;
                                    }
                                }
                            }
                        }
                    }

                    if (iModules > 0)
                    {
                        // The row count is the longest sample list among exported entries. Shorter
                        // lists get empty cells in the later rows instead of ending the table
                        // early.
                        int samples = 0;
                        foreach (RunModuleInfo runModuleInfo in _moduleInfoList)
                        {
                            if (runModuleInfo.exportData)
                            {
                                samples = Math.Max(samples, runModuleInfo.samples.Count);
                            }
                        }

                        // The header row is Point#, then Time, then one Reading column per
                        // exported entry in list order. This is the same order each data row
                        // follows, so columns line up.
                        sw.Write($"Point#");
                        sw.Write($",Time");

                        foreach (RunModuleInfo runModuleInfo in _moduleInfoList)
                        {
                            if (runModuleInfo.exportData)
                            {
                                sw.Write($",{runModuleInfo.strModulePosition}Reading");
                            }
                        }
                        sw.WriteLine();

                        // Each row's time is StartGraph plus i times the sample interval, read as
                        // milliseconds. With 500 ms, the third row (i = 2) is StartGraph plus one
                        // second.
                        TimeSpan curTime = new TimeSpan();
                        TimeSpan incTime = new TimeSpan(0, 0, 0, 0,
                            _chassis.RunSampleFrequency(_runNumber));

                        for (int i = 0; i < samples; i++)
                        {
                            // Point numbers are one-based, and the comma here separates the point
                            // number from the formatted time.
                            sw.Write($"{i + 1},");
                            sw.Write(FormatRunDataTime(DateFormat, StartGraph + curTime, StartGraph));
                            foreach (RunModuleInfo runModuleInfo in _moduleInfoList)
                            {
                                if (runModuleInfo.exportData)
                                {
                                    if (i < runModuleInfo.samples.Count)
                                    {
                                        // Raw entries are converted, narrowed to float and written
                                        // with default formatting, so strPrecision does not apply
                                        // to them. Other entries use strPrecision. Both are quoted
                                        // so a comma decimal separator stays inside one cell.
                                        if (runModuleInfo.bRaw)
                                        {
                                            float num = (float)Unit.Convert(runModuleInfo.samples[i], runModuleInfo.fromUnit,
                                            runModuleInfo.toUnit);
                                            sw.Write($",\"{num.ToString()}\"");
                                        }
                                        else
                                        {
                                            var convert = Unit.Convert(runModuleInfo.samples[i], runModuleInfo.fromUnit,
                                                runModuleInfo.toUnit);
                                            sw.Write($",\"{convert.ToString(runModuleInfo.strPrecision)}\"");
                                        }
                                    }
                                    else
                                    {
                                        // An entry with fewer samples than the longest list writes
                                        // an empty cell, keeping later columns in place.
                                        sw.Write(",");
                                    }
                                }
                            }
                            sw.WriteLine();
                            // The time advances by a fixed step per row, not from stored
                            // timestamps.
                            curTime += incTime;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TalviTro.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, _parentSize);
            }
        }

        /// <summary>
        /// Fills the embedded CSV template by replacing tags, removes any tag lines still left,
        /// then appends the sample table. Tag replacement errors are swallowed; other exceptions are
        /// shown in a message box.
        /// </summary>
        public override void Export()
        {
            // As in OldExport, BuildTags runs outside the try, so its failures are not shown in
            // the message box here.
            BuildTags();
            try
            {
                //Copy from Resources to File
                using (FileStream fs = File.Create(DestinationFullPath))
                {
                    // The template bytes are written unchanged; File.Create truncates any existing
                    // file first.
                    fs.Write(Resources.nVisionDataViewCSV, 0, Resources.nVisionDataViewCSV.Length);
                    fs.Flush();
                    fs.Close();
                }

                //Open file to read
                StreamReader reader = new StreamReader(DestinationFullPath);
                // The whole template is read into one string, so every tag can be replaced in
                // memory before a single rewrite.
                var data = reader.ReadToEnd();
                reader.Close();

                //Replace tags
                try
                {
                    // The lock is held on _dictTags while its keys are enumerated and each value
                    // is read.
                    lock (_dictTags)
                    {
                        foreach (string tag in _dictTags.Keys)
                        {
                            // Each tag is used as a regular expression pattern, with only "["
                            // escaped. A lone "]" is matched literally by .NET regex, so a
                            // bracketed tag matches as written. Any other regex syntax in a tag
                            // still acts as syntax.
                            string temp = tag.Replace("[", "\\[");
                            // A tag value is either a string or, from the other TagData
                            // constructor, a DateTime. Dates are formatted with NumberFormatCSV,
                            // not the display format.
                            if (!(_dictTags[tag].Value is string))
                            {
                                // Any value that is neither a string nor a DateTime makes this
                                // cast throw. The empty catch below then stops the loop and leaves
                                // that tag and all later ones unreplaced.
                                var dateTime = (DateTime)_dictTags[tag].Value;
                                data = Regex.Replace(data, temp,
                                    dateTime.ToString(_dictTags[tag].NumberFormatCSV));
                            }
                            else
                            {
                                // The value is passed as a replacement pattern, so a "$" in it is
                                // read as a substitution token rather than plain text.
                                data = Regex.Replace(data, temp, _dictTags[tag].Value.ToString());
                            }
                        }
                    }
                }
                catch
                {
                }

                //Write file
                StreamWriter writer = new StreamWriter(DestinationFullPath);
                // The filled text replaces the file contents, because StreamWriter without an
                // append flag overwrites.
                writer.Write(data);
                writer.Close();

                // This must run after the rewrite and before the table is appended. Template lines
                // still holding a tag prefix are removed, so unfilled fields disappear rather than
                // showing tag text.
                ClearRemainingTags();


                //Append Time data
                using (StreamWriter sw = new StreamWriter(DestinationFullPath, true))
                {
                    // The sample table matches the one in OldExport. Opening with append true
                    // keeps the filled template above it.
                    int samples = 0;
                    foreach (RunModuleInfo runModuleInfo in _moduleInfoList)
                    {
                        if (runModuleInfo.exportData)
                        {
                            samples = Math.Max(samples, runModuleInfo.samples.Count);
                        }
                    }

                    sw.Write($"Point#");
                    sw.Write($",Time");

                    foreach (RunModuleInfo runModuleInfo in _moduleInfoList)
                    {
                        if (runModuleInfo.exportData)
                        {
                            sw.Write($",{runModuleInfo.strModulePosition}Reading");
                        }
                    }
                    sw.WriteLine();

                    TimeSpan curTime = new TimeSpan();
                    TimeSpan incTime = new TimeSpan(0, 0, 0, 0,
                        _chassis.RunSampleFrequency(_runNumber));

                    for (int i = 0; i < samples; i++)
                    {
                        sw.Write($"{i + 1},");
                        sw.Write(FormatRunDataTime(DateFormat, StartGraph + curTime, StartGraph));
                        foreach (RunModuleInfo runModuleInfo in _moduleInfoList)
                        {
                            if (runModuleInfo.exportData)
                            {
                                if (i < runModuleInfo.samples.Count)
                                {
                                    if (runModuleInfo.bRaw)
                                    {
                                        float num = (float)Unit.Convert(runModuleInfo.samples[i], runModuleInfo.fromUnit,
                                        runModuleInfo.toUnit);
                                        sw.Write($",\"{num.ToString()}\"");
                                    }
                                    else
                                    {
                                        double convert = Unit.Convert(runModuleInfo.samples[i], runModuleInfo.fromUnit,
                                        runModuleInfo.toUnit);
                                        sw.Write($",\"{convert.ToString(runModuleInfo.strPrecision)}\"");
                                    }
                                }
                                else
                                {
                                    sw.Write(",");
                                }
                            }
                        }
                        sw.WriteLine();
                        curTime += incTime;
                    }
                }
            }
            catch (Exception ex)
            {
                TalviTro.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, _parentSize);
            }
        }

        /// <summary>
        /// Each prefix gets its own full read and rewrite of the file, six in total. A line is
        /// dropped if it contains any of these prefixes anywhere in it.
        /// </summary>
        private void ClearRemainingTags()
        {
            ClearLinesContaining("[Chassis");
            ClearLinesContaining("[LowerModule");
            ClearLinesContaining("[UpperModule");
            ClearLinesContaining("[LeftScale");
            ClearLinesContaining("[RightScale");
            ClearLinesContaining("[BARO");
        }
        private void ClearLinesContaining(string search)
        {
            // The whole file is read before the writer opens, because opening the writer first
            // would truncate the file before it is read.
            StreamReader readerA = new StreamReader(DestinationFullPath);
            string line = string.Empty;
            string lines = string.Empty;
            while (!readerA.EndOfStream)
            {
                line = readerA.ReadLine();
                // Contains uses an ordinal, case-sensitive match, so a prefix in a different case
                // keeps its line.
                if (!line.Contains(search))
                {
                    // Each kept line gets Environment.NewLine, so the rewritten file always ends
                    // with a line break, and an empty result writes an empty file.
                    lines += line + Environment.NewLine;
                }
            }
            readerA.Close();
            StreamWriter writerA = new StreamWriter(DestinationFullPath);
            writerA.Write(lines);
            writerA.Close();
        }
    }
}
