using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Lists the sources of a content library and the entries made from them; a reference entry
    /// takes its contents from the entry it refers to.
    /// </summary>
    public partial class FileManifest
    {
        readonly List<FileManifestSource> _sources;
        readonly List<FileManifestEntry> _files;
        EntryKey _entrypoint;
        bool _containsErrors;

        public FileManifest(
            List<FileManifestSource> sources,
            List<FileManifestEntry> files,
            EntryKey entrypoint,
            bool containsErrors)
        {
            _sources = sources;
            _files = files;
            _entrypoint = entrypoint;
            _containsErrors = containsErrors;
        }

        public IReadOnlyList<FileManifestSource> Sources
        {
            get { return _sources; }
        }

        public IReadOnlyList<FileManifestEntry> Files
        {
            get { return _files; }
        }

        /// <summary>
        /// Null when no entry has the key.
        /// </summary>
        public FileManifestEntry FindEntry(EntryKey key)
        {
            return _files.FirstOrDefault(cur => cur.Key == key);
        }

        public FileManifestSource FindSource(SourceKey key)
        {
            return _sources.FirstOrDefault(cur => cur.AssetKey == key);
        }

        /// <summary>
        /// The source the entry was made from; null for a null entry.
        /// </summary>
        public FileManifestSource FindSource(FileManifestEntry entry)
        {
            return entry == null ? null : FindSource(entry.Source);
        }

        /// <summary>
        /// The source of the entry with this key, else the source with this key.
        /// </summary>
        public FileManifestSource ResolveSource(EntryKey key)
        {
            return FindSource(FindEntry(key)) ?? FindSource((SourceKey)(Guid)key);
        }

        /// <summary>
        /// Follows references to the entry that holds the contents; null when a reference points
        /// at an entry that is not in the manifest.
        /// </summary>
        public FileManifestEntry ResolveEntry(FileManifestEntry entry)
        {
            while (entry != null && entry.IsReference)
            {
                entry = FindEntry(entry.ReferencedEntry.Value);
            }

            return entry;
        }

        public IEnumerable<FileManifestEntry> FindListableEntriesByType(MtFileTypes fileType)
        {
            return _files.Where(cur => cur.IsListable && cur.FileType == fileType);
        }

        public class Serializer : Serializer<FileManifest>
        {
            public override void SerializeConstructor(FileManifest value, ISerializationWriter writer)
            {
                writer.Write("Sources", value._sources);
                writer.Write("Files", value._files);
                writer.Write("Entrypoint", value._entrypoint);
                writer.Write("ContainsErrors", value._containsErrors);
            }

            public override FileManifest DeserializeConstructor(int version, ISerializationReader reader)
            {
                var sources = reader.Read<List<FileManifestSource>>("Sources");
                var files = reader.Read<List<FileManifestEntry>>("Files");
                var entrypoint = reader.Read<EntryKey>("Entrypoint");
                var containsErrors = reader.Read<bool>("ContainsErrors");

                return new FileManifest(sources, files, entrypoint, containsErrors);
            }
        }
    }
}
