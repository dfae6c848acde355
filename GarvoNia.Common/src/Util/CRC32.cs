namespace GarvoNia.Common
{
    /// <summary>
    /// CRC-32 (reflected polynomial 0xEDB88320) that carries on from a running value: the caller
    /// seeds it (0xFFFFFFFF) and can feed the data in pieces; no final inversion is applied.
    /// </summary>
    public static class CRC32
    {
        private static readonly uint[] s_table = MakeTable();

        private static uint[] MakeTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = ((c & 1) != 0) ? (0xEDB88320u ^ (c >> 1)) : (c >> 1);
                }
                table[n] = c;
            }
            return table;
        }

        public static uint crc32(uint crc, byte[] data)
        {
            foreach (byte b in data)
            {
                crc = s_table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }
    }
}
