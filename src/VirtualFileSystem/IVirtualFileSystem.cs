/*
 * Declares a store that reads one folder's loose files, single packed files and archive items as
 * one tree of virtual paths. The members that take a VirtualFileSystemEntityType pick one layer,
 * and None stands for any layer. OnEntityHasChanged reports what happened to an entity.
 */
using System;
using System.Collections.Generic;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    /// <summary>
    /// A folder whose loose files, single packed files and archive items are read as one tree.
    /// </summary>
    public interface IVirtualFileSystem
    {
        string BasePath { get; set; }

        string Credentials { get; set; }

        bool KeepInMemory { get; set; }

        bool TrackExternalChanges { get; set; }

        VirtualSystemType StorageType { get; }

        string[] Sections { get; }

        event EventHandler<VirtualFileSystemEntityChangedEventArgs> OnEntityHasChanged;

        void Load();

        byte[] Get(string filePath);

        byte[] Get(string filePath, VirtualFileSystemEntityType layer);

        void Set(string filePath, byte[] data);

        void Set(string filePath, byte[] data, VirtualFileSystemEntityType layer);

        /// <summary>
        /// With the default None, the tests show the path removed from every layer that holds it.
        /// </summary>
        void Delete(string fileName, VirtualFileSystemEntityType layer = VirtualFileSystemEntityType.None);

        IVirtualFileSystemEntity GetEntity(string filePath, VirtualFileSystemEntityType layer = VirtualFileSystemEntityType.None);

        IEnumerable<VirtualFileInformation> GetFileList();

        /// <summary>
        /// Gives the file on disk behind a virtual path; for a single packed file, that is the file
        /// with the pak_ prefix.
        /// </summary>
        string GetSourceFileName(string filePath);
    }
}
