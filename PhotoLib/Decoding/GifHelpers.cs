using System;
using System.IO;

namespace PhotoLib.Decoding
{
    /// <summary>
    /// Byte and data sub-block reading shared by the block readers, and their exceptions.
    /// </summary>
    internal static class GifHelpers
    {
        internal static Exception UnexpectedEndOfStreamException()
        {
            return new EndOfStreamException("Unexpected end of GIF stream");
        }

        internal static Exception UnknownBlockTypeException(int blockId)
        {
            return new InvalidDataException("Unknown GIF block type: 0x" + blockId.ToString("X2"));
        }

        internal static Exception UnknownExtensionTypeException(int extensionLabel)
        {
            return new InvalidDataException("Unknown GIF extension label: 0x" + extensionLabel.ToString("X2"));
        }

        /// <summary>
        /// A count of 0 returns an empty array without reading.
        /// </summary>
        internal static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            int read = 0;
            while (read < count)
            {
                // Read may return fewer bytes than asked, so this loops until count bytes have
                // arrived; a return of 0 means the stream ended.
                int n = stream.Read(bytes, read, count - read);
                if (n <= 0)
                    throw UnexpectedEndOfStreamException();
                read += n;
            }
            return bytes;
        }

        internal static int ReadUInt16(byte[] bytes, int offset)
        {
            // Little-endian: bytes 0x40, 0x01 give 0x0140 = 320.
            return bytes[offset] | bytes[offset + 1] << 8;
        }

        /// <summary>
        /// Reads data sub-blocks up to the zero-length terminator; their data joined, or null when
        /// discard is set.
        /// </summary>
        internal static byte[] ReadDataBlocks(Stream stream, bool discard)
        {
            var data = discard ? null : new MemoryStream();
            int length;
            // Each sub-block starts with a length byte of 1 to 255; a zero length ends the
            // sequence and is consumed here.
            while ((length = ReadBytes(stream, 1)[0]) > 0)
            {
                byte[] block = ReadBytes(stream, length);
                if (data != null)
                    data.Write(block, 0, length);
            }
            return data?.ToArray();
        }
    }
}
