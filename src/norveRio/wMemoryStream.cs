using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace norveRio
{
    /// <summary>
    /// Reads a status payload, little-endian: int is four bytes, byte one, and a string is an int
    /// byte count (-1 for null) followed by that many UTF-8 bytes. Each read is false at the end of
    /// the data.
    /// </summary>
    public class wMemoryStream : MemoryStream
    {
        public wMemoryStream(byte[] buffer) : base(buffer, false)
        {
        }

        public bool read(out int value)
        {
            Span<byte> bytes = stackalloc byte[4];
            bool ok = ReadAtLeast(bytes, bytes.Length, false) == bytes.Length;
            value = BinaryPrimitives.ReadInt32LittleEndian(bytes);
            return ok;
        }

        public bool read(out byte value)
        {
            int b = ReadByte();
            value = (byte)Math.Max(b, 0);
            return b >= 0;
        }

        public bool readString(out string? value)
        {
            value = null;

            if (!read(out int length) || length < -1 || length > Length - Position)
            {
                return false;
            }

            if (length == -1)
            {
                return true;
            }

            var bytes = new byte[length];
            ReadExactly(bytes);
            value = Encoding.UTF8.GetString(bytes);
            return true;
        }
    }
}
