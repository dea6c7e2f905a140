/*
 * Records one manifest entry as an immutable object that is either a reference to another entry's
 * key or a concrete asset with local and remote paths, a timestamp, a size and dependency ids. The
 * constructor is private, so entries come only from CreateReferenceEntry, CreateAssetEntry or the
 * nested Serializer. All three funnel into that constructor, which asserts that the key is not
 * Guid.Empty and that a reference does not point at its own key. The serializer writes every
 * constructor argument by name and reads the same names back to call the constructor again.
 */
using System;
using System.IO;
using ModestTree.Util;

#pragma warning disable 414

namespace ModestTree.Mellevo
{
    public class FileManifestEntry
    {
        public readonly EntryKey Key;
        public readonly SourceKey Source;

        // References will have these set.  The contents of the asset will then
        // be referred from the given entry
        public readonly EntryKey? ReferencedEntry;

        public readonly MtFileTypes FileType;
        public readonly bool IsListable;
        public readonly string LocalPath;
        public readonly string RemotePath;
        public readonly DateTime? LastModified;
        public readonly long? FileSize;
        public readonly Guid[] Dependencies;

        public readonly string DisplayName;
        public readonly string Language;
        public readonly bool IsValid;

        FileManifestEntry(
            EntryKey key,
            SourceKey source,
            EntryKey? referencedEntry,
            MtFileTypes fileType,
            bool isListable,
            string localPath,
            string remotePath,
            Guid[] dependencies,
            DateTime? lastModified,
            long? fileSize,
            string displayName,
            string language,
            bool isValid)
        {
            Assert.That(key != Guid.Empty);
            // Asset entries pass null here and skip the check, and a reference may not name its
            // own key.
            Assert.That(referencedEntry == null || referencedEntry != key);

            Key = key;
            Source = source;
            ReferencedEntry = referencedEntry;
            FileType = fileType;
            IsListable = isListable;
            LocalPath = localPath;
            RemotePath = remotePath;
            LastModified = lastModified;
            Dependencies = dependencies;
            FileSize = fileSize;
            DisplayName = displayName;
            Language = language;
            IsValid = isValid;
        }

        /// <summary>
        /// True exactly when ReferencedEntry has a value, as set by CreateReferenceEntry or by a
        /// deserialized record that carries one.
        /// </summary>
        public bool IsReference
        {
            get
            {
                return ReferencedEntry != null;
            }
        }

        /// <summary>
        /// File name part of LocalPath, e.g. "Assets/rock.fbx" gives "rock.fbx". Reference entries
        /// have a null LocalPath, for which Path.GetFileName returns null.
        /// </summary>
        public string LocalPathName
        {
            get
            {
                return Path.GetFileName(LocalPath);
            }
        }

        /// <summary>
        /// Reference entries store no paths, dependencies, timestamp, size, display name or
        /// language, and are created valid. They are the only factory-made entries that can be
        /// listable.
        /// </summary>
        public static FileManifestEntry CreateReferenceEntry(
            EntryKey key,
            SourceKey source,
            EntryKey referencedKey,
            MtFileTypes fileType,
            bool isListable)
        {
            return new FileManifestEntry(
                key, source, referencedKey, fileType, isListable, null, null, null, default(DateTime?), default(long?), null, null, true);
        }

        public static FileManifestEntry CreateAssetEntry(
            EntryKey key,
            SourceKey source,
            string localPath,
            string remotePath,
            Guid[] dependencies,
            DateTime lastModified,
            long fileSize,
            string displayName,
            string language,
            bool isValid = true)
        {
            // The type comes from the local path's extension, e.g. "rock.fbx" gives Model, and an
            // unmapped extension gives Unknown.
            var fileType = MtFileTypesUtil.GetFileTypeFromFileName(localPath);

            // Drop sub-second precision from lastModified, keeping its Kind.
            lastModified = new DateTime(lastModified.Year, lastModified.Month, lastModified.Day, lastModified.Hour, lastModified.Minute, lastModified.Second, lastModified.Kind);

            // Here listable is fixed to false and the referenced entry to null.
            return new FileManifestEntry(
                key, source, default(EntryKey?), fileType, false, localPath, remotePath, dependencies, lastModified, fileSize, displayName, language, isValid);
        }

        public class Serializer : Serializer<FileManifestEntry>
        {
            public override void SerializeConstructor(FileManifestEntry value, ISerializationWriter writer)
            {
                writer.Write("Key", value.Key);
                writer.Write("Source", value.Source);
                // The nullable struct goes through WriteStructNullable so that the null of asset
                // entries survives, and ReadStructNullable matches it on the read side.
                writer.WriteStructNullable("ReferencedEntry", value.ReferencedEntry);
                writer.Write("FileType", value.FileType);
                writer.Write("IsListable", value.IsListable);
                writer.Write("LocalPath", value.LocalPath);
                writer.Write("RemotePath", value.RemotePath);
                writer.Write("LastModified", value.LastModified);
                writer.Write("Dependencies", value.Dependencies);
                writer.Write("FileSize", value.FileSize);

                writer.Write("DisplayName", value.DisplayName);
                writer.Write("Language", value.Language);
                writer.Write("IsValid", value.IsValid);
            }

            /// <summary>
            /// The version argument is not consulted. The record is rebuilt through the private
            /// constructor, so its asserts run again on stored data.
            /// </summary>
            public override FileManifestEntry DeserializeConstructor(int version, ISerializationReader reader)
            {
                var key = reader.Read<EntryKey>("Key");
                var source = reader.Read<SourceKey>("Source");
                var referencedEntry = reader.ReadStructNullable<EntryKey>("ReferencedEntry");
                var fileType = reader.Read<MtFileTypes>("FileType");
                var isListable = reader.Read<bool>("IsListable");
                var localPath = reader.Read<string>("LocalPath");
                var remotePath = reader.Read<string>("RemotePath");
                // These are nullable because reference entries store neither a timestamp nor a
                // size.
                var lastModified = reader.Read<DateTime?>("LastModified");
                var dependencies = reader.Read<Guid[]>("Dependencies");
                var fileSize = reader.Read<long?>("FileSize");

                var displayName = reader.Read<string>("DisplayName");
                var language = reader.Read<string>("Language");
                var isValid = reader.Read<bool>("IsValid");

                return new FileManifestEntry(
                    key, source, referencedEntry, fileType, isListable, localPath, remotePath, dependencies, lastModified, fileSize, displayName, language, isValid);
            }
        }
    }
}
