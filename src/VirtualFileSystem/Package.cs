/*
 * Keeps a package archive's table of contents in memory and serves reads and writes against it.
 * The constructor reads an 8-byte header and then a run of variable-length chunk records from the
 * start of the file, and keeps a read-only stream open for later reads. Writes only replace or add
 * entries in memory and mark them dirty. Nothing reaches disk until Flush, which rewrites the
 * whole archive with every entry compressed, or Dispose, which flushes when anything changed. Once
 * disposed, the table is null and the public read, write and delete calls throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using zlib;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    public class Package : IDisposable
    {
        /// <summary>
        /// ReadToc, ReadFileContent and WriteFileContent take this lock, because they move the
        /// position of the one shared stream or change the table. DeleteFile and Flush do not take
        /// it themselves.
        /// </summary>
        private readonly object _padLock = new object();
        private readonly Random _random = new Random(Guid.NewGuid().GetHashCode());

        private readonly string _packageFileName;
        /// <summary>
        /// Keyed by the lowercased entry name as stored, while Filename on each value holds the
        /// normalized form. Dispose sets it to null, and that null is the disposed check the public
        /// methods make.
        /// </summary>
        private Dictionary<string, PackageFile> _tableOfContents;

        /// <summary>
        /// Read-only handle to the package file, opened by ReadToc and reopened after each flush.
        /// It stays null while the file does not yet exist.
        /// </summary>
        private FileStream _fileStream;
        /// <summary>
        /// Stays null for a package whose file did not exist, until the first WriteFileContent
        /// creates one. Flush writes nothing while it is null.
        /// </summary>
        private PackageHeader _packageHeader;
        /// <summary>
        /// Set for the whole of Flush, so a call made meanwhile returns without writing.
        /// </summary>
        private bool _flushInProgress;

        /// <summary>
        /// A missing file is not an error: the table starts empty and the file is created by the
        /// first flush after a write. Null or whitespace names throw before anything is read.
        /// </summary>
        public Package(string packageFileName)
        {
            _tableOfContents = new Dictionary<string, PackageFile>();

            if (string.IsNullOrWhiteSpace(packageFileName))
                throw new ArgumentNullException(nameof(packageFileName));

            _packageFileName = packageFileName;

            ReadToc();
        }

        public bool IsDisposed { get; set; }
        /// <summary>
        /// Builds a new list on each call, so later additions or removals in the table do not show
        /// in a list already taken.
        /// </summary>
        public List<PackageFile> Files => _tableOfContents.Select(x => x.Value).ToList();

        public string PackageFileName => _packageFileName;

        private void ReadToc()
        {
            // Without a file the header stays null, which Flush and WriteFileContent both check.
            if (!File.Exists(_packageFileName))
                return;

            lock (_padLock)
            {
                OpenPackage();

                var headerBytes = ReadStream(_fileStream, 0, 8);
                _packageHeader = new PackageHeader(headerBytes);

                // The records start right after the two 4-byte header fields. Each is 20 fixed
                // bytes plus its name, so a name "a.txt" stored with CharCount 6 moves the pointer
                // from 8 to 34.
                var tocPointer = 8;

                for (var i = 0; i < _packageHeader.FileCount; i++)
                {
                    var chunk = new PackageChunk(_fileStream, tocPointer);

                    // Entries are keyed by the lowercase stored name, the key that reads and writes
                    // look up.
                    var path = VfsHelper.NormalizePath(chunk.Name).ToLower();

                    // A name that repeats, ignoring case, makes Add throw and the constructor
                    // fail.
                    _tableOfContents.Add(chunk.Name.ToLower(), new PackageFile
                    {
                        Filename = path,
                        Size = chunk.DataSize,
                        Chunk = chunk
                    });

                    tocPointer += (int)chunk.ChunkLenght;
                }

                _fileStream.Flush();
            }
        }

        private void OpenPackage()
        {
            // Shares read access only, so other processes can read the package while it is open
            // but cannot write it.
            _fileStream = File.Open(_packageFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Seeks to startIndex and reads into a new buffer of exactly the requested length.
        /// </summary>
        private byte[] ReadStream(Stream fileStream, int startIndex, int lenght)
        {
            var buffer = new byte[lenght];
            fileStream.Position = startIndex;
            fileStream.Read(buffer, 0, lenght);
            return buffer;
        }

        public byte[] ReadFileContent(string fileName)
        {
            if (_tableOfContents == null)
                throw new InvalidOperationException("Instance seems to be disposed.");

            lock (_padLock)
            {
                _fileStream?.Flush();

                PackageFile tocEntry;
                // Names are matched without regard to case. An unknown name returns null rather
                // than throwing.
                if (_tableOfContents.TryGetValue(fileName.ToLower(), out tocEntry))
                {
                    // Content that was written but not yet flushed comes from memory. This also
                    // covers new entries that have no place in the file yet.
                    if (tocEntry.IsDirty)
                        return tocEntry.TemporaryContent;

                    // Equal sizes mean the bytes were stored raw. With both at 100, 100 bytes are
                    // read at Offset; with CompressedSize 40 and DataSize 100, 40 bytes are
                    // inflated.
                    if (tocEntry.Chunk.CompressedSize != tocEntry.Chunk.DataSize)
                        return ExtractContent(_fileStream, tocEntry);

                    return ReadStream(_fileStream, (int)tocEntry.Chunk.Offset, (int)tocEntry.Chunk.DataSize);
                }
            }

            return null;
        }

        /// <summary>
        /// Removes the entry from memory only, without the lock; the archive on disk keeps it until
        /// the next flush. An unknown name is ignored.
        /// </summary>
        public void DeleteFile(string fileName)
        {
            if (_tableOfContents == null)
                throw new InvalidOperationException("Instance seems to be disposed.");

            PackageFile tocEntry;
            if (_tableOfContents.TryGetValue(fileName.ToLower(), out tocEntry))
            {
                _tableOfContents.Remove(fileName.ToLower());
            }
        }

        public void WriteFileContent(string fileName, byte[] data)
        {
            if (_tableOfContents == null)
                throw new InvalidOperationException("Instance seems to be disposed.");

            // Creates the header for a package that did not exist on disk, so the later count
            // assignment and Flush have one to use.
            EnsurePackageHeaderInstance();

            lock (_padLock)
            {
                _fileStream?.Flush();

                PackageFile tocEntry;
                // An existing entry keeps its chunk and its new bytes wait in memory. Offset and
                // CompressedSize still describe the old bytes on disk until the flush rewrites
                // them.
                if (_tableOfContents.TryGetValue(fileName.ToLower(), out tocEntry))
                {
                    tocEntry.IsDirty = true;
                    tocEntry.TemporaryContent = data;
                    AttachData(tocEntry, data);
                }
                else
                {
                    // New entries get zero Offset and CompressedSize and are only read from memory
                    // until a flush places them. For "dir\x.bin" (9 characters), CharCount is 10
                    // and the record is 30 bytes long.
                    var path = VfsHelper.NormalizePath(fileName).ToLower();
                    var entry = new PackageFile
                    {
                        Filename = path,
                        Size = (uint)data.Length,
                        Chunk = new PackageChunk
                        {
                            // The name is written as given, a byte a character, then its
                            // terminator.
                            CharCount = (uint)(fileName.Length + 1),
                            ChunkLenght = (uint)(20 + fileName.Length + 1),
                            CompressedSize = 0,
                            DataSize = (uint)data.Length,
                            PackageChunkSize = 0,
                            Name = fileName,
                            Offset = 0
                        }
                    };
                    _tableOfContents.Add(fileName.ToLower(), entry);
                    AttachData(entry, data);
                }

                // Keeps the header's count equal to the table, so a write after a deletion also
                // clears the count mismatch that Dispose looks for.
                _packageHeader.FileCount = _tableOfContents.Count;
            }
        }

        /// <summary>
        /// Marks the entry dirty so reads and the next flush take the in-memory bytes, and sets
        /// DataSize to their length.
        /// </summary>
        private void AttachData(PackageFile packageFile, byte[] data)
        {
            packageFile.IsDirty = true;
            packageFile.TemporaryContent = data;
            packageFile.Chunk.DataSize = (uint)packageFile.TemporaryContent.Length;
        }

        /// <summary>
        /// Reads the stored CompressedSize bytes at Offset and writes them through a ZOutputStream
        /// made without a compression level, which in zlib.net inflates. The call to finish
        /// completes the output before the bytes are copied out.
        /// </summary>
        private byte[] ExtractContent(Stream stream, PackageFile packageFile)
        {
            var buffer = ReadStream(stream, (int)packageFile.Chunk.Offset, (int)packageFile.Chunk.CompressedSize);
            using (var uncompressedStream = new MemoryStream())
            {
                using (var z = new ZOutputStream(uncompressedStream))
                {
                    z.Write(buffer, 0, buffer.Length);
                    z.Flush();
                    z.finish();
                    return uncompressedStream.ToArray();
                }
            }
        }

        /// <summary>
        /// The same stream type built with a level deflates instead. The call to finish writes the
        /// end of the zlib stream, so ToArray must follow it.
        /// </summary>
        private byte[] CompressContent(byte[] rawData)
        {
            using (var compressedStream = new MemoryStream())
            {
                using (var z = new ZOutputStream(compressedStream, zlibConst.Z_DEFAULT_COMPRESSION))
                {
                    z.Write(rawData, 0, rawData.Length);
                    z.Flush();
                    z.finish();
                    return compressedStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Copies in blocks of 2000 bytes until Read returns 0, then flushes the output.
        /// </summary>
        private static void CopyStream(Stream input, Stream output)
        {
            var buffer = new byte[2000];
            int len;
            while ((len = input.Read(buffer, 0, 2000)) > 0)
            {
                output.Write(buffer, 0, len);
            }
            output.Flush();
        }

        /// <summary>
        /// Writes a full new package to a temp file and replaces the original, so a failure partway
        /// leaves the old file in place; the failure is thrown on to the caller.
        /// </summary>
        public void Flush()
        {
            if (_flushInProgress)
                return;

            _flushInProgress = true;

            // GetTempFileName creates an empty file at once; the new package is built there and
            // then moved over the original.
            var tempFile = Path.GetTempFileName();

            try
            {
                // A package that was never read or written has nothing to save, and the finally
                // block still removes the temp file.
                if (_packageHeader == null)
                    return;

                using (var stream = File.Open(tempFile, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    // The first pass only measures where data can start. The table's size depends
                    // on names alone, so the second pass writes the same number of bytes, now with
                    // the offsets and sizes WriteFiles has just set.
                    var position = WriteToc(stream);
                    WriteFiles(stream, position);
                    WriteToc(stream);
                    stream.Flush(true);
                }

                // The old handle is released only now, because WriteFiles reads unchanged entries
                // through it. It is closed before the original is deleted and replaced.
                _fileStream?.Dispose();

                // ReSharper disable once InvertIf
                if (File.Exists(_packageFileName))
                {
                    File.Delete(_packageFileName);
                }

                File.Move(tempFile, _packageFileName);
                // Later reads need a handle on the new file, whose offsets now match the table.
                OpenPackage();
            }
            finally
            {
                // Runs on success, failure and the early return, so the temp file is never left
                // behind and a later flush can run.
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }

                _flushInProgress = false;
            }
        }

        /// <summary>
        /// Walks the table in dictionary order and lays entries out one after another from the end
        /// of the table of contents. For a table ending at 60 and a first entry that compresses to
        /// 40 bytes, the next entry starts at 100. Each entry is stored compressed and left clean,
        /// with its pending bytes dropped.
        /// </summary>
        private void WriteFiles(Stream stream, int position)
        {
            foreach (var tocEntry in _tableOfContents)
            {
                var chunk = tocEntry.Value.Chunk;

                // Takes pending bytes for dirty entries and reads the rest from the old file,
                // which is still open here.
                var rawData = ReadFileContent(tocEntry.Key);

                chunk.Offset = (uint)position;
                chunk.DataSize = (uint)rawData.Length;

                var compressedData = CompressContent(rawData);

                chunk.CompressedSize = (uint)compressedData.Length;

                stream.Position = position;
                stream.Write(compressedData, 0, compressedData.Length);

                position += compressedData.Length;

                tocEntry.Value.IsDirty = false;
                tocEntry.Value.TemporaryContent = null;
            }
        }

        /// <summary>
        /// Writes the header and each record from the start of the stream and returns the end of
        /// the table, where entry data begins. One entry named "a.txt" gives 8 + 20 + 6 = 34.
        /// </summary>
        private int WriteToc(Stream stream)
        {
            var position = 0;

            stream.Position = 0;

            EnsurePackageHeaderInstance();

            _packageHeader.FileCount = _tableOfContents.Count;

            // Both header fields are written as uint, four bytes each. The casts matter because
            // WriteStream picks its encoding from the boxed type.
            position += WriteStream(stream, 0, (uint)_packageHeader.Magic);
            position += WriteStream(stream, position, (uint)_packageHeader.FileCount);

            foreach (var tocEntry in _tableOfContents)
            {
                position = tocEntry.Value.Chunk.Write(stream, position);
            }

            return position;
        }

        /// <summary>
        /// Packages created from scratch get this fixed magic value; callers fill in FileCount
        /// later.
        /// </summary>
        private void EnsurePackageHeaderInstance()
        {
            if (_packageHeader == null)
            {
                _packageHeader = new PackageHeader
                {
                    Magic = 1027968222,
                };
            }
        }

        /// <summary>
        /// Writes the BitConverter bytes of the boxed value, in the machine's byte order as the
        /// readers expect, and returns how many were written. A type not in the list writes nothing
        /// and returns 0.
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

        public void Dispose()
        {
            if (IsDisposed)
                return;

            IsDisposed = true;

            // ReSharper disable once InvertIf
            if (_tableOfContents != null)
            {
                // Changes are saved on dispose when some entry is dirty or was deleted: a deletion
                // leaves the table smaller than the header's count until the next write or flush.
                if (_tableOfContents.Any(x => (x.Value != null) && x.Value.IsDirty) || (_packageHeader != null && _packageHeader.FileCount != _tableOfContents.Count))
                {
                    Flush();
                }
            }

            _fileStream?.Flush();

            _fileStream?.Dispose();

            // ReSharper disable once InvertIf
            if (_tableOfContents != null)
            {
                // Entries handed out earlier through Files lose their chunk, name and pending
                // bytes here.
                foreach (var tocEntry in _tableOfContents)
                {
                    var package = tocEntry.Value;

                    package.Chunk = null;
                    package.Filename = null;
                    package.TemporaryContent = null;
                }
            }

            _tableOfContents?.Clear();
            // From here on the table is null, so ReadFileContent, WriteFileContent and DeleteFile
            // throw InvalidOperationException.
            _tableOfContents = null;
        }
    }
}
