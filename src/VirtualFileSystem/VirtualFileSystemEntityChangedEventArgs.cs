/*
 * Carries one change notification from the watcher or from Set: the action, the layer and the
 * relative path. OldFile is filled only for renames.
 */
using System;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    public class VirtualFileSystemEntityChangedEventArgs : EventArgs
    {
        public VirtualFileSystemEntityAction Action { get; set; }
        public IVirtualFileSystem FileSystem { get; set; }
        public string File { get; set; }
        public string OldFile { get; set; }
        public VirtualFileSystemEntityType Layer { get; set; }
    }
}
