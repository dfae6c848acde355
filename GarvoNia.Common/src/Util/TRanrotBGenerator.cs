/*
 * Lagged pseudo-random generator. A 17-word buffer is seeded by a linear congruential step. Each
 * call adds rotated copies of two entries 10 places apart, writes the sum back and maps it to a
 * double in [0, 1).
 */
using System;
using System.Runtime.InteropServices;

namespace GarvoNia.Common.Util
{
	public class TRanrotBGenerator
	{
		const int KK = 17;
		const int JJ = 10;
		const int R1 = 13;
		const int R2 = 9;

		protected int p1;
		protected int p2;
		
		private UInt32[] randbuffer = new UInt32[KK];
		private UInt32[] randbufcopy = new UInt32[KK*2];

		public TRanrotBGenerator(UInt32 seed)
		{
			RandomInit(seed);
		}

		private void RandomInit(UInt32 seed)
		{
			UInt32 randomseed = seed;
			for (int i = 0; i < KK; i++)
			{
				randomseed = randomseed * 2891336453 + 1;
				randbuffer[i] = randomseed;
			}

			p1 = 0;
			p2 = JJ;

			Array.Copy(randbuffer, randbufcopy, KK);
			Array.Copy(randbuffer, 0, randbufcopy, KK, KK);

			// The first nine outputs are discarded to mix the seeded buffer.
			for (int i = 0; i < R2; i++)
				Random();
		}

		private UInt32 _lrotl(UInt32 x, int r)
		{
			//_lrotl rotates x r bits to the left
			return (x << r) | (x >> (Marshal.SizeOf(x) * 8 - r));
		}


		public double Random()
		{
			UInt32 x = randbuffer[p1] = _lrotl(randbuffer[p2], R1) + _lrotl(randbuffer[p1], R2);

			if (--p1 < 0) 
				p1 = KK - 1;
			
			if (--p2 < 0)
				p2 = KK - 1;
			
			byte[] buf = new byte[8];
			
			// The 32 bits fill the top of the mantissa under exponent 0x3FF, giving a double in
			// [1, 2) before 1.0 is subtracted. This assumes little-endian byte order.
			UInt32 lowerPart = (x << 20);
			UInt32 upperPart = (x >> 12) | 0x3FF00000;

			byte[] workItem = System.BitConverter.GetBytes(lowerPart);
			byte[] resultItem = System.BitConverter.GetBytes(upperPart);

			Array.Copy(workItem, buf, 4);
			Array.Copy(resultItem, 0, buf, 4, 4);
			
			return BitConverter.ToDouble(buf, 0) - 1.0;
		}
	}
}
