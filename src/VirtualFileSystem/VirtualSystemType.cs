namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    /// <summary>
    /// Where a virtual file system keeps its files.
    /// </summary>
    public enum VirtualSystemType
    {
        LocalStorage
    }
}
