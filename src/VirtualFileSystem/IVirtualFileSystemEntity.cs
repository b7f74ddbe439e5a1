using System;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    /// <summary>
    /// One file of a layer: its virtual path, the source behind it and its content.
    /// </summary>
    public interface IVirtualFileSystemEntity : IDisposable
    {
        string FileName { get; }

        string Path { get; }

        string Source { get; }

        long Size { get; }

        VirtualFileSystemEntityType EntityType { get; }

        byte[] Get();

        void Set(byte[] data);

        void Delete();
    }
}
