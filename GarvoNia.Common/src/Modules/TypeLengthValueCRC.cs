using System;

namespace GarvoNia.Common.Modules
{
    /// <summary>
    /// One record of module flash: Type, Length, the flash index of the next record, Length bytes
    /// of Value, then a CRC32 (seed 0xFFFFFFFF) over everything before it. Field widths come from
    /// the MemoryInfo; numbers are little-endian.
    /// </summary>
    public class TypeLengthValueCRC
    {
        /// <summary>
        /// The data ends before the record does; the caller appends the next block and tries again.
        /// </summary>
        public class NeedMoreDataException : Exception
        {
        }

        /// <summary>
        /// The length field cannot be right (erased flash reads 0xFFFFFFFF), so no record is here.
        /// </summary>
        public class InvalidLengthField : Exception
        {
        }

        public TypeLengthValueCRC(byte[] data, XMODEMComm.XMODEMComm.MemoryInfo memoryInfo)
        {
            int headerSize = memoryInfo.TypeSize + memoryInfo.LengthSize + memoryInfo.IndexSize;
            if (data.Length < headerSize)
            {
                throw new NeedMoreDataException();
            }
            DType = (XMODEMComm.XMODEMComm.DataTypes)ReadField(data, 0, memoryInfo.TypeSize);
            ulong length = ReadField(data, memoryInfo.TypeSize, memoryInfo.LengthSize);
            IndexOfNextTLVCRC = ReadField(data, memoryInfo.TypeSize + memoryInfo.LengthSize, memoryInfo.IndexSize);
            if (length > (ulong)memoryInfo.BlockSize * (ulong)memoryInfo.NumberOfBlocks)
            {
                throw new InvalidLengthField();
            }
            if ((ulong)data.Length < (ulong)headerSize + length + (ulong)memoryInfo.CRCSize)
            {
                throw new NeedMoreDataException();
            }
            Value = new byte[length];
            Buffer.BlockCopy(data, headerSize, Value, 0, (int)length);
            byte[] covered = new byte[headerSize + (int)length];
            Buffer.BlockCopy(data, 0, covered, 0, covered.Length);
            ulong crcInData = ReadField(data, covered.Length, memoryInfo.CRCSize);
            IsValid = crcInData == CRC32.crc32(0xFFFFFFFF, covered);
        }

        private static ulong ReadField(byte[] data, int offset, int size)
        {
            ulong value = 0;
            for (int i = size - 1; i >= 0; i--)
            {
                value = (value << 8) | data[offset + i];
            }
            return value;
        }

        public XMODEMComm.XMODEMComm.DataTypes DType { get; private set; }

        public byte[] Value { get; private set; }

        public bool IsValid { get; private set; }

        public ulong IndexOfNextTLVCRC { get; private set; }
    }
}
