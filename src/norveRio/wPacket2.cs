using System;
using System.Buffers.Binary;
using System.IO;

namespace norveRio
{
    /// <summary>
    /// A packet of the relay protocol, little-endian: [sign bytes][version byte][id byte] then the
    /// fields in order. bool is one byte (0 or 1), ushort and uint their size, and a byte array is
    /// a uint length followed by that many bytes.
    /// </summary>
    public class wPacket2 : IDisposable
    {
        private readonly MemoryStream stream;

        public byte id { get; }

        public wPacket2(byte[] sign, byte version, byte id)
        {
            stream = new MemoryStream();
            stream.Write(sign);
            stream.WriteByte(version);
            stream.WriteByte(id);
            this.id = id;
        }

        private wPacket2(MemoryStream stream, byte id)
        {
            this.stream = stream;
            this.id = id;
        }

        /// <summary>
        /// False when the bytes are shorter than the header or do not start with sign. The version
        /// byte is not checked.
        /// </summary>
        public static bool createFromBytes(out wPacket2? packet, byte[] sign, byte[] bytes, int offset, int count)
        {
            packet = null;

            if (count < sign.Length + 2 || !bytes.AsSpan(offset, sign.Length).SequenceEqual(sign))
            {
                return false;
            }

            var stream = new MemoryStream(bytes, offset, count, false);
            stream.Position = sign.Length + 2;
            packet = new wPacket2(stream, bytes[offset + sign.Length + 1]);
            return true;
        }

        public void Dispose()
        {
            stream.Dispose();
        }

        /// <summary>
        /// The whole packet written so far, header included.
        /// </summary>
        public ArraySegment<byte> getSpan()
        {
            return new ArraySegment<byte>(stream.GetBuffer(), 0, (int)stream.Length);
        }

        public void write(bool value)
        {
            stream.WriteByte(value ? (byte)1 : (byte)0);
        }

        public void write(uint value)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
            stream.Write(bytes);
        }

        public void writeBytes(byte[] value)
        {
            write((uint)value.Length);
            stream.Write(value);
        }

        public bool read(out bool value)
        {
            bool ok = read(out byte b);
            value = b != 0;
            return ok;
        }

        public bool read(out byte value)
        {
            int b = stream.ReadByte();
            value = (byte)Math.Max(b, 0);
            return b >= 0;
        }

        public bool read(out ushort value)
        {
            Span<byte> bytes = stackalloc byte[2];
            bool ok = readExactly(bytes);
            value = BinaryPrimitives.ReadUInt16LittleEndian(bytes);
            return ok;
        }

        public bool read(out uint value)
        {
            Span<byte> bytes = stackalloc byte[4];
            bool ok = readExactly(bytes);
            value = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
            return ok;
        }

        /// <summary>
        /// False when the length passes maxLength or the data ends before the bytes do.
        /// </summary>
        public bool readBytes(out byte[]? value, uint maxLength = uint.MaxValue)
        {
            value = null;

            if (!read(out uint length) || length > maxLength || length > stream.Length - stream.Position)
            {
                return false;
            }

            value = new byte[length];
            return readExactly(value);
        }

        private bool readExactly(Span<byte> bytes)
        {
            return stream.ReadAtLeast(bytes, bytes.Length, false) == bytes.Length;
        }
    }
}
