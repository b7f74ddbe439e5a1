/*
 * Presents three layers of files under BasePath as one table keyed by relative, lowercased path:
 * loose files on disk, files whose name starts with pak_, and the items listed inside .pak
 * packages. Load queues one scan per layer and runs them in a single background task. The lookup,
 * write and delete methods first wait for that task through WaitForLoad. A lookup without a layer
 * tries loose files, then pak_ files, then package items, so a loose file shadows a packed one
 * with the same path. An optional FileSystemWatcher adjusts entries as files change and raises
 * OnEntityHasChanged, and Set pauses it while writing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    public class VirtualFileSystem : IVirtualFileSystem, IDisposable
    {
        /// <summary>
        /// Set by DoTasks and cleared by WaitForLoad. While it is non-null, the layers may still be
        /// filling.
        /// </summary>
        private Task _loadTask;
        /// <summary>
        /// Created the first time EnableExternalChangeTracking runs while BasePath is set, and
        /// reused after that.
        /// </summary>
        private FileSystemWatcher _fileSystemWatcher;
        private bool _trackExternalChanges;

        /// <summary>
        /// Removed from full paths by plain string replacement to form keys, so it must be spelled
        /// the way the watcher and Directory.GetFiles report paths.
        /// </summary>
        public string BasePath { get; set; }

        /// <summary>
        /// Setting this creates the watcher on the first call made with BasePath present, then
        /// switches its events to the new value. With no BasePath, the value is only stored.
        /// </summary>
        public bool TrackExternalChanges
        {
            get => _trackExternalChanges;
            set
            {
                _trackExternalChanges = value;
                this.EnableExternalChangeTracking();
            }
        }

        public string Credentials { get; set; }

        /// <summary>
        /// Decides whether an opened Package stays open and is handed to each item's processor, or
        /// is disposed right after its file list is read.
        /// </summary>
        public bool KeepInMemory { get; set; }

        public VirtualSystemType StorageType => VirtualSystemType.LocalStorage;

        public string[] Sections => new[] { "Default" };

        /// <summary>
        /// Holds the scan actions that DoTasks runs. AddTask appends to it and Dispose empties it.
        /// </summary>
        private ConcurrentBag<VirtualFileSystemTask> _virtualFileSystemTasks = new ConcurrentBag<VirtualFileSystemTask>();
        /// <summary>
        /// One dictionary per layer, keyed by the lowercased path relative to BasePath, beginning
        /// with a backslash. The load task, the watcher's callbacks and the public methods use
        /// them at the same time.
        /// </summary>
        private ConcurrentDictionary<VirtualFileSystemEntityType, ConcurrentDictionary<string, IVirtualFileSystemEntity>> _tableOfContents = new ConcurrentDictionary<VirtualFileSystemEntityType, ConcurrentDictionary<string, IVirtualFileSystemEntity>>();

        /// <summary>
        /// Taken by each watcher handler so that only one handler changes the table at a time. The
        /// public methods do not take it.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Lets one caller at a time wait for the load task and clear it.
        /// </summary>
        private readonly object _loadLock = new object();

        /// <summary>
        /// Leaves BasePath unset and loads nothing. The layer dictionaries exist only after Load,
        /// so Load must run before any lookup.
        /// </summary>
        public VirtualFileSystem()
        {
        }

        /// <summary>
        /// Raised by the watcher handlers on the watcher's threads, and by Set on the caller's
        /// thread.
        /// </summary>
        public event EventHandler<VirtualFileSystemEntityChangedEventArgs> OnEntityHasChanged;

        /// <summary>
        /// BasePath must be set first because the TrackExternalChanges setter needs it to create
        /// the watcher. KeepInMemory must be set before Load because the package scan reads it.
        /// </summary>
        public VirtualFileSystem(string basePath, bool keepInMemory = false, bool trackExternalChanges = false)
        {
            this.BasePath = basePath;
            this.TrackExternalChanges = trackExternalChanges;
            this.KeepInMemory = keepInMemory;

            this.Load();
        }

        /// <summary>
        /// The watcher covers subdirectories and reports name, size, write and access changes. It
        /// raises events only while TrackExternalChanges is true.
        /// </summary>
        private void EnableExternalChangeTracking()
        {
            if (_fileSystemWatcher == null && !string.IsNullOrWhiteSpace(BasePath))
            {
                _fileSystemWatcher = new FileSystemWatcher(BasePath)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess,
                    IncludeSubdirectories = true,
                };

                _fileSystemWatcher.Changed += _fileSystemWatcher_Changed;
                _fileSystemWatcher.Deleted += _fileSystemWatcher_Deleted;
                _fileSystemWatcher.Created += _fileSystemWatcher_Created;
                _fileSystemWatcher.Renamed += _fileSystemWatcher_Renamed;
            }

            if (_fileSystemWatcher != null)
            {
                _fileSystemWatcher.EnableRaisingEvents = TrackExternalChanges;
            }
        }

        /// <summary>
        /// Moves a renamed file's entry to its new key within one layer and reports both the old
        /// and the new relative path.
        /// </summary>
        private void _fileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            lock (_lockObject)
            {
                // Removing BasePath and every pak_ substring gives the path the entity is listed
                // under. For example, with BasePath C:\base, the path C:\base\pak_a.txt becomes
                // \a.txt.
                var oldFile = e.OldFullPath.Replace(this.BasePath, string.Empty).Replace("pak_", string.Empty);
                var file = e.FullPath.Replace(this.BasePath, string.Empty).Replace("pak_", string.Empty);

                // Only a rename where both the old and the new name start with pak_ is handled as
                // a packed file. Every other rename goes to the loose-file layer, where the old
                // key is removed and the new path is processed again.
                if (Path.GetFileName(e.FullPath).StartsWith("pak_") && Path.GetFileName(e.OldFullPath).StartsWith("pak_"))
                {
                    // it is a SinglePackedEntity

                    // remove from cache
                    this.RemoveEntityFromToc(oldFile, VirtualFileSystemEntityType.SinglePackedEntity);

                    // re-add with new name / path
                    ProcessSinglePackedEntity(e.FullPath, _tableOfContents[VirtualFileSystemEntityType.SinglePackedEntity]);

                    this.OnEntityHasChanged?.Invoke(this, new VirtualFileSystemEntityChangedEventArgs()
                    {
                        Action = VirtualFileSystemEntityAction.Renamed,
                        FileSystem = this,
                        Layer = VirtualFileSystemEntityType.SinglePackedEntity,
                        File = file,
                        OldFile = oldFile
                    });
                }
                else
                {
                    // no pak or pak_ - it is a UnderlyingFileSystemEntity

                    // remove from cache
                    this.RemoveEntityFromToc(oldFile, VirtualFileSystemEntityType.UnderlyingFileSystemEntity);

                    // re-add with new name / path
                    ProcessUnderlyingFileSystemEntity(e.FullPath, _tableOfContents[VirtualFileSystemEntityType.UnderlyingFileSystemEntity]);

                    this.OnEntityHasChanged?.Invoke(this, new VirtualFileSystemEntityChangedEventArgs()
                    {
                        Action = VirtualFileSystemEntityAction.Renamed,
                        FileSystem = this,
                        Layer = VirtualFileSystemEntityType.UnderlyingFileSystemEntity,
                        File = file,
                        OldFile = oldFile
                    });
                }
            }
        }

        /// <summary>
        /// Adds a new pak_ file to the packed layer and any other new file to the loose layer.
        /// </summary>
        private void _fileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            lock (_lockObject)
            {
                var file = e.FullPath.Replace(this.BasePath, string.Empty).Replace("pak_", string.Empty);
                // A new .pak file takes the loose branch, where the processor skips it. Its items
                // enter the table only when a Changed event for it arrives.
                if (Path.GetFileName(e.FullPath).StartsWith("pak_"))
                {
                    // it is a SinglePackedEntity
                    ProcessSinglePackedEntity(e.FullPath, _tableOfContents[VirtualFileSystemEntityType.SinglePackedEntity]);

                    this.OnEntityHasChanged?.Invoke(this, new VirtualFileSystemEntityChangedEventArgs()
                    {
                        Action = VirtualFileSystemEntityAction.Created,
                        FileSystem = this,
                        Layer = VirtualFileSystemEntityType.SinglePackedEntity,
                        File = file
                    });
                }
                else
                {
                    // no pak or pak_ - it is a UnderlyingFileSystemEntity
                    ProcessUnderlyingFileSystemEntity(e.FullPath, _tableOfContents[VirtualFileSystemEntityType.UnderlyingFileSystemEntity]);

                    this.OnEntityHasChanged?.Invoke(this, new VirtualFileSystemEntityChangedEventArgs()
                    {
                        Action = VirtualFileSystemEntityAction.Created,
                        FileSystem = this,
                        Layer = VirtualFileSystemEntityType.UnderlyingFileSystemEntity,
                        File = file
                    });
                }
            }
        }

        /// <summary>
        /// Removes the key from the packed layer for a pak_ name and from the loose layer
        /// otherwise, then reports the deletion.
        /// </summary>
        private void _fileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            lock (_lockObject)
            {
                var file = e.FullPath.Replace(this.BasePath, string.Empty).Replace("pak_", string.Empty);

                if (Path.GetFileName(e.FullPath).StartsWith("pak_"))
                {
                    // it is a SinglePackedEntity
                    this.RemoveEntityFromToc(file, VirtualFileSystemEntityType.SinglePackedEntity);

                    this.OnEntityHasChanged?.Invoke(this, new VirtualFileSystemEntityChangedEventArgs()
                    {
                        Action = VirtualFileSystemEntityAction.Deleted,
                        FileSystem = this,
                        Layer = VirtualFileSystemEntityType.SinglePackedEntity,
                        File = file
                    });
                }
                else
                {
                    // no pak or pak_ - it is a UnderlyingFileSystemEntity
                    this.RemoveEntityFromToc(file, VirtualFileSystemEntityType.UnderlyingFileSystemEntity);

                    this.OnEntityHasChanged?.Invoke(this, new VirtualFileSystemEntityChangedEventArgs()
                    {
                        Action = VirtualFileSystemEntityAction.Deleted,
                        FileSystem = this,
                        Layer = VirtualFileSystemEntityType.UnderlyingFileSystemEntity,
                        File = file
                    });
                }
            }
        }

        /// <summary>
        /// A changed pak_ file or loose file keeps its table entry and only triggers the event.
        /// </summary>
        private void _fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (_lockObject)
            {
                var file = e.FullPath.Replace(this.BasePath, string.Empty).Replace("pak_", string.Empty);

                // This pak_ test is case-sensitive, while the .pak test below lowercases the path
                // first.
                if (Path.GetFileName(e.FullPath).StartsWith("pak_"))
                {
                    // it is a SinglePackedEntity
                    this.OnEntityHasChanged?.Invoke(this, new VirtualFileSystemEntityChangedEventArgs()
                    {
                        Action = VirtualFileSystemEntityAction.Updated,
                        FileSystem = this,
                        Layer = VirtualFileSystemEntityType.SinglePackedEntity,
                        File = file
                    });
                }
                else if (Path.GetExtension(e.FullPath.ToLower()) == ".pak")
                {
                    // reload the package completly
                    ProcessPackage(e.FullPath, _tableOfContents[VirtualFileSystemEntityType.PackageItemEntity]);

                    this.OnEntityHasChanged?.Invoke(this, new VirtualFileSystemEntityChangedEventArgs()
                    {
                        Action = VirtualFileSystemEntityAction.Updated,
                        FileSystem = this,
                        Layer = VirtualFileSystemEntityType.PackageItemEntity,
                    });
                }
                else
                {
                    // no pak or pak_ - it is a UnderlyingFileSystemEntity
                    this.OnEntityHasChanged?.Invoke(this, new VirtualFileSystemEntityChangedEventArgs()
                    {
                        Action = VirtualFileSystemEntityAction.Updated,
                        FileSystem = this,
                        Layer = VirtualFileSystemEntityType.UnderlyingFileSystemEntity,
                        File = file
                    });
                }
            }
        }

        /// <summary>
        /// Throws ArgumentNullException when BasePath is null, empty or whitespace. Otherwise it
        /// queues the scans and starts them, returning before they finish.
        /// </summary>
        public void Load()
        {
            if (string.IsNullOrWhiteSpace(this.BasePath))
            {
                throw new ArgumentNullException("BasePath is not set.");
            }

            this.CreateTasks();
            this.DoTasks();
        }

        /// <summary>
        /// Every scan covers all subdirectories. The loose-file scan lists every file, including
        /// pak_ and .pak files, and relies on its processor to skip them. The other two scans use
        /// the pak_*.* and *.pak patterns and filter again in their processors.
        /// </summary>
        private void CreateTasks()
        {
            this.AddTask(VirtualFileSystemEntityType.UnderlyingFileSystemEntity, entities =>
            {
                var files = Directory.GetFiles(this.BasePath, "*.*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    ProcessUnderlyingFileSystemEntity(file, entities);
                }
            });

            this.AddTask(VirtualFileSystemEntityType.SinglePackedEntity, entities =>
            {
                var files = Directory.GetFiles(this.BasePath, "pak_*.*", SearchOption.AllDirectories);

                foreach (var file in files)
                {
                    ProcessSinglePackedEntity(file, entities);
                }
            });

            this.AddTask(VirtualFileSystemEntityType.PackageItemEntity, entities =>
            {
                var files = Directory.GetFiles(this.BasePath, "*.pak", SearchOption.AllDirectories);

                foreach (var file in files)
                {
                    ProcessPackage(file, entities);
                }
            });
        }

        /// <summary>
        /// The package's file name without extension becomes the folder prefix for all of its
        /// items. When KeepInMemory is false, the package is disposed once its file list has been
        /// read, and the item processors get null instead of it.
        /// </summary>
        private void ProcessPackage(string file, ConcurrentDictionary<string, IVirtualFileSystemEntity> entities)
        {
            var layer = Path.GetFileNameWithoutExtension(file);

            var package = new Package(file);

            foreach (var packageFile in package.Files)
            {
                this.ProcessPackageItemEntity(layer, packageFile, file, package, entities);
            }

            if (!this.KeepInMemory)
            {
                package.Dispose();
            }
        }

        /// <summary>
        /// Adds one package item to the package layer, using the package's name as a folder.
        /// </summary>
        private void ProcessPackageItemEntity(string virtualFolderName, PackageFile packageFile, string file, Package package, ConcurrentDictionary<string, IVirtualFileSystemEntity> entities)
        {
            // Only plain .pak files pass this guard. A name like pak_a.pak is skipped here, and
            // the other two processors skip every .pak, so such a file is listed in no layer.
            if (Path.GetExtension(file.ToLower()) != ".pak" || Path.GetFileName(file.ToLower()).StartsWith("pak_"))
            {
                return;
            }

            // The item's Filename is appended directly to the prefix with no separator added. For
            // example, package sounds.pak with an item named \hit.wav gives \sounds\hit.wav.
            var path = @"\" + virtualFolderName + packageFile.Filename;

            // The entity is named by the item's Filename and built with the package's path and a
            // processor that holds the package only when KeepInMemory is true.
            var singleEntity = new VirtualFileSystemEntity(packageFile.Filename, file, new PackageFileProcessor(this.KeepInMemory ? package : null))
            {
                Path = path,
                EntityType = VirtualFileSystemEntityType.PackageItemEntity
            };

            // A file processed again replaces its entry, also where the watcher adds the same path
            // while the load task runs. waitForLoad is false because this runs inside the load task.
            RemoveEntityFromToc(singleEntity.Path.ToLower(), VirtualFileSystemEntityType.PackageItemEntity, false);

            // The key is lowercased while Path keeps its case, and GetEntity lowercases its
            // lookups too, so the case of a requested path does not matter.
            entities[singleEntity.Path.ToLower()] = singleEntity;
        }

        private void ProcessSinglePackedEntity(string file, ConcurrentDictionary<string, IVirtualFileSystemEntity> entities)
        {
            // Accepts only files whose lowercased name starts with pak_ and whose extension is not
            // .pak.
            if (Path.GetExtension(file.ToLower()) == ".pak" || !Path.GetFileName(file.ToLower()).StartsWith("pak_"))
            {
                return;
            }

            // Every pak_ in the full path is removed, directory names included. For example, with
            // BasePath C:\base, C:\base\data\pak_hero.txt becomes C:\base\data\hero.txt and then
            // \data\hero.txt before NormalizePath.
            var packedEntityPath = file.Replace("pak_", string.Empty);

            var path = VfsHelper.NormalizePath(packedEntityPath.Replace(this.BasePath, string.Empty));

            // The entity is named after the stripped file name but built from the real pak_ file
            // on disk.
            var singleEntity = new VirtualFileSystemEntity(Path.GetFileName(packedEntityPath), file, new SinglePackedFileProcessor())
            {
                Path = path,
                EntityType = VirtualFileSystemEntityType.SinglePackedEntity,
            };

            RemoveEntityFromToc(singleEntity.Path.ToLower(), VirtualFileSystemEntityType.SinglePackedEntity, false);
            entities[singleEntity.Path.ToLower()] = singleEntity;
        }

        /// <summary>
        /// Skips .pak files and names starting with pak_, since those belong to the other two
        /// layers. Every other file is listed by its path relative to BasePath.
        /// </summary>
        private void ProcessUnderlyingFileSystemEntity(string file, ConcurrentDictionary<string, IVirtualFileSystemEntity> entities)
        {
            if (Path.GetExtension(file.ToLower()) == ".pak" || Path.GetFileName(file.ToLower()).StartsWith("pak_"))
            {
                return;
            }

            var path = VfsHelper.NormalizePath(file.Replace(this.BasePath, string.Empty));

            var singleEntity = new VirtualFileSystemEntity(Path.GetFileName(file), file, new UnderlyingFileSystemProcessor())
            {
                Path = path,
                EntityType = VirtualFileSystemEntityType.UnderlyingFileSystemEntity
            };
            RemoveEntityFromToc(singleEntity.Path.ToLower(), VirtualFileSystemEntityType.UnderlyingFileSystemEntity, false);
            entities[singleEntity.Path.ToLower()] = singleEntity;
        }
        /// <summary>
        /// Creates the layer's dictionary when it is missing. AddOrUpdate keeps an existing one, so
        /// a second Load reuses the same dictionaries. The task captures that dictionary, so its
        /// scan fills the live table.
        /// </summary>
        private void AddTask(VirtualFileSystemEntityType type, Action<ConcurrentDictionary<string, IVirtualFileSystemEntity>> action)
        {
            if (!_tableOfContents.ContainsKey(type))
            {
                _tableOfContents.AddOrUpdate(type, new ConcurrentDictionary<string, IVirtualFileSystemEntity>(), (_, x) => x);
            }

            var entities = _tableOfContents[type];
            _virtualFileSystemTasks.Add(new VirtualFileSystemTask(action, entities));
        }

        /// <summary>
        /// Waits for any earlier load first, so that task finishes and is released before a new one
        /// replaces it in _loadTask.
        /// </summary>
        private void DoTasks()
        {
            this.WaitForLoad();
            var exceptions = new ConcurrentQueue<Exception>();

            // The scans run one after another inside this single task, in the bag's enumeration
            // order. A failing scan does not stop the scans after it.
            _loadTask = new Task(() =>
            {
                foreach (var virtualFileSystemTask in _virtualFileSystemTasks)
                {
                    try
                    {
                        virtualFileSystemTask.Do();
                    }
                    catch (Exception e)
                    {
                        exceptions.Enqueue(e);
                    }
                }
            });

            // Start returns at once. Callers block later in WaitForLoad, not here.
            _loadTask.Start();

            if (exceptions.Count > 0)
            {
                throw new AggregateException(
                    "One or more exception were throwed while the system was mounting the given virtual file system. Maybe filelocks? See the inner exceptions for more details.",
                    exceptions);
            }
        }

        /// <summary>
        /// Returns null when no layer has the path. Otherwise the bytes come from the entity of the
        /// first matching layer.
        /// </summary>
        public byte[] Get(string filePath)
        {
            var entity = this.GetEntity(filePath);
            return entity?.Get();
        }

        /// <summary>
        /// Reads only from the given layer, even when a layer searched earlier has the same path.
        /// </summary>
        public byte[] Get(string filePath, VirtualFileSystemEntityType layer)
        {
            var entity = this.GetEntity(filePath, layer);
            return entity?.Get();
        }

        /// <summary>
        /// With None, the path is deleted from all three layers, not just the first match, and
        /// taken out of the table.
        /// </summary>
        public void Delete(string fileName, VirtualFileSystemEntityType layer = VirtualFileSystemEntityType.None)
        {
            if (layer == VirtualFileSystemEntityType.None)
            {
                this.GetEntity(fileName, VirtualFileSystemEntityType.UnderlyingFileSystemEntity)?.Delete();
                this.GetEntity(fileName, VirtualFileSystemEntityType.SinglePackedEntity)?.Delete();
                this.GetEntity(fileName, VirtualFileSystemEntityType.PackageItemEntity)?.Delete();
            }
            else
            {
                // With a specific layer, only that layer's entity is deleted and only its key is
                // removed, so the same path in another layer becomes visible to GetEntity.
                var entity = this.GetEntity(fileName, layer);
                entity?.Delete();
            }

            this.RemoveEntityFromToc(fileName, layer);
        }

        /// <summary>
        /// Waits for loading, then turns the path into a key: slashes become backslashes, BasePath
        /// is cut out and the rest is lowercased, so a full path and a relative one can reach the
        /// same entry.
        /// </summary>
        public IVirtualFileSystemEntity GetEntity(string filePath, VirtualFileSystemEntityType layer = VirtualFileSystemEntityType.None)
        {
            this.WaitForLoad();
            filePath = VfsHelper.NormalizePath(filePath);
            filePath = filePath.Replace(@"/", @"\");

            IVirtualFileSystemEntity file;

            // BasePath is removed before lowercasing, and string.Replace matches case exactly, so
            // a full path must spell BasePath in its stored casing. For example, /Data/A.txt gives
            // \Data\A.txt after the slash swap and then the key \data\a.txt, if NormalizePath
            // keeps it as is.
            var abc = filePath.Replace(this.BasePath, string.Empty).ToLower();

            // Loose files take priority over pak_ files, and pak_ files over package items. The
            // first hit is returned.
            if (layer == VirtualFileSystemEntityType.None)
            {
                if (_tableOfContents[VirtualFileSystemEntityType.UnderlyingFileSystemEntity].TryGetValue(abc, out file))
                {
                    return file;
                }

                if (_tableOfContents[VirtualFileSystemEntityType.SinglePackedEntity].TryGetValue(abc, out file))
                {
                    return file;
                }


                if (_tableOfContents[VirtualFileSystemEntityType.PackageItemEntity].TryGetValue(abc, out file))
                {
                    return file;
                }
            }
            else
            {
                // The given layer is indexed directly, so it must be one of the three dictionaries
                // created by AddTask.
                if (_tableOfContents[layer].TryGetValue(abc, out file))
                {
                    return file;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the key the same way as GetEntity, and with None removes it from all three
        /// layers. Entries are only dropped from the table, and nothing is deleted on disk.
        /// </summary>
        public void RemoveEntityFromToc(string filePath, VirtualFileSystemEntityType layer = VirtualFileSystemEntityType.None, bool waitForLoad = true)
        {
            // The Process methods pass false because they can run inside the load task, where
            // waiting for _loadTask would make the task wait on itself.
            if (waitForLoad)
            {
                this.WaitForLoad();
            }

            filePath = VfsHelper.NormalizePath(filePath);
            filePath = filePath.Replace(@"/", @"\");

            var abc = filePath.Replace(this.BasePath, string.Empty).ToLower();

            if (layer == VirtualFileSystemEntityType.None)
            {
                _tableOfContents[VirtualFileSystemEntityType.UnderlyingFileSystemEntity].TryRemove(abc, out _);
                _tableOfContents[VirtualFileSystemEntityType.SinglePackedEntity].TryRemove(abc, out _);
                _tableOfContents[VirtualFileSystemEntityType.PackageItemEntity].TryRemove(abc, out _);
                return;
            }
            else
            {
                _tableOfContents[layer].TryRemove(abc, out _);
            }
        }

        /// <summary>
        /// The first caller after a load waits, then disposes and clears the task, so later calls
        /// return at once until DoTasks starts another load.
        /// </summary>
        private void WaitForLoad()
        {
            lock (_loadLock)
            {
                if (_loadTask != null)
                {
                    _loadTask.Wait();
                    _loadTask.Dispose();
                    _loadTask = null;
                }
            }
        }

        /// <summary>
        /// Writes through an existing loose-file entity, or otherwise creates a new loose file.
        /// When the path existed only in a packed layer, the new file then shadows that packed
        /// entry in lookups.
        /// </summary>
        public void Set(string filePath, byte[] data)
        {
            this.WaitForLoad();

            // Events are paused during the write so this class's own write does not come back as a
            // watcher event. Afterwards they follow TrackExternalChanges again.
            if (_fileSystemWatcher != null)
            {
                _fileSystemWatcher.EnableRaisingEvents = false;
            }

            var entity = this.GetEntity(filePath);

            // An entity found only in a packed layer fails this test, so only loose files are
            // overwritten in place.
            if (entity != null && entity.EntityType == VirtualFileSystemEntityType.UnderlyingFileSystemEntity)
            {
                entity.Set(data);

                // The watcher is paused, so this event is raised by hand, and only while tracking
                // is on.
                if (this.TrackExternalChanges)
                    this.OnEntityHasChanged?.Invoke(this, new VirtualFileSystemEntityChangedEventArgs()
                    {
                        Action = VirtualFileSystemEntityAction.Updated,
                        FileSystem = this,
                        Layer = VirtualFileSystemEntityType.UnderlyingFileSystemEntity,
                        File = entity.Path
                    });
            }
            else
            {
                filePath = VfsHelper.NormalizePath(filePath);
                filePath = filePath.Replace(@"/", @"\");
                var path = filePath.Replace(this.BasePath, string.Empty);

                // The leading backslash is dropped because Path.Combine would discard BasePath
                // when given a rooted second part. For example, \Data\New.txt becomes
                // BasePath\Data\New.txt.
                var fullPath = Path.Combine(this.BasePath, path.StartsWith(@"\") ? path.Substring(1) : path);

                if (!Directory.Exists(Path.GetDirectoryName(fullPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                }

                var virtualFileSystemEntity = new VirtualFileSystemEntity(Path.GetFileName(filePath), fullPath, new UnderlyingFileSystemProcessor())
                {
                    Path = path, EntityType = VirtualFileSystemEntityType.UnderlyingFileSystemEntity
                };
                virtualFileSystemEntity.Set(data);

                // The new entity is stored in the loose layer under its lowercased key, so it can
                // be found at once without a watcher event, which is paused anyway.
                _tableOfContents[VirtualFileSystemEntityType.UnderlyingFileSystemEntity][virtualFileSystemEntity.Path.ToLower()] = virtualFileSystemEntity;

                if (this.TrackExternalChanges)
                {
                    this.OnEntityHasChanged?.Invoke(this, new VirtualFileSystemEntityChangedEventArgs()
                    {
                        Action = VirtualFileSystemEntityAction.Created,
                        FileSystem = this,
                        Layer = VirtualFileSystemEntityType.UnderlyingFileSystemEntity,
                        File = virtualFileSystemEntity.Path
                    });
                }
            }

            if (_fileSystemWatcher != null)
            {
                _fileSystemWatcher.EnableRaisingEvents = TrackExternalChanges;
            }
        }

        /// <summary>
        /// Writes only to an entity that already exists in the given layer and creates nothing.
        /// Unlike the other overload, it raises no event.
        /// </summary>
        public void Set(string filePath, byte[] data, VirtualFileSystemEntityType layer)
        {
            this.WaitForLoad();

            if (_fileSystemWatcher != null)
            {
                _fileSystemWatcher.EnableRaisingEvents = false;
            }

            var entity = this.GetEntity(filePath, layer);

            entity.Set(data);

            if (_fileSystemWatcher != null)
            {
                _fileSystemWatcher.EnableRaisingEvents = TrackExternalChanges;
            }
        }

        public IEnumerable<VirtualFileInformation> GetFileList()
        {
            this.WaitForLoad();
            // Keys are looked up again with no layer, so each path gives the entity from the
            // highest layer that has it; Distinct then removes the duplicate entities before they
            // are wrapped.
            var fileList = _tableOfContents.Values
                .SelectMany(value => value.Keys).ToList()
                .AsParallel()
                .Select(x => this.GetEntity(x))
                .Where(file => file != null)
                .Distinct()
                .OrderBy(file => file.Path)
                .Select(file => new VirtualFileInformation(file));

            // ToList runs the query now and returns a list whose members later table changes do
            // not alter.
            return fileList.ToList();
        }

        private IVirtualFileSystemEntity GetFileByType(IEnumerable<IVirtualFileSystemEntity> entities, VirtualFileSystemEntityType virtualFileSystemEntityType)
        {
            return entities.Where(file => file.EntityType == virtualFileSystemEntityType).FirstOrDefault();
        }

        /// <summary>
        /// Waits for loading, stops the watcher, clears the tasks, and disposes every entity in
        /// every layer before emptying the table. Any exception ends the cleanup silently at that
        /// step. Both collections end as null, so later lookups find no table.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.WaitForLoad();

                _fileSystemWatcher?.Dispose();

                if (_virtualFileSystemTasks != null)
                {
                    foreach (var virtualFileSystemTask in _virtualFileSystemTasks)
                    {
                        virtualFileSystemTask.Dispose();
                    }

                    while (!_virtualFileSystemTasks.IsEmpty)
                    {
                        _virtualFileSystemTasks.TryTake(out var _);
                    }

                    _virtualFileSystemTasks = null;
                }

                if (_tableOfContents != null)
                {
                    foreach (var tableOfContentsKeyValuePair in _tableOfContents)
                    {
                        foreach (var kvp in tableOfContentsKeyValuePair.Value)
                            kvp.Value.Dispose();

                        tableOfContentsKeyValuePair.Value.Clear();
                    }

                    _tableOfContents.Clear();
                    _tableOfContents = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the Source of the entity that GetEntity picks, or null when no layer has the
        /// path.
        /// </summary>
        public string GetSourceFileName(string filePath)
        {
            var entity = this.GetEntity(filePath);

            return entity?.Source;
        }
    }
}
