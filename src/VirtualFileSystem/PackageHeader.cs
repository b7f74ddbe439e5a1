/*
 * The package's first eight bytes, read as two 32-bit integers in the machine's byte order: the
 * magic value, then the number of table-of-contents records.
 */
using System;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    public class PackageHeader
    {
        public int Magic { get; set; }

        public int FileCount { get; set; }

        public PackageHeader()
        {
        }

        public PackageHeader(byte[] buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));

            Magic = BitConverter.ToInt32(buffer, 0);
            FileCount = BitConverter.ToInt32(buffer, 4);
        }
    }
}
