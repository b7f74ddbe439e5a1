/*
 * One table-of-contents entry: its normalized lowercase path, size, on-disk chunk, and the bytes
 * pending a flush while dirty.
 */
namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    public class PackageFile
    {
        public string Filename { get; set; }
        public uint Size { get; set; }
        public PackageChunk Chunk { get; set; }
        public bool IsDirty { get; set; }
        public byte[] TemporaryContent { get; set; }
    }
}
