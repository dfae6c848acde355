namespace GarvoNia.Common.Util
{
    public class CRC16
    {

        /// <summary>
        /// Works through the block bit by bit with the polynomial bytes 0x80/0x05, starting from
        /// 0xFFFF. The caller must keep start+length within the block, or an
        /// IndexOutOfRangeException is thrown.
        /// </summary>
        public static void CRC16Block(byte[] block, int start, int length, out byte crcLo, out byte crcHi)
        {
            crcLo = 0xFF;
            crcHi = 0xFF;
            byte t1;
            byte t2;
            byte blockByte;
            for (int ii = start; ii < start + length; ii++)
            {
                blockByte = block[ii];
                for (byte jj = 8; jj > 0; jj--)
                {
                    t1 = (byte)(blockByte & 0x80);      // Save incoming bit
                    blockByte = (byte)(blockByte << 1); // Roll next bit in (behind)

                    t2 = (byte)(crcLo & 0x80);          // Save MSB before rotation
                    crcLo = (byte)(crcLo << 1);         // Rotate CRC
                    if (t1 != 0) crcLo++;               // Move incomimg to LSB
                    t1 = t2;                            // Old MSB to incoming
                    t2 = (byte)(crcHi & 0x80);          // Save MSB before rotation
                    crcHi = (byte)(crcHi << 1);         // Rotate out old MSB, in
                    if (t1 != 0) crcHi++;               //  old LSB

                    if (t2 != 0)                        // Perform CRC
                    {
                        crcHi = (byte)(crcHi ^ 0x80);
                        crcLo = (byte)(crcLo ^ 0x05);
                    }
                }
            }
            // Feeds in 16 zero bits so the last data bits are fully reduced before the value is
            // returned. The result must match what the device computes, so this step cannot be
            // removed.
            for (byte jj = 16; jj > 0; jj--)
            {
                t2 = (byte)(crcLo & 0x80);          // Save MSB before rotation
                crcLo = (byte)(crcLo << 1);         // Rotate CRC
                t1 = (byte)(crcHi & 0x80);          // Save MSB before rotation
                crcHi = (byte)(crcHi << 1);         // Rotate out old MSB, in
                if (t2 != 0) crcHi++;               //  old LSB
                if (t1 != 0)                        // Perform CRC
                {
                    crcHi = (byte)(crcHi ^ 0x80);
                    crcLo = (byte)(crcLo ^ 0x05);
                }
            }
        }
    }

}
