/*
 * Reads and writes the file at source directly on disk, ignoring filePath. Get reads the whole
 * file while letting others read and write it, and Set overwrites it. Delete removes it when
 * present. GetSize takes the length from the file's metadata without reading it, or returns
 * int.MinValue when the file is absent.
 */
using System;
using System.IO;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    public class UnderlyingFileSystemProcessor : IVirtualFileSystemProcessor, IDisposable
    {
        public byte[] Get(string source, string filePath)
        {
            using (var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                return buffer;
            }
        }

        public void Set(string source, string filePath, byte[] data)
        {
            var directoryName = Path.GetDirectoryName(source);
            // A bare file name has an empty directory name, so no directory is created and the
            // file is written relative to the current directory.
            if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
            File.WriteAllBytes(source, data);
        }

        public void Dispose()
        {
        }

        public void Delete(string source, string filePath)
        {
            if (File.Exists(source))
                File.Delete(source);
        }

        public long GetSize(string source, string filePath)
        {
            if (File.Exists(source))
            {
                var fileInfo = new FileInfo(source);
                return fileInfo.Length;
            }

            return int.MinValue;
        }
    }
}
