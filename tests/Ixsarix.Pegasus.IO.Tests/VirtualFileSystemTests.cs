/*
 * Tests the archive Package, the SinglePackage file format, the PackageFileProcessor, and the
 * VirtualFileSystem that merges loose files, pak_-prefixed single packed files and archive items
 * under one folder. Each test works in its own temp folder from TestFolder, and UTF-8 helpers turn
 * text into bytes and back, keeping null as null. The layered test runs with and without keeping
 * content in memory. The last test checks that Set, outside writes and outside deletes raise
 * change events once tracking is on.
 */
namespace Ixsarix.Pegasus.IO.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    using Ixsarix.Pegasus.IO.VirtualFileSystem;
    using Xunit;

    public class VirtualFileSystemTests : TestFolder
    {
        private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        private static string Text(byte[] data) => data == null ? null : Encoding.UTF8.GetString(data);

        /// <summary>
        /// Sorted "name:size" strings, so the assertions do not depend on the order in which the
        /// package lists its files.
        /// </summary>
        private static string[] Entries(Package package) => package.Files.Select(file => $"{file.Filename}:{file.Size}").OrderBy(entry => entry).ToArray();

        [Fact]
        public void PackageKeepsItsEntriesAcrossReopening()
        {
            var file = Path.Combine(Folder, "test.pak");
            using (var package = new Package(file))
            {
                // A flush with nothing to write leaves the later ones working.
                package.Flush();
                package.WriteFileContent("first.txt", Bytes("first content"));
                package.WriteFileContent(@"Docs\Readme.txt", Bytes("read me"));
            }

            using (var package = new Package(file))
            {
                // Names come back lowercased with a leading backslash; the sizes are 7 for "read
                // me" and 13 for "first content".
                Assert.Equal(new[] { @"\docs\readme.txt:7", @"\first.txt:13" }, Entries(package));
                Assert.Equal("first content", Text(package.ReadFileContent("first.txt")));
                Assert.Equal("read me", Text(package.ReadFileContent(@"Docs\Readme.txt")));
                // An unknown name gives null rather than an exception.
                Assert.Null(package.ReadFileContent("unknown.txt"));

                package.DeleteFile("first.txt");
                package.WriteFileContent(@"\second.txt", Bytes("second"));
                package.Flush();
            }

            // Kept out of a using block so that Dispose can be called by hand and a read after it
            // checked.
            var reopened = new Package(file);
            Assert.Equal(new[] { @"\docs\readme.txt:7", @"\second.txt:6" }, Entries(reopened));
            // Lookups find the entry whatever the case of the path and with or without its leading
            // backslash.
            Assert.Equal("read me", Text(reopened.ReadFileContent(@"docs\readme.txt")));
            Assert.Equal("second", Text(reopened.ReadFileContent(@"\second.txt")));
            // A deletion alone is saved on dispose.
            reopened.DeleteFile(@"\second.txt");
            reopened.Dispose();
            // Once disposed, the package refuses reads with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => reopened.ReadFileContent(@"\second.txt"));

            // After a read that fails, here on a path without its archive folder, the processor
            // opens the archive again.
            var processor = new PackageFileProcessor();
            // The processor expects the archive's name as the first folder, here \test\ for
            // test.pak; readme.txt alone gives null, and the full \test\docs\readme.txt finds the
            // entry.
            Assert.Null(processor.Get(file, "readme.txt"));
            Assert.Equal("read me", Text(processor.Get(file, @"\test\docs\readme.txt")));
            using (var package = new Package(file))
            {
                // Only readme.txt is left, so the deletion made before Dispose was saved.
                Assert.Equal(new[] { @"\docs\readme.txt:7" }, Entries(package));
            }

            // A flush that fails, here into a missing folder, is reported.
            var unsaved = new Package(Path.Combine(Folder, "missing", "test.pak"));
            unsaved.WriteFileContent("first.txt", Bytes("first content"));
            Assert.ThrowsAny<IOException>(() => unsaved.Flush());
        }

        [Fact]
        public void SinglePackageStoresAHeaderAndAZlibStream()
        {
            var file = Path.Combine(Folder, "pak_single.txt");
            // 1003 bytes, almost all one repeated character, so the stored file ends up shorter
            // than the content.
            var content = Bytes(new string('x', 1000) + "end");
            var singlePackage = new SinglePackage();

            singlePackage.WriteFile(file, content);

            var stored = File.ReadAllBytes(file);
            // Bytes 12 to 15 hold the plain length, 1003, and the zlib stream begins at byte 16,
            // where 0x78 is the usual first byte of a zlib header.
            Assert.Equal(content.Length, BitConverter.ToInt32(stored, 12));
            Assert.Equal(0x78, stored[16]);
            Assert.True(stored.Length < content.Length);
            Assert.Equal(content, singlePackage.ReadFile(file));
            // Data shorter than the 16 header bytes gives null.
            Assert.Null(singlePackage.Decrypt(new byte[15]));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void VirtualFileSystemMergesTheThreeLayers(bool keepInMemory)
        {
            var sub = Directory.CreateDirectory(Path.Combine(Folder, "sub")).FullName;
            File.WriteAllText(Path.Combine(sub, "loose.txt"), "loose");
            // Holds "hidden" under the same virtual path as loose.txt; the loose file wins both in
            // Get and in the list, yet Delete without a layer removes both files.
            new SinglePackage().WriteFile(Path.Combine(sub, "pak_loose.txt"), Bytes("hidden"));
            new SinglePackage().WriteFile(Path.Combine(sub, "pak_packed.txt"), Bytes("packed"));
            // The items of data.pak show under a data folder named after the archive.
            using (var package = new Package(Path.Combine(Folder, "data.pak")))
            {
                package.WriteFileContent(@"inner\item.txt", Bytes("item"));
                package.WriteFileContent(@"inner\keep.txt", Bytes("kept"));
            }

            var changes = new BlockingCollection<VirtualFileSystemEntityChangedEventArgs>();
            // The same checks run once with content kept in memory and once without it.
            using (var fileSystem = new VirtualFileSystem(Folder, keepInMemory))
            {
                fileSystem.OnEntityHasChanged += (sender, e) => changes.Add(e);
                // Paths may use forward slashes and may leave out the leading backslash.
                Assert.Equal("loose", Text(fileSystem.Get("sub/loose.txt")));
                Assert.Equal("packed", Text(fileSystem.Get("sub/packed.txt")));
                Assert.Equal("item", Text(fileSystem.Get("data/inner/item.txt")));
                // The source of a single packed item is its pak_ file on disk.
                Assert.Equal(Path.Combine(sub, "pak_packed.txt"), fileSystem.GetSourceFileName("sub/packed.txt"));

                var files = fileSystem.GetFileList().Select(file => $"{file.FilePath} {file.Type} {file.Size}");
                // The list gives each path once, with its layer and the size of the plain content,
                // such as 6 for "packed".
                Assert.Equal(new[]
                {
                    @"\data\inner\item.txt PackageItemEntity 4",
                    @"\data\inner\keep.txt PackageItemEntity 4",
                    @"\sub\loose.txt UnderlyingFileSystemEntity 5",
                    @"\sub\packed.txt SinglePackedEntity 6"
                }, files);

                // Set creates the missing folders new and dir on disk.
                fileSystem.Set("new/dir/file.txt", Bytes("new"));
                Assert.Equal("new", File.ReadAllText(Path.Combine(Folder, "new", "dir", "file.txt")));
                Assert.Equal("new", Text(fileSystem.Get("new/dir/file.txt")));
                // Without tracking, Set leaves the watcher off.
                File.WriteAllText(Path.Combine(Folder, "outside.txt"), "outside");
                Assert.False(changes.TryTake(out _, 1000));

                // Without a layer, the path is deleted from every layer that holds it.
                fileSystem.Delete("sub/loose.txt");
                Assert.Equal(new[] { "pak_packed.txt" }, Directory.GetFiles(sub).Select(Path.GetFileName));
                Assert.Null(fileSystem.Get("sub/loose.txt"));

                // Deleting one archive item leaves the other readable, and the deletion is saved
                // in data.pak once the file system is disposed.
                fileSystem.Delete("data/inner/item.txt");
                Assert.Equal("kept", Text(fileSystem.Get("data/inner/keep.txt")));
                Assert.Equal(new[]
                {
                    @"\data\inner\keep.txt PackageItemEntity 4",
                    @"\new\dir\file.txt UnderlyingFileSystemEntity 3",
                    @"\sub\packed.txt SinglePackedEntity 6"
                }, fileSystem.GetFileList().Select(file => $"{file.FilePath} {file.Type} {file.Size}"));
            }

            // The reopened archive holds only keep.txt, and its own paths lack the data folder.
            using (var package = new Package(Path.Combine(Folder, "data.pak")))
            {
                Assert.Equal(new[] { @"\inner\keep.txt:4" }, Entries(package));
            }

            // A file system made without a base path throws ArgumentNullException on Load.
            Assert.Throws<ArgumentNullException>(() => new VirtualFileSystem().Load());
        }

        [Fact]
        public void VirtualFileSystemFollowsExternalChanges()
        {
            File.WriteAllText(Path.Combine(Folder, "old.txt"), "old");
            // Enough files that the scan still runs when the lookups below start.
            for (var i = 0; i < 200; i++)
            {
                File.WriteAllText(Path.Combine(Folder, $"more{i}.txt"), "more");
            }
            var changes = new BlockingCollection<VirtualFileSystemEntityChangedEventArgs>();
            // Built as in the earlier test, with tracking of external changes turned on by the
            // third argument.
            using (var fileSystem = new VirtualFileSystem(Folder, false, true))
            {
                // Lookups from several threads at once all wait for the scan. They read no file, as
                // a read raises a change of the file's access time.
                var lookups = Enumerable.Range(0, 8).Select(_ => Task.Factory.StartNew(() => fileSystem.GetSourceFileName("old.txt"), TaskCreationOptions.LongRunning)).ToArray();
                // All eight lookups must find old.txt and return its full path.
                Assert.All(lookups, lookup => Assert.Equal(Path.Combine(Folder, "old.txt"), lookup.Result));

                fileSystem.OnEntityHasChanged += (sender, e) => changes.Add(e);
                fileSystem.Set("old.txt", Bytes("old"));
                fileSystem.Set("brandnew.txt", Bytes("brand new"));
                // Set raises Updated for an existing path and Created for a new one, in call
                // order, with the paths given a leading backslash.
                Assert.Equal(new[] { (VirtualFileSystemEntityAction.Updated, @"\old.txt"), (VirtualFileSystemEntityAction.Created, @"\brandnew.txt") }, new[] { Next(changes), Next(changes) }.Select(e => (e.Action, e.File)));
                Assert.Equal("old", Text(fileSystem.Get("old.txt")));

                File.WriteAllText(Path.Combine(Folder, "new.txt"), "new");
                // Next skips any other events the watcher raises for the write until the Created
                // one comes.
                var created = Next(changes, e => e.Action == VirtualFileSystemEntityAction.Created);
                // The watcher's File is passed through VfsHelper.NormalizePath before comparing,
                // unlike the events raised by Set above.
                Assert.Equal((VirtualFileSystemEntityType.UnderlyingFileSystemEntity, @"\new.txt"), (created.Layer, VfsHelper.NormalizePath(created.File)));
                Assert.Equal("new", Text(fileSystem.Get("new.txt")));

                File.Delete(Path.Combine(Folder, "old.txt"));
                var deleted = Next(changes, e => e.Action == VirtualFileSystemEntityAction.Deleted);
                Assert.Equal((VirtualFileSystemEntityType.UnderlyingFileSystemEntity, @"\old.txt"), (deleted.Layer, VfsHelper.NormalizePath(deleted.File)));
                // The outside delete takes old.txt out of the tree, so Get gives null.
                Assert.Null(fileSystem.Get("old.txt"));
            }
        }
    }
}
