/*
 * Wraps one scan action together with the layer dictionary it fills, so VirtualFileSystem can run
 * the action later inside its load task.
 */
using System;
using System.Collections.Concurrent;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    public class VirtualFileSystemTask : IDisposable
    {
        private Action<ConcurrentDictionary<string, IVirtualFileSystemEntity>> _action;
        private ConcurrentDictionary<string, IVirtualFileSystemEntity> _fileSystemEntities;
        public Guid Identifier { get; private set; }

        public bool IsCompleted { get; protected set; }

        public VirtualFileSystemTask(Action<ConcurrentDictionary<string, IVirtualFileSystemEntity>> action, ConcurrentDictionary<string, IVirtualFileSystemEntity> fileSystemEntities)
        {
            Identifier = Guid.NewGuid();
            this._action = action;
            this._fileSystemEntities = fileSystemEntities;
        }

        /// <summary>
        /// Runs the action on the stored dictionary. IsCompleted becomes true only when the action
        /// returns; an exception leaves it false and is not passed on.
        /// </summary>
        public void Do()
        {
            try
            {
                this.IsCompleted = false;
                _action.Invoke(this._fileSystemEntities);
                this.IsCompleted = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears both references, so Do must not be called after this.
        /// </summary>
        public void Dispose()
        {
            this._action = null;
            this._fileSystemEntities = null;
        }
    }
}
