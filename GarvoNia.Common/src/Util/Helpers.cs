using System;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text; 
using System.Runtime.Serialization.Formatters.Binary;

using System.Reflection;

using GarvoNia.Common.Communication;

// NLog
using NLog;

namespace GarvoNia.Common.Util
{
	/// <summary>
	/// General Helper Functions
	/// </summary>
	public class Helpers
	{
		/// <summary> Forces a compiler break point for debug builds </summary>
		[System.Diagnostics.Conditional( "DEBUG" )]
		public static void Break()
		{
		}
        /// <summary>
        /// Inserted where CompactPath cuts directory text out.
        /// </summary>
        private static readonly string EllipsisChars = "...";

        /// <summary>
        /// Leading Zero Short Date format
        /// </summary>
        public static string LeadingZeroShortDateFormat()
        {
            string result = String.Empty;

            // The pattern is split on the culture's own separator, and lone M or d parts are
            // doubled: "M/d/yyyy" gives "MM/dd/yyyy". Other parts are kept as they are.
            string[] dateParts = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.Split(new string[] { System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.DateSeparator }, StringSplitOptions.None);

            for ( int ix = 0; ix < dateParts.Length; ++ix )
            {
                // add leading zero, if it doesn't already exist
                if ( dateParts[ix].Length == 1 )
                    if ( dateParts[ix] == "M" || dateParts[ix] == "d" )
                        dateParts[ix] = dateParts[ix] + dateParts[ix];
                // add separator, if need
                if ( result.Length > 0 )
                    result += System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.DateSeparator;
                // add part
                result += dateParts[ix];
            }

            return result;
        }

        public static DateTime RetrieveLinkerTimestamp()
        {
            // GetCallingAssembly here yields the assembly of the method that called this overload,
            // not this helper's own.
            return RetrieveLinkerTimestamp(System.Reflection.Assembly.GetCallingAssembly());
        }

        public static DateTime RetrieveLinkerTimestamp( Assembly assembly )
        {
            string filePath = assembly.Location;
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;
            byte[] b = new byte[2048];
            Stream s = null;

            try
            {
                s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                s.Read(b, 0, 2048);
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                }
            }

            // Offset 60 of the DOS header holds the file offset of the PE signature. The linker
            // time stamp sits 8 bytes after it (4-byte signature, 2-byte machine, 2-byte section
            // count) as seconds since 1970 UTC. The header must lie within the 2048 bytes read
            // above.
            int i = BitConverter.ToInt32(b, c_PeHeaderOffset);
            int secondsSince1970 = BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
            // The UTC stamp is shifted by the Hours component of the local UTC offset; the result
            // keeps Kind Unspecified.
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
            dt = dt.AddSeconds( secondsSince1970 );
            dt = dt.AddHours( TimeZone.CurrentTimeZone.GetUtcOffset(dt).Hours );

            return dt;
        }

        public static string BuildAssemblyVersionInfo(Assembly assembly, bool convertFilePrivatePartToLetter)
        {
            string ret = string.Empty;
            try
            {
                // version
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                char patchLevel = ' ';
                if (convertFilePrivatePartToLetter && fileVersionInfo.FilePrivatePart > 0 && fileVersionInfo.FilePrivatePart < 26)
                {
                    // FilePrivatePart 1 to 25 maps to 'a' to 'y'. Example: 2.1 with private part 3
                    // reads "Version=2.1c". Zero, or 26 and above, drops the letter.
                    patchLevel = Convert.ToChar(Convert.ToChar(fileVersionInfo.FilePrivatePart) - 1 + 'a');
                    ret = String.Format("Version={0}.{1}{2}", fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, patchLevel);
                }
                else if (convertFilePrivatePartToLetter)
                {
                    ret = String.Format("Version={0}.{1}", fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart);
                }
                else
                {
                    ret = String.Format("Version={0}.{1}.{2}", fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FilePrivatePart);
                }

                DateTime linkerTimestamp = RetrieveLinkerTimestamp(assembly);
                string buildDate = linkerTimestamp.ToShortDateString() + " - " + linkerTimestamp.ToShortTimeString();
                // Result format: Version=...;Build=<build part>;BuiltOn=<short date> - <short
                // time>.
                ret += String.Format(";Build={0};BuiltOn={1}", fileVersionInfo.FileBuildPart, buildDate);
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the partial string built so far is returned, possibly
                // empty.
                LogManager.GetCurrentClassLogger().ErrorException(ex.Message, ex);
            }

            return ret;
        }

