/*
 * Serves reads and deletions of single entries inside a package archive whose path comes as
 * source. DoStuff opens a Package from source when none is held, runs the given action on it, and
 * disposes it straight after when _memSafeMode is set. Any exception disposes the held package and
 * yields the default value, so Get returns null. Writing through Set is not supported.
 */
using System;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    /// <summary>
    /// Reads and deletes entries of an archive; in mem-safe mode the package is opened and
    /// disposed on every call.
    /// </summary>
    public class PackageFileProcessor : IVirtualFileSystemProcessor, IDisposable
    {
        private Package _package;
        /// <summary>
        /// Off only when a package is passed in. That package is then kept across calls until an
        /// exception or Dispose lets it go; after that, later calls open one from source and keep
        /// it.
        /// </summary>
        private readonly bool _memSafeMode;

        /// <summary>
        /// Shared by every instance; only EnsurePackageInstance and ClosePackageInstance use it.
        /// </summary>
        private static Package _cachedPackage;

        private readonly object _padLock = new object();

        public PackageFileProcessor()
        {
            _memSafeMode = true;
        }

        public PackageFileProcessor(Package package)
        {
            if (package == null)
                _memSafeMode = true;

            _package = package;
        }

        public byte[] Get(string source, string filePath)
        {
            try
            {
                return DoStuff(source, (package) => package.ReadFileContent(GetEntryName(filePath)));
            }
            catch (Exception)
            {
                Dispose();
            }
            return null;
        }

        /// <summary>
        /// Drops the first two backslash-separated parts. "\pack\dir\x.bin" splits into "", "pack",
        /// "dir", "x.bin" and yields "dir\x.bin". A path with no backslash gives a negative length
        /// and throws, which DoStuff turns into null.
        /// </summary>
        private static string GetEntryName(string filePath)
        {
            var parts = filePath.Split('\\');
            var parts2 = new string[parts.Length - 2];

            Array.Copy(parts, 2, parts2, 0, parts2.Length);
            return string.Join("\\", parts2);
        }

        private T DoStuff<T>(string source, Func<Package, T> action)
        {
            try
            {
                _package = _package ?? new Package(source);

                var result = action(_package);

                if (_memSafeMode)
                {
                    _package.Dispose();
                    _package = null;
                }

                return result;
            }
            catch (Exception)
            {
                Dispose();
            }

            return default(T);
        }

        /// <summary>
        /// Reuses the static package when its file name matches source, ignoring case. Otherwise it
        /// disposes the cached one and opens a new package, which becomes the cached one.
        /// </summary>
        private void EnsurePackageInstance(string source)
        {
            if (_package == null)
            {
                // ReSharper disable once JoinDeclarationAndInitializer
                if ((_cachedPackage != null) && string.Equals(_cachedPackage.PackageFileName, source, StringComparison.CurrentCultureIgnoreCase))
                {
                    _package = _cachedPackage;
                    return;
                }

                if (_cachedPackage != null)
                {
                    _cachedPackage.Dispose();
                    _cachedPackage = null;
                }

                _package = new Package(source);
                _cachedPackage = _package;
            }
        }


        /// <summary>
        /// Acts only when _memSafeMode is set. When the cached package is for source, it is kept
        /// and only this reference is dropped; otherwise both the held and the cached package are
        /// disposed.
        /// </summary>
        private void ClosePackageInstance(string source)
        {
            if ((_package != null) && _memSafeMode)
            {
                if ((_cachedPackage != null) && string.Equals(_cachedPackage.PackageFileName, source, StringComparison.CurrentCultureIgnoreCase))
                {
                    _package = null;
                    return;
                }

                _package.Dispose();
                _package = null;

                if (_cachedPackage != null)
                {
                    _cachedPackage.Dispose();
                    _cachedPackage = null;
                }
            }
        }

        /// <summary>
        /// Disposes the held package, which flushes when changes are pending, and lets the next
        /// call open one from source.
        /// </summary>
        public void Unload()
        {
            if (_package != null)
                _package.Dispose();

            _package = null;
        }

        public void Set(string source, string filePath, byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The disposed package is let go, so the next call opens the package from source again.
        /// </summary>
        public void Dispose()
        {
            _package?.Dispose();
            _package = null;
        }

        public void Delete(string source, string filePath)
        {
            // Deletes the entry and writes the archive, opening it from source where none is held.
            DoStuff(source, (package) =>
            {
                package.DeleteFile(GetEntryName(filePath));
                package.Flush();
                return true;
            });
        }


        /// <summary>
        /// Returns int.MinValue whenever Get gives null, which happens for a missing entry or a
        /// failed read.
        /// </summary>
        public long GetSize(string source, string filePath)
        {
            var data = Get(source, filePath);
            return data?.Length ?? int.MinValue;
        }
    }
}
