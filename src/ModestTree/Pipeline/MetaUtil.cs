/*
 * Wraps one SerializationManager so every serialize and deserialize call runs under a single lock,
 * and builds cloning on top of it as a binary round trip through a shared memory buffer. It also
 * reads and writes meta files as XML, turns a file that holds only a Guid or an older
 * DefaultFileMeta into a MetaFile, and gives a MetaFile fresh keys. Its last methods flatten a
 * MetaNode subtree into protocol meta entries, each pointing by index into a list of content
 * entries that is filled in as needed.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using ModestTree.Util;
using Zenject;
using Assert = ModestTree.Assert;
using System.Collections.Generic;
using ModestTree.Mellevo;

namespace ModestTree.Pipeline
{
    public class MetaUtil
    {
        public MetaUtil(
            [Inject(Id = "MetaSerializationManager")]
            SerializationManager metaSerializationManager)
        {
            _metaSerializationManager = metaSerializationManager;
        }

        public SerializationManager MetaSerializationManager
        {
            get { return _metaSerializationManager; }
        }

        /// <summary>
        /// Every serialization member takes _lock, so callers on different threads reach the
        /// manager one at a time.
        /// </summary>
        public XElement SerializeToXml(string rootName, object rootObject, string relativeToDirectory = null)
        {
            lock (_lock)
            {
                return _metaSerializationManager.SerializeToXml(rootName, rootObject, null, relativeToDirectory);
            }
        }

        public void SerializeToBinary(object rootObject, Stream stream, string relativeToDirectory = null)
        {
            lock (_lock)
            {
                _metaSerializationManager.SerializeToBinary(rootObject, stream, relativeToDirectory);
            }
        }

        public byte[] SerializeToBinaryArray(object rootObject, string relativeToDirectory = null)
        {
            lock (_lock)
            {
                return _metaSerializationManager.SerializeToBinaryArray(rootObject, relativeToDirectory);
            }
        }

        public T DeserializeFromXml<T>(string xmlStr, string relativeToDirectory = null)
        {
            lock (_lock)
            {
                return _metaSerializationManager.DeserializeFromXml<T>(xmlStr, relativeToDirectory);
            }
        }

        public object DeserializeFromXml(string xmlStr, string relativeToDirectory = null)
        {
            lock (_lock)
            {
                return _metaSerializationManager.DeserializeFromXml(xmlStr, relativeToDirectory);
            }
        }

        public object DeserializeFromBinary(Stream stream, string relativeToDirectory = null)
        {
            lock (_lock)
            {
                return _metaSerializationManager.DeserializeFromBinary(stream, relativeToDirectory);
            }
        }

        public object DeserializeFromBinary(byte[] bytes, string relativeToDirectory = null)
        {
            lock (_lock)
            {
                return _metaSerializationManager.DeserializeFromBinary(bytes, relativeToDirectory);
            }
        }

        public T DeserializeFromBinary<T>(Stream stream, string relativeToDirectory = null)
        {
            lock (_lock)
            {
                return _metaSerializationManager.DeserializeFromBinary<T>(stream, relativeToDirectory);
            }
        }

        public T DeserializeFromBinary<T>(byte[] bytes, string relativeToDirectory = null)
        {
            lock (_lock)
            {
                return _metaSerializationManager.DeserializeFromBinary<T>(bytes, relativeToDirectory);
            }
        }

        /// <summary>
        /// A null source returns null before locking. Otherwise the object is written into
        /// _cloneBuffer from position 0, rewound and read back as T. The nested SerializeToBinary
        /// and DeserializeFromBinary calls take _lock again on the same thread, which C# locks
        /// allow.
        /// </summary>
        public T Clone<T>(T source) where T : class
        {
            if (source == null)
            {
                return null;
            }

            lock (_lock)
            {
                try
                {
                    Assert.That(_cloneBuffer.Position == 0);
                    SerializeToBinary(source, _cloneBuffer);
                    _cloneBuffer.Position = 0;
                    return DeserializeFromBinary<T>(_cloneBuffer);
                }
                finally
                {
                    // Rewinding in finally keeps the position-zero assert true for the next clone
                    // even if serialization throws. The stream's length is never reset, so bytes
                    // from a larger earlier clone can remain past the new data.
                    _cloneBuffer.Position = 0;
                }
            }
        }

        /// <summary>
        /// Same round trip, but the given manager does the work; this instance's lock and buffer
        /// are still used, so these calls are serialized with every other clone.
        /// </summary>
        public T Clone<T>(T source, SerializationManager serializationManager) where T : class
        {
            if (source == null)
            {
                return null;
            }

            lock (_lock)
            {
                try
                {
                    Assert.That(_cloneBuffer.Position == 0);
                    serializationManager.SerializeToBinary(source, _cloneBuffer);
                    _cloneBuffer.Position = 0;
                    return serializationManager.DeserializeFromBinary<T>(_cloneBuffer);
                }
                finally
                {
                    _cloneBuffer.Position = 0;
                }
            }
        }

        /// <summary>
        /// With no config, the copy keeps whatever configuration and explicit flag the round trip
        /// produced. With a config, the binding is marked explicit, and cloneConfig decides whether
        /// it gets a deep copy or the caller's instance itself, so later edits to config show
        /// through the binding.
        /// </summary>
        public BindingDeclaration Clone(BindingDeclaration source, PipelineConfiguration config = null, bool cloneConfig = true)
        {
            // A null source yields null here, which is returned unchanged when config is null.
            var binding = Clone(source);

            if (config != null)
            {
                binding.IsExplicitConfiguration = true;

                if (cloneConfig)
                {
                    // Make a copy, because we don't want the serialized config to impact this
                    binding.Configuration = Clone(config);

                    // Force copy over values in the passed in config that are not serialized
                    foreach (var prop in config)
                    {
                        if (!prop.IsSerialized)
                        {
                            binding.Configuration[prop.Key] = prop;
                        }
                    }
                }
                else
                {
                    binding.Configuration = config;
                }
            }

            return binding;
        }

        /// <summary>
        /// Reads the whole stream as text. Text that parses as a Guid becomes a new meta for that
        /// key. Otherwise it is deserialized from XML, and a DefaultFileMeta is converted through
        /// its Asset. Any other object must be a MetaFile, or the cast throws. Every exception is
        /// logged as a warning and rethrown.
        /// </summary>
        public MetaFile ReadMetaFile(Stream stream)
        {
            try
            {
                string contents;

                // leaveOpen is true, so the caller keeps ownership of the stream; the path
                // overload disposes it there. Default encoding is used unless a byte order mark
                // says otherwise.
                using (var reader = new StreamReader(stream, Encoding.Default, true, 8192, true))
                {
                    contents = reader.ReadToEnd();
                }

                Guid key;

                if (Guid.TryParse(contents, out key))
                {
                    return PipelineUtil.CreateMeta(key);
                }

                var obj = DeserializeFromXml(contents);
                var old = obj as DefaultFileMeta;

                if (old != null)
                {
                    return PipelineUtil.CreateMeta(old.Asset);
                }
                else
                {
                    return (MetaFile)obj;
                }
            }
            catch (Exception e)
            {
                Log.WarnException("failed to load meta due to exception", e);
                throw;
            }
        }

        public void WriteMetaFile(Stream stream, MetaFile metaFile)
        {
            // The root element is named MetaInfo, which is the form the XML branch of ReadMetaFile
            // deserializes.
            var elem = SerializeToXml("MetaInfo", metaFile);

            elem.Save(stream);
        }

        public MetaFile ReadMetaFile(string fullPath)
        {
            using (var stream = PathUtil.OpenRead(fullPath))
            {
                return ReadMetaFile(stream);
            }
        }

        public void WriteMetaFile(string fullPath, MetaFile metaFile)
        {
            // File.Create overwrites an existing file at this path.
            using (var stream = File.Create(fullPath))
            {
                WriteMetaFile(stream, metaFile);
            }
        }

        /// <summary>
        /// Returns null, after a warning, when the handle reports no meta file, so callers must
        /// handle a null result.
        /// </summary>
        public async Task<MetaFile> ReadMetaFile(PipelineLog log, System.Threading.CancellationToken cancel, ContentProvider metaHandle)
        {
            if (metaHandle.MetaExists)
            {
                using (var stream = await metaHandle.GetMetaReadStream(log, cancel))
                {
                    return ReadMetaFile(stream);
                }
            }
            else
            {
                log.Warn("Meta file for {0} not found", metaHandle.LocalPath);
                return null;
            }
        }

        /// <summary>
        /// A read-only handle only gets a warning, and nothing is written.
        /// </summary>
        public async Task WriteMetaFile(PipelineLog log, System.Threading.CancellationToken cancel, ContentProvider metaHandle, MetaFile metaFile)
        {
            if (!metaHandle.IsReadOnly)
            {
                using (var stream = await metaHandle.GetMetaWriteStream(log, cancel))
                {
                    WriteMetaFile(stream, metaFile);
                }
            }
            else
            {
                log.Warn("Meta file for {0} is read-only", metaHandle.LocalPath);
            }
        }

        /// <summary>
        /// Gives the meta and each of its assets a new Guid while keeping the asset names, and
        /// assigning Binding and Configs directly instead of cloning them. The self ReferenceKey is
        /// remapped to the new key of whichever asset held the old one. For example, if
        /// Self.ReferenceKey equalled asset "a"'s old key, it becomes "a"'s new key. If no asset
        /// matches, it keeps the new MetaFile's initial value.
        /// </summary>
        public MetaFile RegenerateMetaKeys(MetaFile existingMeta)
        {
            var newMeta = new MetaFile();
            newMeta.Self.Key = Guid.NewGuid();
            newMeta.Self.Binding = existingMeta.Self.Binding;
            newMeta.Self.Configs = existingMeta.Self.Configs;

            foreach (var pair in existingMeta.Assets)
            {
                var childMeta = new MetaAsset();
                newMeta.Assets.Add(pair.Key, childMeta);
                childMeta.Key = Guid.NewGuid();
                childMeta.Binding = pair.Value.Binding;
                childMeta.Configs = pair.Value.Configs;

                if (pair.Value.Key == existingMeta.Self.ReferenceKey)
                {
                    newMeta.Self.ReferenceKey = childMeta.Key;
                }
            }

            return newMeta;
        }

        /// <summary>
        /// Appends one entry per content of the file system and never clears the list, so earlier
        /// entries keep their indices.
        /// </summary>
        public void PopulateFileSystemEntries(List<PipelineProtocol.ContentEntry> list, IFileSystemProvider fileSystem)
        {
            foreach (var content in fileSystem.GetContents())
            {
                list.Add(new PipelineProtocol.ContentEntry()
                {
                    ProjectKey = fileSystem.ProjectKey,
                    Commit = fileSystem.Commit,
                    Hash = content.Hash,
                    LastModified = content.LastModified,
                    Path = content.LocalPath,
                    IsDirectory = content.IsDirectory,
                    MetaExists = content.MetaExists
                });
            }
        }

        /// <summary>
        /// Returns -1 when the node has no content or its content is imported. Otherwise it looks
        /// for an entry matching project key, commit, path and hash. On a miss it appends the
        /// node's whole file system and searches only the new part. For example, with 10 entries
        /// and no match, appending 5 means indices 10 to 14 are checked. It throws if the entry is
        /// still not found.
        /// </summary>
        public int FindContentEntryIndex(List<PipelineProtocol.ContentEntry> list, MetaNode node)
        {
            if (node.Content == null)
            {
                return -1;
            }

            if (node.Content.FileSystem is ImportedFileSystemProvider)
            {
                // we never store imported files in the meta registry
                // instead it's up to the imports to store them on demand
                return -1;
            }

            // Update the index for the node's content
            for (int i = 0; i < list.Count; ++i)
            {
                var entry = list[i];

                if (entry.ProjectKey == node.Content.FileSystem.ProjectKey
                    && entry.Commit == node.Content.FileSystem.Commit
                    && entry.Path == node.Content.LocalPath
                    && entry.Hash == node.Content.Hash)
                {
                    return i;
                }
            }

            // Rebuild cache to try to find it
            var prevCount = list.Count;

            // This appends every entry of the provider, not just this node's, so a later node from
            // the same file system can match without another rebuild.
            PopulateFileSystemEntries(list, node.Content.FileSystem);

            for (int i = prevCount; i < list.Count; ++i)
            {
                var entry = list[i];

                if (entry.ProjectKey == node.Content.FileSystem.ProjectKey
                    && entry.Commit == node.Content.FileSystem.Commit
                    && entry.Path == node.Content.LocalPath
                    && entry.Hash == node.Content.Hash)
                {
                    return i;
                }
            }

            throw Assert.CreateException(
                "failed to find content entry for node");
        }

        /// <summary>
        /// Adds the node before its children, depth-first. relativeTo defaults to the first node
        /// and is passed down unchanged, so every path is measured from where the walk started.
        /// ImportFrom holds the asset key of the node's primary content node, and ContentIndex is
        /// -1 when the node has no stored content.
        /// </summary>
        public void PopulateMetaEntries(
            List<PipelineProtocol.MetaEntry> metaList,
            List<PipelineProtocol.ContentEntry> contentList, MetaNode node, MetaNode relativeTo = null)
        {
            // We don't want the root node path to be included in the node path
            relativeTo = relativeTo ?? node;

            var importNode = node.FindPrimaryContentNode();

            metaList.Add(new PipelineProtocol.MetaEntry()
            {
                MetaTreePath = node.GetPathFromParent(relativeTo),
                ImportFrom = importNode.AssetKey,
                AssetKey = node.AssetKey,
                ReferenceKey = node.ReferenceKey,
                Binding = node.BindingKey,
                Configs = node.Configs,
                ContentIndex = FindContentEntryIndex(contentList, node),
            });

            foreach (var child in node.Children)
            {
                PopulateMetaEntries(metaList, contentList, child, relativeTo);
            }
        }

        readonly SerializationManager _metaSerializationManager;
        /// <summary>
        /// Shared by both Clone overloads. It is touched only under _lock and is left at position
        /// zero between uses.
        /// </summary>
        readonly MemoryStream _cloneBuffer = new MemoryStream();

        readonly object _lock = new object();
    }
}