        /// <summary>
        /// Formats a floating point value as a string for this specific number of significant digits
        /// and maximum number of decimal places.  Strips trailing decimal zeros if flag is set.  
        /// Returns boolean indicating if the formatting failed due to insufficient precision.
        /// </summary>
        public static string FormatSigFigs(double dInVal, int nSigFigs, int nMaxDecPlaces, bool bStripZeros, bool bDisplayErr2, out bool bErr2)
        {
            bErr2 = false;
            string sFormattedVal;
            int nDecPlaces = nSigFigs;
            // Each power of ten up to 10^(nSigFigs-1) that the value reaches uses one significant
            // digit in the integer part. Example: 123.456 with 4 digits passes 1, 10 and 100,
            // leaving 1 decimal place and "123.5". nMaxDecPlaces then caps the count.
            for ( int nExp = 0; nExp < nSigFigs; ++nExp )
                if ( dInVal >= Math.Pow( 10.0, nExp ) )
                    nDecPlaces--;
            nDecPlaces = Math.Min( nMaxDecPlaces, nDecPlaces );

            string sFormat = string.Format("f{0}", nDecPlaces);

            sFormattedVal = dInVal.ToString(sFormat);

            if ( bStripZeros )
            {
                string decimalSeparator = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                // Stripping runs only when a decimal separator is present, so the zeros in "100"
                // stay. Example: "1.500" becomes "1.5" and "2.000" becomes "2".
                if ( sFormattedVal.IndexOf( decimalSeparator ) != -1 )
                    while ( sFormattedVal.Length > 1 && (sFormattedVal.EndsWith( "0" ) ||
                        sFormattedVal.EndsWith( decimalSeparator )) )
                        sFormattedVal = sFormattedVal.Substring( 0, sFormattedVal.Length - 1 );
            }

            // convert back for comparison
            dInVal = Convert.ToDouble(sFormattedVal);
            // check for enough numerical significance
            if ( (nSigFigs > 1) && (dInVal >= Math.Pow( 10.0, nSigFigs )) )
                bErr2 = true;

            // bErr2 is set when the integer part alone needs more than nSigFigs digits. For
            // example, 12345 with 4 digits formats as "12345", which is at least 10^4. Requests
            // for a single digit never set it.
            if ( bErr2 && bDisplayErr2 )
                sFormattedVal = "Err 2";

            return sFormattedVal;
        }

