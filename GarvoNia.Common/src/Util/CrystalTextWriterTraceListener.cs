/*
 * Writes trace output to a file through the base text-writer listener. It trims an oversized file
 * when constructed, and prefixes each Write or WriteLine with a timestamp when the DateTime output
 * option is set. Only the TraceEvent overload taking a single message string is filtered, against
 * a TraceSwitch named after the listener. The switch sits in a static field, so all instances
 * share it and the most recently constructed listener decides the filter.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace GarvoNia.Common.Util
{
	/// <summary>
	/// Wrap a text writer, append every time...
	/// </summary>
	public class CrystalTextWriterTraceListener : TextWriterTraceListener
	{
		// include filtering for trace depending on configuration file.

		private static TraceSwitch _traceSwitch;

		/// <summary>
		/// The prefix is written separately from the text, so a Write followed by a WriteLine on
		/// the same line yields two timestamps.
		/// </summary>
		private void WriteDateTime()
		{
			if ((TraceOutputOptions & TraceOptions.DateTime) != 0)
			{
				DateTime now = DateTime.Now;
				
				// The layout is a four-digit year, two-digit month and day, a dash, then
				// hours:minutes:seconds and milliseconds padded to at least two digits, ending in
				// a space; 5 ms shows as 05 and 250 ms as 250.
				base.Write(string.Format("{0:D4}{1:D2}{2:D2}-{3:D2}:{4:D2}:{5:D2}.{6:D2} ",
					now.Year, now.Month, now.Day,
					now.Hour, now.Minute, now.Second, now.Millisecond));
			}
		}

		/// <summary>
		/// Create a new one...
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="name"></param>
		public CrystalTextWriterTraceListener(string fileName, string name) : base(fileName, name)
		{
			// get trace switch and filter.

			_traceSwitch = new TraceSwitch(name, "Switch in config file");

			// and trim file
			FileInfo fi = new FileInfo(fileName);
			// Files over 1,000,000 bytes are cut to about their last 500,000 bytes; smaller or
			// absent files are left alone.
			if (fi.Exists && fi.Length > 1000000)
			{
				string tempFile = fileName + ".new";
				StreamWriter wr = new StreamWriter(tempFile);
				StreamReader rd = new StreamReader(fileName);
				// Seeking back from the end keeps the newest entries; the seek lands mid-line, so
				// the next ReadLine discards that partial line.
				rd.BaseStream.Seek(-500000, SeekOrigin.End);
				rd.ReadLine();
				while (!rd.EndOfStream)
				{
					wr.WriteLine(rd.ReadLine());
				}
				rd.Close();
				wr.Flush();
				wr.Close();
				// In this order the full log still exists as .save until the trimmed copy has
				// taken its name, and only then is the backup deleted.
				File.Move(fileName, fileName + ".save");
				File.Move(tempFile, fileName);
				File.Delete(fileName + ".save");
			}
		}

		/// <summary>
		/// Pass the data on unfiltered
		/// </summary>
		/// <param name="eventCache"></param>
		/// <param name="source"></param>
		/// <param name="eventType"></param>
		/// <param name="id"></param>
		/// <param name="data"></param>
		public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
		{
			base.TraceData(eventCache, source, eventType, id, data);
		}

		public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
		{
			base.TraceData(eventCache, source, eventType, id, data);
		}

		/// <summary>
		/// Pass the event on unfiltered
		/// </summary>
		/// <param name="eventCache"></param>
		/// <param name="source"></param>
		/// <param name="eventType"></param>
		/// <param name="id"></param>
		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
		{
			base.TraceEvent(eventCache, source, eventType, id);

		}

		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
		{
			base.TraceEvent(eventCache, source, eventType, id, format, args);
		}

		public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
		{
			// Each severity is checked against its switch property, so a switch at Warning passes
			// Critical, Error and Warning but drops Information and Verbose.
			switch (eventType)
			{
				case TraceEventType.Critical:
				case TraceEventType.Error:
					if (_traceSwitch.TraceError)
					{
						base.TraceEvent(eventCache, source, eventType, id, message);
					}
					break;
				case TraceEventType.Warning:
					if (_traceSwitch.TraceWarning)
					{
						base.TraceEvent(eventCache, source, eventType, id, message);
					}
					break;
				case TraceEventType.Verbose:
					if (_traceSwitch.TraceVerbose)
					{
						base.TraceEvent(eventCache, source, eventType, id, message);
					}
					break;
				case TraceEventType.Information:
					if (_traceSwitch.TraceInfo)
					{
						base.TraceEvent(eventCache, source, eventType, id, message);
					}
					break;
				// Activity types such as Start, Stop or Transfer pass whenever the switch level is
				// not Off.
				default:
					if (_traceSwitch.Level != TraceLevel.Off)
					{
						base.TraceEvent(eventCache, source, eventType, id, message);
					}
					break;
			}
		}

		/// <summary>
		/// Write statements, each prefixed with the date and time when that option is set
		/// </summary>
		/// <param name="o"></param>
		public override void Write(object o)
		{
			// Every Write and WriteLine overload follows this pattern: an optional timestamp, then
			// the base call.
			WriteDateTime();
			base.Write(o);
		}

		public override void Write(object o, string category)
		{
			WriteDateTime();
			base.Write(o, category);
		}

		public override void Write(string message)
		{
			WriteDateTime();
			base.Write(message);
		}

		public override void Write(string message, string category)
		{
			WriteDateTime();
			base.Write(message, category);
		}

		public override void WriteLine(object o)
		{
			WriteDateTime();
			base.WriteLine(o);
		}

		public override void WriteLine(object o, string category)
		{
			WriteDateTime();
			base.WriteLine(o, category);
		}

		public override void WriteLine(string message)
		{
			WriteDateTime();
			base.WriteLine(message);
		}

		public override void WriteLine(string message, string category)
		{
			WriteDateTime();
			base.WriteLine(message, category);
		}

	}
}
