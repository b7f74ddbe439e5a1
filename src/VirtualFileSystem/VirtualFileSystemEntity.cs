using System;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    public class VirtualFileSystemEntity : IVirtualFileSystemEntity, IDisposable
    {
        public string FileName { get; set; }

        public string Path { get; set; }

        public string Source { get; protected set; }

        public IVirtualFileSystemProcessor Processor { get; private set; }

        /// <summary>
        /// int.MinValue when there is no processor, after Dispose for example.
        /// </summary>
        public long Size => Processor?.GetSize(Source, Path) ?? int.MinValue;



        public VirtualFileSystemEntityType EntityType { get; set; }

        public VirtualFileSystemEntity(string fileName, string source, IVirtualFileSystemProcessor processor)
        {
            FileName = fileName;
            Source = source;
            Processor = processor;
        }

        public byte[] Get()
        {
            return Processor.Get(Source, Path);
        }

        public void Set(byte[] data)
        {
            Processor.Set(Source, Path, data);
        }

        // ReSharper disable once MemberCanBePrivate.Global
        public void Dispose()
        {
            // The processor is shared through Processor, so its state ends here; later calls throw
            // because Processor is null, but a second Dispose does nothing.
            Processor?.Dispose();
            Processor = null;
        }

        public void Delete()
        {
            Processor.Delete(Source, Path);
        }
    }
}