        /// <summary>
        /// Compacts a file path to fit within a given width.
        /// </summary>
        public static string CompactPath(string text, Control ctrl)
        {
            string ret = text;
            try
            {
                using (Graphics g = ctrl.CreateGraphics())
                {
                    Size size = TextRenderer.MeasureText(g, text, ctrl.Font);

                    string pathRoot = Path.GetPathRoot(text);
                    // For a bare root, GetDirectoryName returns null and Substring throws. The
                    // catch below then returns the text unchanged, as it does for any failure.
                    string dirPath = Path.GetDirectoryName(text).Substring(pathRoot.Length);
                    string fileName = Path.GetFileName(text);

                    int removedChars = 0;
                    int charsToRemove = dirPath.Length;
                    string retPath = "";

                    // Paths that already fit are returned unchanged.
                    if (size.Width <= ctrl.Width)
                    {
                        retPath = text;
                    }
                    else
                    {
                        // Tries ever longer prefixes of the directory part. The step halves each
                        // pass, rounding up, and a prefix that fits becomes the base for the next
                        // try. Example: a 20-character directory tries adding 10, 5, 3, 2 and 1
                        // characters. Only the prefix is kept, because dirPath.Substring(end) is
                        // always empty.
                        while (charsToRemove > 1)
                        {
                            charsToRemove -= charsToRemove / 2;
                            int start = removedChars + charsToRemove;
                            int end = dirPath.Length;
                            string newDirPath = dirPath.Substring(0, start) + Helpers.EllipsisChars + dirPath.Substring(end);
                            newDirPath = Path.Combine(Path.Combine(pathRoot, newDirPath), fileName);
                            size = TextRenderer.MeasureText(g, newDirPath, ctrl.Font);
                            if (size.Width <= ctrl.Width)
                            {
                                removedChars += charsToRemove;
                                retPath = newDirPath;
                            }
                        }
                        // When no prefix fits, this falls back to root + "..." + file name, then
                        // to "..." + file name alone, which may still be wider than the control.
                        if (removedChars == 0)
                        {
                            if (pathRoot.Length == 0 && dirPath.Length == 0)
                                return fileName;

                            retPath = Path.Combine(Path.Combine(pathRoot, Helpers.EllipsisChars), fileName);
                            size = TextRenderer.MeasureText(g, retPath, ctrl.Font);
                            if (size.Width > ctrl.Width)
                                retPath = Path.Combine(Helpers.EllipsisChars, fileName);
                        }
                    }
                    ret = retPath;
                }
            }
            catch (System.Exception)
            {
            }
            return ret;
        }

        /* from time_t */
        static DateTime DT19700101_UTC = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        static DateTime DT19700101 = new DateTime(1970, 1, 1);

        /// <summary>
        /// Converts time in seconds to local DateTime format.
        /// </summary>
        public static DateTime FromLocalToLocal(int unixTime)
        {
            // The epoch is converted to local time first, then the seconds are added to that local
            // reading. The result has Kind Local.
            return DT19700101_UTC.ToLocalTime() + new TimeSpan(0, 0, unixTime);
        }

        /// <summary>
        /// Converts time in seconds to local DateTime format.
        /// </summary>
        public static DateTime FromLocalToUTC(int unixTime)
        {
            return (DT19700101_UTC.ToLocalTime() + new TimeSpan(0, 0, unixTime)).ToUniversalTime();
        }

        /// <summary>
        /// Converts time in seconds to UTC DateTime format.
        /// </summary>
        public static DateTime FromUTCToLocal(int unixTime)
        {
            return (DT19700101_UTC + new TimeSpan(0, 0, unixTime)).ToLocalTime();
        }

        /// <summary>
        /// Converts time in seconds to UTC DateTime format.
        /// </summary>
        public static DateTime FromUTCToUTC(int unixTime)
        {
            // Seconds are an int, so results span 1901 to 2038.
            return DT19700101_UTC + new TimeSpan(0, 0, unixTime);
        }

        /// <summary>
        /// Converts local DateTime to seconds format.
        /// </summary>
        public static int ToUnixTimeLocal(DateTime dateTime)
        {
            return (int)(dateTime - DT19700101_UTC).TotalSeconds;
        }

        /// <summary>
        /// Converts local DateTime to seconds format.
        /// </summary>
        public static int ToUnixTimeUTC(DateTime dateTime)
        {
            // Subtraction ignores DateTime.Kind, so the input must already hold a UTC clock
            // reading. Fractions of a second are truncated toward zero.
            return (int)(dateTime - DT19700101_UTC).TotalSeconds;
        }

        public static DateTime ToDateTime(int unixTime)
        {
            // This epoch has Kind Unspecified, so the result carries no zone.
            return DT19700101 + new TimeSpan(0, 0, unixTime);
        }

