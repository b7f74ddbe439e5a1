using System;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    // ReSharper disable once ClassCanBeSealed
    // ReSharper disable once InconsistentNaming
    public class VirtualFileInformation
    {
        /// <summary>
        /// When this entity is set, path, size and type come from it and the values stored here are
        /// ignored.
        /// </summary>
        private readonly IVirtualFileSystemEntity _virtualFileSystemEntity;
        private string _filePath;
        private long _size;
        private VirtualFileSystemEntityType _type;

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualFileInformation"/> class.
        /// </summary>
        public VirtualFileInformation()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualFileInformation"/> class.
        /// </summary>
        /// <param name="virtualFileSystemEntity">The virtual file system entity.</param>
        public VirtualFileInformation(IVirtualFileSystemEntity virtualFileSystemEntity)
        {
            _virtualFileSystemEntity = virtualFileSystemEntity;
        }

        /// <summary>
        /// Gets or sets the file path.
        /// </summary>
        /// <value>
        /// The file path.
        /// </value>
        public string FilePath
        {
            get => _virtualFileSystemEntity == null ? _filePath : _virtualFileSystemEntity.Path;
            set => _filePath = value;
        }

        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        /// <value>
        /// The size.
        /// </value>
        public long Size
        {
            // A size of int.MinValue from the entity is passed through as is.
            get => _virtualFileSystemEntity?.Size ?? _size;
            set => _size = value;
        }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public VirtualFileSystemEntityType Type => _virtualFileSystemEntity?.EntityType ?? _type;
    }
}
