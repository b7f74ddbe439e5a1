namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    /// <summary>
    /// What happened to an entity.
    /// </summary>
    public enum VirtualFileSystemEntityAction
    {
        Created,
        Deleted,
        Renamed,
        Updated
    }
}