        /// <summary>
        /// Checking keypressevents for only numeric and a few other characters
        /// </summary>
        public static void CheckForNumeric(KeyPressEventArgs e, bool bAllowNegative, bool bAllowSeparater, bool bIntegerOnly)
        {
            System.Globalization.NumberFormatInfo numberFormatInfo = System.Globalization.CultureInfo.CurrentCulture.NumberFormat;
            string decimalSeparator = numberFormatInfo.NumberDecimalSeparator;
            string groupSeparator = numberFormatInfo.NumberGroupSeparator;
            string negativeSign = numberFormatInfo.NegativeSign;
            // Setting Handled suppresses the key. Digits and backspace always pass, separators and
            // the negative sign pass according to the flags, and everything else is blocked. Only
            // single-character culture symbols can match KeyChar.
            string keyInput = e.KeyChar.ToString();
            // if not a number, test for style
            if (!Char.IsDigit( e.KeyChar ))
            {
                // special separator checking
                if (keyInput.Equals(groupSeparator))
                {
                    if (!bAllowSeparater)
                        e.Handled = true;
                }
                else if (keyInput.Equals(decimalSeparator))
                {
                    if (bIntegerOnly)
                        e.Handled = true;
                }
                else if (e.KeyChar != '\b') // allow backspace
                {
                    // special +/- checking
                    if (keyInput.Equals(negativeSign))
                    {
                        if (!bAllowNegative)
                            e.Handled = true;
                    }
                    else
                    {
                        e.Handled = true;
                    }
                }
            }
        }


        public static string SQLFixupForInsert(string TextIn)
        {
            // Doubling single quotes keeps the text inside one quoted literal: it's becomes it''s.
            return (TextIn.Replace("'", "''"));
        }

        /// <summary>
        /// Used to "fix" characters in queries in case character is used in data columns.
        /// </summary>
        public static string SQLFixupForQuery(string TextIn)
        {
            // Doubles single quotes for string literals and wraps % in brackets so it matches
            // literally inside a LIKE pattern. Null input throws.
            return (TextIn.Replace("'", "''").Replace("%", "[%]"));
        }


        /// <summary>
        /// Calculate precision for a value being rounded to a specified resolution.
        /// </summary>
        /// <param name="dResolution">Resolution to round to.</param>
        /// <param name="iStartingPrecision">Initial precision. (ie, max number of decimal places required for desired accuracy)</param>
        /// <returns>Precision.</returns>
        public static int CalculatePrecision(double dResolution, int iStartingPrecision)
        {
            // initialize loop variables
            double dRoundingThresh = 1.0;
            // Example: resolution 0.05 with starting precision 4 gives a threshold of 0.0001. The
            // threshold then rises to 0.001, 0.01 and 0.1 while precision falls to 1; 0.05 is
            // below 0.1, so 2 is returned.
            int iPrecision = iStartingPrecision;

            int count = 0;

            // calc our rounding threshold, dependent upon inital precision
            while (iStartingPrecision > 0)
            {
                count++;
                iStartingPrecision--;
                dRoundingThresh /= 10.0;
                // Rounding at each step removes binary drift from the repeated division.
                // Math.Round accepts at most 15 decimals, so a starting precision above 15 throws
                // here.
                dRoundingThresh = Math.Round(dRoundingThresh, count);
            }

            // decrement precision until we can represent our desires resolution
            // (any data value below rounding thresh will be rounded to zero)
            while ((dResolution > dRoundingThresh) && (dRoundingThresh != 0))
            {
                iPrecision--;
                dRoundingThresh *= 10.0;
                // Math.Round rejects negative digit counts, so a resolution that drives iPrecision
                // below zero throws.
                dRoundingThresh = Math.Round(dRoundingThresh, iPrecision);
            }

            // If desired resolution is very small, add an additional decimal place to 
            // ensure resolution is within rounding threshold
            if (dResolution < dRoundingThresh)
            {
                iPrecision++;
            }
            return iPrecision;

        }

        /// <summary>
        /// Copies the input buffer to the output buffer.
        /// </summary>
        /// <param name="input">Input Buffer</param>
        /// <param name="output">Output Buffer</param>
        public static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[8 * 1024];

            int len;

