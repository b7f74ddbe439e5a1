/*
 * Treats the source file itself as one packed file. Get and Set ignore filePath and unpack or pack
 * the whole file through SinglePackage. Delete removes the source file, and GetSize unpacks it to
 * return the unpacked length, or int.MinValue when unpacking yields null. Dispose has nothing to
 * release.
 */
using System;
using System.IO;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    public class SinglePackedFileProcessor : IVirtualFileSystemProcessor, IDisposable
    {
        private readonly ISinglePackage _singlePackageHandler;

        public SinglePackedFileProcessor()
        {
            _singlePackageHandler = new SinglePackage();
        }

        public byte[] Get(string source, string filePath)
        {
            return _singlePackageHandler.ReadFile(source);
        }

        public void Set(string source, string filePath, byte[] data)
        {
            _singlePackageHandler.WriteFile(source, data);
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
            var data = Get(source, filePath);
            return data?.Length ?? int.MinValue;
        }
    }
}
