/*
 * Converts between IEEE single floats and a four-byte layout. That layout has the exponent in the
 * top byte, the sign in bit 23 and the 23-bit mantissa below, stored most significant byte first.
 */
using System;
using System.Linq;

namespace GarvoNia.Common.Util
{
	/// <summary>
	/// Summary description for PICFloat.
	/// </summary>
	public class PICFloat
	{
		/// <summary>
		/// E.g. 1.0f is 0x3F800000: the exponent 0x7F moves up one bit and the sign is zero, giving
		/// bytes 7F 00 00 00. The reversal assumes a little-endian host.
		/// </summary>
		public static byte[] GetBytes(float value)
		{
			uint val = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);

			//S' = S
			uint res1 = (val & 0x80000000) >> 8;
						
			uint res2 = (val << 1) & 0xFF000000;
			
			uint res3 = (val & 0x7FFFFF);

			return Enumerable.Reverse(BitConverter.GetBytes(res1 | res2 | res3)).ToArray();
		}

		public static float GetIEEEFloat(byte[] picBytes)
		{
			byte[] revbuff = new byte[picBytes.Length];
			
			for (int i = 0; i < picBytes.Length; i++)
			{
				revbuff[i] = picBytes[picBytes.Length-1-i];
			}

			uint picFloat = BitConverter.ToUInt32(revbuff, 0);
			//S = S'
			uint res1 = picFloat & 0x800000;
			res1 <<= 8;

			uint res2 = (picFloat >> 1) & 0x7F800000;
			// A zero exponent yields 0, dropping sign and mantissa.
			if (res2 == 0)
				picFloat = 0;
			else
			{
				uint res3 = picFloat & 0x7FFFFF;

				picFloat = res1 | res2 | res3;
			}
			
			return BitConverter.ToSingle(BitConverter.GetBytes(picFloat), 0);
		}

		public static string AsASCIIHex(float value)
		{
			byte[] res = GetBytes(value);
			return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", res[0], res[1], res[2], res[3]);
		}

	}
}
