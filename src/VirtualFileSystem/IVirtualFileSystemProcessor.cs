using System;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    /// <summary>
    /// Reads, writes, deletes and measures the content that one source holds for a path.
    /// </summary>
    public interface IVirtualFileSystemProcessor : IDisposable
    {
        byte[] Get(string source, string filePath);

        void Set(string source, string filePath, byte[] data);

        void Delete(string source, string filePath);

        long GetSize(string source, string filePath);
    }
}