            // Copies from the input's current position until Read returns 0. Neither stream is
            // rewound, flushed or closed.
            while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, len);
            }
        }

        private const Byte kPOLYNOM_HI = 0x80;
        private const Byte kPOLYNOM_LO = 0x05;
        private const Byte kCRC16SEED_HI = 0xFF;
        private const Byte kCRC16SEED_LO = 0xFF;

        /// <summary>
        /// Calculates CRC16 on byte buffer.
        /// </summary>
        /// <param name="buffer">Buffer to calculate the CRC16 on.</param>
        /// <param name="start">Start index</param>
        /// <param name="length">Length of data to be calculated on.</param>
        /// <param name="crc16">return the calculated CRC16.</param>
        public static void CRC16(byte[] buffer, int start, int length, out UInt16 crc16)
        {
            // The register starts at 0xFFFF, and polynomial 0x8005 is applied whenever a 1 shifts
            // out of the high byte; the two halves are kept as separate bytes.
            byte crcHi = kCRC16SEED_HI;
            byte crcLo = kCRC16SEED_LO;
            bool bit_flag1, bit_flag2;
            // Covers buffer[start] to buffer[start + length - 1]. A length of zero still runs the
            // zero-bit pass below on the seed.
            for (int i = start; i < start + length; i++)
            {
                byte BYTE = buffer[i];
                // Each data bit enters at the bottom of crcLo, most significant bit first. The top
                // bit of crcLo carries into crcHi, and the top bit of crcHi decides the XOR, so
                // these steps must stay in this order.
                for (int b = 0; b < 8; b++)
                {
                    bit_flag1 = ((BYTE & 0x80) != 0);
                    BYTE <<= 1;

                    bit_flag2 = ((crcLo & 0x80) != 0);
                    crcLo <<= 1;
                    if (bit_flag1) ++crcLo;

                    bit_flag1 = bit_flag2;

                    bit_flag2 = ((crcHi & 0x80) != 0);
                    crcHi <<= 1;
                    if (bit_flag1) ++crcHi;

                    bit_flag1 = bit_flag2;

                    if (bit_flag1)
                    {
                        crcHi ^= kPOLYNOM_HI;
                        crcLo ^= kPOLYNOM_LO;
                    }
                }
            }
            // Here we set the last 16 bits to zeroes
            for (int i = 0; i < 16; i++)
            {
                // Feeds 16 zero bits through the register after the data, so the result equals the
                // CRC of the buffer followed by two zero bytes. Dropping this loop changes every
                // checksum.
                bit_flag1 = ((crcLo & 0x80) != 0);
                crcLo <<= 1;
                bit_flag2 = ((crcHi & 0x80) != 0);
                crcHi <<= 1;
                if (bit_flag1) ++crcHi;
                if (bit_flag2)
                {
                    crcHi ^= kPOLYNOM_HI;
                    crcLo ^= kPOLYNOM_LO;
                }
            }
            // High byte first: crcHi 0x12 and crcLo 0x34 give 0x1234.
            crc16 = (UInt16)((crcHi << 8) + crcLo);
        }

        /// <summary>
        /// Creates the proper communication object (comm port or socket) for the specified interface type.
        /// </summary>
        /// <param name="commInterface"> Interface type (Local, Network, etc.) </param>
        /// <param name="commPort"> Port number (COM port for local connections, socket port for network connections) </param>
        /// <returns>Communication object to use for communications.</returns>
        public static CommBase CreateComm(string commInterface, ushort commPort)
        {
            CommBase comm;

            // local? make a comm port
            if (commInterface.Equals("local", StringComparison.InvariantCultureIgnoreCase))
            {
                // allow port setting to support COM port
                if (commPort < 1 || commPort > 255)
                {
                    // Only COM1 to COM255 are accepted. "local" is matched without regard to case;
                    // any other value is treated as a host.
                    throw new NotSupportedException(string.Format("COM{0} not supported", commPort));
                }
                comm = new CommSerial(string.Format("COM{0}", commPort));
            }
            // otherwise, make a socket
            else
            {
                // resolve potential host name (doesn't hurt, SocketConnect already does this)
                System.Net.IPAddress networkAddress;
                // TryParse leaves networkAddress null on failure, and it stays null if the name
                // resolves to no IPv4 address. Dns.GetHostAddresses throws for names it cannot
                // resolve. Only the first IPv4 address is used.
                if (!System.Net.IPAddress.TryParse(commInterface, out networkAddress))
                {
                    // didn't convert, try resolving a host name
                    foreach (System.Net.IPAddress addr in System.Net.Dns.GetHostAddresses(commInterface))
                    {
                        if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            networkAddress = addr;
                            break;
                        }
                    }
                }

                comm = new CommTCP(networkAddress, commPort);
                ((CommTCP)comm).MaskTelnet = true;
                ((CommTCP)comm).Reconnect = true;
                ((CommTCP)comm).ReconnectDelay = new TimeSpan(0, 0, 3);
            }

            return comm;
        }

        /// <summary>
        /// Extract Description field from Enumerator
        /// </summary>
        public static string GetEnumDescription(System.Enum en)
        {
            System.Type type = en.GetType();   //Gets type handle

            // GetMember finds nothing for combined flag values such as "A, B" or for undefined
            // numbers, so those fall back to ToString. Only the first DescriptionAttribute is
            // used.
            MemberInfo[] memInfo = type.GetMember(en.ToString());

            if (null != memInfo && memInfo.Length > 0)
            {
                object[] attrs = memInfo[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true);

                if (null != attrs && attrs.Length > 0)
                    //Pull out the description value
                    return ((System.ComponentModel.DescriptionAttribute)attrs[0]).Description;
            }
            //If we have no description attribute, just return the ToString of the enum
            return en.ToString();
        }


        #region Nested type: MinMaxPoint

        /// <summary>
        /// Given Min and Max values per Point.
        /// </summary>
        /// <remarks>Can be used in generating a graph that contains all data points.</remarks>
        public class MinMaxPoint
        {
            //Note, _min and _max are default. Given values in Update.

            private double _Max = Double.MinValue;
            /// <summary>
            /// These are sentinels: the first Update replaces both, and until then Min is greater
            /// than Max.
            /// </summary>
            private double _Min = Double.MaxValue;


            public double Min
            {
                get { return _Min; }
            }

            public double Max
            {
                get { return _Max; }
            }

            public void Reset()
            {
                _Min = Single.MaxValue;
                _Max = Single.MinValue;
            }

            public void Update(double value)
            {
                Update(value, value);
            }

            public void Update(MinMaxPoint minmax)
            {
                // Merging a newly created point leaves this one unchanged, because its sentinels
                // lose both comparisons.
                Update(minmax._Min, minmax._Max);
            }

            public void Update(double minValue, double maxValue)
            {
                // NaN and infinities are ignored, so a point fed only such values keeps its
                // sentinels.
                if (!(Double.IsNaN(minValue)
                   || double.IsNegativeInfinity(minValue)
                   || double.IsPositiveInfinity(minValue)))
                    _Min = Math.Min(_Min, minValue);

                if (!(Double.IsNaN(maxValue)
                    || double.IsNegativeInfinity(maxValue)
                    || double.IsPositiveInfinity(maxValue)))
                    _Max = Math.Max(_Max, maxValue);
            }
        }

        #endregion


        #region Nested type: Pathing

        /// <summary>
        /// Access Windows API to pull up a UNC path from a mapped path.
        /// </summary>
        public static class Pathing
        {
            [System.Runtime.InteropServices.DllImport( "mpr.dll", EntryPoint = "WNetGetConnection", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true )]
            public static extern int WNetGetConnection(
                [System.Runtime.InteropServices.MarshalAs( System.Runtime.InteropServices.UnmanagedType.LPTStr )
                ] string localName,
                [System.Runtime.InteropServices.MarshalAs( System.Runtime.InteropServices.UnmanagedType.LPTStr )
                ] StringBuilder remoteName,
                ref int length);
            




            public static string GetUNCPath(string originalPath)
            {
                StringBuilder sb = new StringBuilder(512);
                // size is passed in and returned in characters; 512 bounds the remote name
                // accepted.
                int size = sb.Capacity;
                // Only drive-letter paths longer than "X:" are looked up. A non-zero result from
                // WNetGetConnection leaves the path unchanged.
                if (originalPath.Length > 2 && originalPath[1] == ':')
                {
                    char c = originalPath[0];
                    if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                    {
                        int error = WNetGetConnection(originalPath.Substring(0, 2),
                        sb, ref size);
                        if (error == 0)
                        {
                            DirectoryInfo dir = new
                            DirectoryInfo(originalPath);
                            string path =
                            System.IO.Path.GetFullPath(originalPath)
                            .Substring(System.IO.Path.GetPathRoot(originalPath)
                            .Length);
                            // Example: with Z: mapped to \\host\share, "Z:\data\run1.csv" becomes
                            // "\\host\share\data\run1.csv". GetFullPath resolves relative parts
                            // before the root is cut off.
                            return System.IO.Path.Combine(sb.ToString().TrimEnd(),
                            path);
                        }
                    }
                }
                return originalPath;
            }
        }

        #endregion

        #region Nested type: Precision

        /// <summary>
        /// Used to deal with floating point precision issues
        /// </summary>
        public static class Precision
        {
            /// <summary>
            /// Both tolerances are absolute, so for values much larger than 1, AlmostEquals acts as
            /// an exact comparison.
            /// </summary>
            public const float FLOAT_EPSILON = 0.000000059604645f;
            public const double DOUBLE_EPSILON = 0.00000000000000011102230246251565;


            /// <summary>
            /// Checks whether two doubles are equal within the given epsilon.
            /// </summary>
            public static bool AlmostEquals(double a, double b, double epsilon = DOUBLE_EPSILON)
            {
                // Exact equality comes first to cover equal infinities, whose difference is NaN
                // and would fail the tolerance test.
                if (a == b)
                    return true;
                return Math.Abs(a - b) < epsilon;
            }

            /// <summary>
            /// Checks whether two floats are equal within the given epsilon.
            /// </summary>
            public static bool AlmostEquals(float a, float b, float epsilon = FLOAT_EPSILON)
            {
                if (a == b)
                    return true;
                return Math.Abs(a - b) < epsilon;
            }

        }


        #endregion





        /// <summary>
        /// Check if the user has passed parameter is in a group.
        /// </summary>
        /// <param name="groupName">parameter that needs to be checked to see if user is a part of it.</param>
        /// <returns>True if user is a part of it or False if user is not a part of it.</returns>
        public static bool IsUserInGroup(string groupName)
        {
            // get the user groups
            foreach (System.Security.Principal.IdentityReference gr in System.Security.Principal.WindowsIdentity.GetCurrent().Groups)
            {
                System.Security.Principal.IdentityReference translate = gr.Translate(typeof(System.Security.Principal.NTAccount));
                // Translated names carry their domain or machine prefix, so groupName must include
                // it. SIDs that cannot be translated make Translate throw.
                if (groupName.Equals(translate.Value, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }
            return false;
        }


        #region Nested type: SignificantDigits

        /// <summary>
        /// Caclulates the actual value of a floating point number that only has
        /// the specified significant decimal digits.
        /// </summary>
        public static class SignificantDigits
        {
            /// <summary>
            /// Caclulates the actual value of a floating point number that only has
            /// the specified significant decimal digits.
            /// </summary>
            /// <param name="value">The value to limit.</param>
            /// <param name="significantDigits">The number of significant digits (between 1 and 15)</param>
            /// <returns>A value</returns>
            public static double Round(double value, int significantDigits)
            {
                int roundingPosition;
                return RoundSignificantDigits(value, significantDigits, out roundingPosition);
            }

            /// <summary>
            /// Converts a floating point number to its string representation.
            /// It will only include the specified number of significant decimal digits.
            /// </summary>
            /// <param name="value">A floating point number.</param>
            /// <param name="significantDigits">The number of significant digits to use.</param>
            /// <returns>A string displaying only the significant digits of the number.</returns>
            public static string ToString(double value, int significantDigits)
            {
                System.Globalization.NumberFormatInfo fi = System.Globalization.CultureInfo.CurrentCulture.NumberFormat;

                // Non-finite values are answered with the culture's symbols before any rounding.
                if (double.IsNaN(value))
                    return fi.NaNSymbol;

                if (double.IsPositiveInfinity(value))
                    return fi.PositiveInfinitySymbol;

                if (double.IsNegativeInfinity(value))
                    return fi.NegativeInfinitySymbol;



                int roundingPosition;
                double rounded = RoundSignificantDigits(value, significantDigits, out roundingPosition);
                // Rounding can add a digit to the integer part, so the position is recomputed from
                // the rounded value. Example: 9.96 with 2 digits rounds to 10.0 at position 1;
                // recomputed for 10 the position is 0, so "10" is printed rather than "10.0".
                RoundSignificantDigits(rounded, significantDigits, out roundingPosition);
                // Positions beyond 9 either way are shown in E notation with significantDigits - 1
                // decimals.
                if (Math.Abs(roundingPosition) > 9)
                {
                    // too big or too small to be displayed with the 'F' format
                    return string.Format(fi,
                                         "{0:E" + (significantDigits - 1) + "}",
                                         rounded);
                }
                // A position of zero or less leaves no decimals to force, so default formatting is
                // used.
                if (roundingPosition <= 0)
                {
                    return rounded.ToString(fi);
                }
                return string.Format(fi,
                                     "{0:F" + roundingPosition + "}",
                                     rounded);
            }

            private static double RoundSignificantDigits(double value, int significantDigits, out int roundingPosition)
            {
                roundingPosition = 0;

                // Zero is tested first because Log10(0) is negative infinity. Values within
                // DOUBLE_EPSILON of zero count as zero too. This returns before significantDigits
                // is range-checked, and reports position significantDigits - 1 so that zero prints
                // as "0.00" for 3 digits.
                if (Precision.AlmostEquals(value, 0, Precision.DOUBLE_EPSILON))
                {
                    // Handle zero as a special case (couldn't get it to work within the algorithm below)
                    roundingPosition = significantDigits - 1;
                    return 0.0;
                }

                if (double.IsNaN(value))
                    return double.NaN;

                if (double.IsPositiveInfinity(value))
                    return double.PositiveInfinity;

                if (double.IsNegativeInfinity(value))
                    return double.NegativeInfinity;

                if (significantDigits < 1 || significantDigits > 15)
                    throw new ArgumentOutOfRangeException("significantDigits", value,
                                                          "The significantDigits argument must be between 1 and 15.");

                // The resolution in .NET is 15-16 bit decimal digits per float/double,
                // Rounding at e < -15 will not have any effect
                roundingPosition = significantDigits - 1 - (int) Math.Floor(Math.Log10(Math.Abs(value)));

                // Math.Round takes 0 to 15 decimals, so only that range rounds directly. Example:
                // 0.012345 with 2 digits gives position 2 - 1 - (-2) = 3 and rounds to 0.012.
                if (roundingPosition > 0 && roundingPosition < 16)
                {
                    return Math.Round(value, roundingPosition, MidpointRounding.AwayFromZero);
                }
                // Otherwise the value is scaled into the 0.1 to 1 range and rounded there.
                // Example: 1234.5 with 3 digits gives position -1; the scale is 10^4, 0.12345
                // rounds to 0.123, and the result is 1230.
                double scale = Math.Pow(10, Math.Ceiling(Math.Log10(Math.Abs(value))));
                return Math.Round(value / scale, significantDigits, MidpointRounding.AwayFromZero) * scale;
            }
        }

        #endregion

        /// <summary>
        /// Does a deep clone on obj
        /// </summary>
        public static T DeepClone<T>(T obj)
        {
            using (var ms = new MemoryStream())
            {
                // Only the static type T is checked. Every object reachable from obj must also be
                // serializable, or Serialize throws.
                if (!typeof (T).IsSerializable)
                    throw new ArgumentException("The type must be serializable.", "source");

                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(ms, obj);
                ms.Position = 0;

                return (T) formatter.Deserialize(ms);
            }
        }






    }
}
