/*
 * Writes a plain-text run log to a new file in the given directory, named from the moment the
 * writer is created, with auto-flush on so each write reaches the file at once. The constructor
 * writes an OPEN banner, Start writes a START banner with the same start time, and WriteSensor
 * lines are prefixed with the time elapsed since then. Close releases the file and sets the writer
 * to null, so any later write fails.
 */
using System;
using System.IO;

using NLog;


namespace GarvoNia.Common.Util
{
    public class RunLogWriter
    {
        private StreamWriter _runLog;
        private DateTime _dtStartRun;
        

        public RunLogWriter(string strPath)
        {
            _dtStartRun = DateTime.Now;
            // The file name comes from the start time and lands in the given directory. Passing
            // false overwrites an existing file.
            _runLog = new StreamWriter(Path.Combine(strPath, "Run_" + _dtStartRun.ToString("yyyy-MM-dd-HH-mm-ss") + ".rl1"), false);
            _runLog.AutoFlush = true;
            // The start time is read again here; the banners and every elapsed value use this
            // reading, not the one in the file name.
            _dtStartRun = System.DateTime.Now;
            WriteChar('-', 79);
            WriteDateTime(_dtStartRun, false);
            _runLog.WriteLine(" - OPEN");
            WriteChar('-', 79);
        }
        public void Start()
        {
            WriteChar('-', 79);
            WriteDateTime(_dtStartRun, false);
            _runLog.WriteLine(" - START");
            WriteChar('-', 79);
        }

        public void Close()
        {

            _runLog.Flush();
            _runLog.Close();
            _runLog = null;
        }

        public void WriteChar(char c, int repeat)
        {
            this.WriteChar(c, repeat, true);
        }

        public void WriteChar(char c, int repeat, bool addNewline)
        {
            string str = String.Empty;
            for (int i = 0; i < repeat; i++)
            {
                str += c.ToString();
            }
            _runLog.Write(str); ;
            if (addNewline)
                _runLog.WriteLine();
        }

        private void WriteElapsed()
        {
            this.WriteElapsed(false);
        }

        private void WriteElapsed(bool addNewline)
        {
            try
            {
                TimeSpan ts = System.DateTime.Now - _dtStartRun;
                // Hours, minutes and seconds are two digits each, followed by the millisecond
                // fraction: 1 h 2 min 3 s 45 ms gives "01:02:03.045". Days are left out, so the
                // hours wrap after 24.
                string str = String.Format("{0}:{1}:{2}{3}", 
                                                    ts.Hours.ToString("00"),
                                                    ts.Minutes.ToString("00"),
                                                    ts.Seconds.ToString("00"),
                                                    (ts.Milliseconds/(double)1000).ToString(".000")
                                                    );
                _runLog.Write(str); ;
                if (addNewline)
                    _runLog.WriteLine();
            }
            catch (FormatException nfex)
            {
                LogManager.GetCurrentClassLogger().DebugException(nfex.Message, nfex);
            }
        }

        public void WriteDateTime(DateTime dateTime, bool addNewline)
        {
            // The month abbreviation is upper-cased, giving day, month and year run together, then
            // "@" and the 24-hour time.
            string str = dateTime.ToString("ddMMMyyyy@HH:mm:ss").ToUpper();
            _runLog.Write(str);
            if (addNewline)
                _runLog.WriteLine();
        }

        public void WriteSensor(byte unitNum, byte sensorNum)
        {
            WriteElapsed();
            _runLog.WriteLine(string.Format("  U{0:D2}:S{1:D2}", unitNum, sensorNum));
        }

        public void WriteSensor(byte unitNum, byte sensorNum, uint readingCounts, uint tCounts, Single reading, byte precision)
        {
            WriteElapsed();
            // The reading is printed with precision decimal places, so 1.5 with precision 2 prints
            // "1.50". Unit and sensor numbers are padded to two digits, so unit 3 prints "U03".
            string str = reading.ToString("f" + precision.ToString());
            _runLog.WriteLine(string.Format("  U{0:D2}:S{1:D2} Pr={2} Tr={3} Pd={4}", unitNum, sensorNum, readingCounts, tCounts, str));
        }
    }
}
