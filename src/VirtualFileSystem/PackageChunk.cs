/*
 * Reads and writes one table-of-contents record. A record is five 32-bit unsigned fields in the
 * machine's byte order, then the entry name in code page 1252 followed by one terminating byte.
 * The reading constructor fills every field from the stream at a given position. Write lays out a
 * record from the current fields and returns where the next one begins.
 */
using System;
using System.IO;
using System.Text;
using uneX.Hurricane.Extensions;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    public class PackageChunk
    {
        public uint PackageChunkSize { get; set; }

        public uint Offset { get; set; }

        public uint CompressedSize { get; set; }

        public uint DataSize { get; set; }

        public uint CharCount { get; set; }

        public string Name { get; set; }

        public uint ChunkLenght { get; set; }

        /// <summary>
        /// Used for entries created in memory, whose fields the caller sets.
        /// </summary>
        public PackageChunk()
        {
        }

        public PackageChunk(Stream stream, int startPosition)
        {
            var buffer = ReadStream(stream, startPosition, 20);

            PackageChunkSize = BitConverter.ToUInt32(buffer, 0);
            Offset = BitConverter.ToUInt32(buffer, 4);
            CompressedSize = BitConverter.ToUInt32(buffer, 8);
            DataSize = BitConverter.ToUInt32(buffer, 12);
            CharCount = BitConverter.ToUInt32(buffer, 16);
            // CharCount counts the terminator. A record for "a.txt" has CharCount 6, its name is
            // decoded from 5 bytes, and ChunkLenght is 26.
            buffer = ReadStream(stream, startPosition + 20, (int)CharCount);

            Name = Encoding.GetEncoding(1252).GetString(buffer, 0, (int)CharCount - 1);

            ChunkLenght = 20 + CharCount;
        }

        private byte[] ReadStream(Stream fileStream, int startIndex, int lenght)
        {
            var buffer = new byte[lenght];
            fileStream.Position = startIndex;
            fileStream.Read(buffer, 0, lenght);
            return buffer;
        }

        /// <summary>
        /// The size field comes first on disk but is known only after the name is encoded. So four
        /// bytes are skipped here and filled in at the end.
        /// </summary>
        public int Write(Stream stream, int position)
        {
            var m_position = position;
            position += 4;

            position += WriteStream(stream, position, Offset);
            position += WriteStream(stream, position, CompressedSize);
            position += WriteStream(stream, position, DataSize);
            position += WriteStream(stream, position, CharCount);


            var name = Encoding.GetEncoding(1252).GetBytes(Name);

            // The buffer grows by one byte for the terminator. CharCount is not changed here, so
            // it must already be the name length plus one.
            name = name.Resize(name.Length + 1);

            stream.Position = position;
            stream.Write(name, 0, name.Length);

            position += name.Length;

            // For "a.txt" this is 26, and the returned position is the start plus 26.
            PackageChunkSize = (uint)(20 + name.Length);

            WriteStream(stream, m_position, PackageChunkSize);

            return position;
        }

        /// <summary>
        /// Uses the same encoding as the package writer: the BitConverter bytes of the boxed value,
        /// or none for an unlisted type.
        /// </summary>
        private int WriteStream(Stream stream, int position, object data)
        {
            var buffer = new byte[0];
            if (data is bool) buffer = BitConverter.GetBytes((bool)data);
            if (data is char) buffer = BitConverter.GetBytes((char)data);
            if (data is double) buffer = BitConverter.GetBytes((double)data);
            if (data is float) buffer = BitConverter.GetBytes((float)data);
            if (data is int) buffer = BitConverter.GetBytes((int)data);
            if (data is short) buffer = BitConverter.GetBytes((short)data);
            if (data is long) buffer = BitConverter.GetBytes((long)data);
            if (data is uint) buffer = BitConverter.GetBytes((uint)data);
            if (data is ushort) buffer = BitConverter.GetBytes((ushort)data);
            if (data is ulong) buffer = BitConverter.GetBytes((ulong)data);

            stream.Position = position;
            stream.Write(buffer, 0, buffer.Length);

            return buffer.Length;
        }

    }
}
