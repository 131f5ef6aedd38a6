using System;
using System.Buffers.Binary;

namespace RenvaBex
{
    /// <summary>
    /// Converts numbers to and from the little-endian bytes that APEv2 tags store them as,
    /// whatever the byte order of the machine.
    /// </summary>
    public static class ByteConverter
    {
        public static int ToInt(byte[] bytes, int index)
        {
            return BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(index));
        }

        public static byte[] GetBytes(uint value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
            return bytes;
        }
    }
}
