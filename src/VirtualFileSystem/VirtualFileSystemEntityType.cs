namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    /// <summary>
    /// The layer an entity comes from; None stands for any layer.
    /// </summary>
    public enum VirtualFileSystemEntityType
    {
        None,
        UnderlyingFileSystemEntity,
        SinglePackedEntity,
        PackageItemEntity
    }
}
