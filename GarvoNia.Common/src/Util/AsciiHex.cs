/*
 * Converts between hex text (two characters per byte) and bytes, numbers and strings. Parsing goes
 * through ToBytesBigEndian or ToBytesLittleEndian and hands the resulting array to BitConverter.
 * The first of these reads character pairs from the end of the text and the second from the start.
 * The shared BigEndian flag picks the direction for overloads that take no flag. The AsASCIIHex
 * overloads go the other way, formatting BitConverter bytes as uppercase pairs, and the numeric
 * parsers catch any exception, log it through Trace and return zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace GarvoNia.Common.Util
{
    public static class AsciiHex
    {
        #region Member Vars and some core functions ======================================================
        internal static bool BigEndian = true;  // "Byte order describes whether the most-significant byte comes before the least-significant byte
                                                //    in a multi-byte value such as a 32-bit integer". Yes I just stole that from wikipedia!

        public static byte[] ToBytesBigEndian(this string val)
        {
            // Pairs are read from the last two characters backwards, so "0A0B" yields {0x0B,
            // 0x0A}; the array holds Length / 2 bytes, so for odd text such as "ABC" the first
            // character is left over and only "BC" is parsed.
            byte[] result = new byte[val.Length / 2];

            for (int index = (val.Length - 2), result_Index = 0;
                (index >= 0) && result_Index < result.Length;
                index -= 2, result_Index++)
            {
                result[result_Index] = Convert.ToByte(val.Substring(index, 2), 16);
            }
            return result;
        }

        public static byte[] ToBytesLittleEndian(string val)
        {
            // Pairs are read in text order, so "0A0B" yields {0x0A, 0x0B}; a trailing odd
            // character is ignored because the loop stops once Length / 2 bytes are filled.
            byte[] result = new byte[val.Length / 2];

            for (int index = 0, result_Index = 0;
                (index < val.Length) && result_Index < result.Length;
                index += 2, result_Index++)
            {
                result[result_Index] = Convert.ToByte(val.Substring(index, 2), 16);
            }
            return result;
        }

        static byte[] ToBytes(string val) { return BigEndian ? ToBytesBigEndian(val) : ToBytesLittleEndian(val); }

        #endregion ========================================================================================

        public static double ToDouble(string val) { return ToDouble(val, BigEndian); }
        public static double ToDouble(string val, bool bBigEndian)
        {
            double result = 0.0;
            try
            {
                result = bBigEndian ? BitConverter.ToDouble(ToBytesBigEndian(val.Trim()), 0)
                                    : BitConverter.ToDouble(ToBytesLittleEndian(val.Trim()), 0);
            }
            catch (Exception ex) { Trace.TraceError(ex.Message); }
            return result;
        }

        public static float ToFloat(string val, bool bBigEndian)
        {
            float result = 0.0f;
            try
            {
                result = bBigEndian ? BitConverter.ToSingle(ToBytesBigEndian(val.Trim()), 0)
                                    : BitConverter.ToSingle(ToBytesLittleEndian(val.Trim()), 0);
            }
            catch (Exception ex) { Trace.TraceError(ex.Message); }
            return result;
        }

        public static float ToFloat(string val) { return ToFloat(val, BigEndian); }

        public static byte ToByte(string val)
        {
            byte result = 0;
            // Only the first two characters are parsed and the rest of the text is ignored.
            try { result = Convert.ToByte(val.Substring(0, 2), 16); }
            catch (Exception ex) { Trace.TraceError(ex.Message); }
            return result;
        }

        public static uint ToUInt32(string val)
        {
            uint result = 0;
            try
            {
                // Short input is padded by appending zero bytes up to four, so with BigEndian set
                // "0A0B" becomes {0x0B, 0x0A, 0, 0}, which reads as 0x0A0B on a little-endian
                // machine; BitConverter reads only the first four bytes of longer input.
                List<byte> list = ToBytes(val.Trim()).ToList();
                while (list.Count < 4) { list.Add(0); }
                result = BitConverter.ToUInt32(list.ToArray(), 0);
            }
            catch (Exception ex) { Trace.TraceError(ex.Message); }
            return result;
        }

        public static int ToInt32(string val)
        {
            int result = 0;
            try
            {
                // Same padding as ToUInt32, so a short value is not sign-extended: on a
                // little-endian machine "FF" gives 255, not -1.
                List<byte> list = ToBytes(val.Trim()).ToList();
                while (list.Count < 4) { list.Add(0); }
                result = BitConverter.ToInt32(list.ToArray(), 0);
            }
            catch (Exception ex) { Trace.TraceError(ex.Message); }
            return result;
        }

        public static UInt16 ToUInt16(string val)
        {
            UInt16 result = 0;
            try
            {
                // Pads to two bytes the same way, so a single pair such as "7F" gives 0x007F on a
                // little-endian machine.
                List<byte> list = ToBytes(val.Trim()).ToList();
                while (list.Count < 2) { list.Add(0); }
                result = BitConverter.ToUInt16(list.ToArray(), 0);
            }
            catch (Exception ex) { Trace.TraceError(ex.Message); }
            return result;
        }

        /// <summary>
        /// Converts a Hex value (as an ASCII string) into an actual ASCII string
        /// </summary>
        /// <param name="asciiHEXChars">ASCII chars based on hex</param>
        /// <returns></returns>
        public static string ToString(string asciiHEXChars)
        {
            string result = String.Empty;
            // Each pair becomes one character by its code, and the first 00 pair ends the text, so
            // "41420043" gives "AB" before trimming; an odd length makes the last Substring throw,
            // and nothing here catches it.
            for (int ii = 0; ii < asciiHEXChars.Length; ii += 2)
            {
                byte val = Convert.ToByte(asciiHEXChars.Substring(ii, 2), 16);
                if (val == 0x00) { break; }
                result += Convert.ToChar(val).ToString();
            }
            return result.Trim();
        }

        public static string AsASCIIHex(byte value)
        {
            string result = String.Empty;
            result = value.ToString("X2");
            return result;
        }

        public static string AsASCIIHex(byte[] bytes)
        {
            // Defaults to array order.
            return AsASCIIHex(bytes, false);
        }

        /// <summary>
        /// With bigEndian the bytes are written last to first, the inverse of ToBytesBigEndian:
        /// {0x0B, 0x0A} gives "0A0B"; without it they keep array order.
        /// </summary>
        public static string AsASCIIHex(byte[] bytes, bool bigEndian)
        {
            string result = string.Empty;
            if (bigEndian)
            {
                for (int ii = bytes.Length - 1; ii >= 0; ii--)
                { result += bytes[ii].ToString("X2"); }
            }
            else
            {
                for (int ii = 0; ii < bytes.Length; ii++)
                { result += bytes[ii].ToString("X2"); }
            }
            return result;
        }

        public static string AsASCIIHex(byte value, bool bigEndian)
        {
            return AsASCIIHex(value);
        }

        public static string AsASCIIHex(short value, bool bigEndian)
        {
            // BitConverter gives bytes in machine order and bigEndian reverses them, so on a
            // little-endian machine 0x0102 gives "0102" with the flag and "0201" without.
            return AsASCIIHex(BitConverter.GetBytes(value), bigEndian);
        }

        public static string AsASCIIHex(int value, bool bigEndian)
        {
            return AsASCIIHex(BitConverter.GetBytes(value), bigEndian);
        }

        public static string AsASCIIHex(UInt32 value, bool bigEndian)
        {
            return AsASCIIHex(BitConverter.GetBytes(value), bigEndian);
        }

        public static string AsASCIIHex(this float value, bool bigEndian)
        {
            return AsASCIIHex(BitConverter.GetBytes(value), bigEndian);
        }

        public static string AsASCIIHex(double value, bool bigEndian)
        {
            return AsASCIIHex(BitConverter.GetBytes(value), bigEndian);
        }

        /// <summary>
        /// Emits exactly maxLength byte pairs: characters past maxLength are dropped and a shorter
        /// string is padded with "00", so ("AB", 4) gives "41420000", which ToString(string) reads
        /// back as "AB"; Convert.ToByte throws on a character above 0xFF.
        /// </summary>
        public static string AsASCIIHex(string val, byte maxLength)
        {
            string result = string.Empty;
            for (byte ii = 0; ii < maxLength; ii++)
            {
                if (ii < val.Length) { result += Convert.ToByte(val[ii]).ToString("X2"); }
                else { result += "00"; }
            }
            return result;
        }

        /// <summary>
        /// Writes bytes in BitConverter's machine order with no flag, so on a little-endian machine
        /// 0x0102 gives "0201".
        /// </summary>
        public static string ToString(Int16 val)
        {
            string result = string.Empty;
            foreach (byte item in BitConverter.GetBytes(val))
                result += item.ToString("X2");
            return result;
        }

        public static string ToString(Int32 val)
        {
            string result = string.Empty;
            foreach (byte item in BitConverter.GetBytes(val))
                result += item.ToString("X2");
            return result;

        }

        /// <summary>
        /// Reads pairs in text order regardless of the BigEndian flag.
        /// </summary>
        internal static byte[] ToByteArray(string strASCIIHexBytes) { return ToBytesLittleEndian(strASCIIHexBytes); }

        /// <summary>
        /// Accepts 0-9 by code 0x30 to 0x39, and A-F in either case by upper-casing before
        /// comparing with 0x41 to 0x46.
        /// </summary>
        public static bool IsHexChar(char ch) 
        { return ((ch >= (char)0x30) && (ch <= (char)0x39)) || ((char.ToUpper(ch) >= (char)0x41) && char.ToUpper(ch) <= (char)0x46); }

        /// <summary>
        /// Empty or odd-length text is rejected before any character is checked, and the scan stops
        /// at the first non-hex character; a null argument throws on Length.
        /// </summary>
        public static bool IsValid(string strASCIIHex)
        {
            bool ret = false;
            if(strASCIIHex.Length > 0 && strASCIIHex.Length % 2 == 0)
            {
                ret = true;
                foreach(char c in strASCIIHex)
                {
                    if(!IsHexChar(c)) { ret = false; break; }
                }
            }
            return ret;
        }
    }
}
