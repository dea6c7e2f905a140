/*
 * Holds a list of project file entries, a path list of equal length, a Guid-to-Guid reference map,
 * an error flag and an optional entry point, and answers lookups over them. FindParent takes an
 * entry's ParentFolderPath and matches it against the other entries' project paths without regard
 * to case, and it accepts a folder path with or without its trailing slash. The nested Serializer
 * writes each field under a fixed name. It rebuilds the manifest through the constructor, so the
 * count check there also runs on data that is read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public partial class FileManifest
    {
        readonly List<FileSystemEntry> _files;
        readonly List<string> _paths;
        FileSystemEntry _entrypoint;
        readonly Dictionary<Guid, Guid> _references;
        bool _containsErrors;

        public FileManifest(
            List<FileSystemEntry> files,
            List<string> paths,
            Dictionary<Guid, Guid> references,
            bool containsErrors,
            FileSystemEntry entrypoint)
        {
            // Only the two counts are compared. A mismatch fails here, and this includes a
            // manifest that is being deserialized.
            Assert.That(files.Count == paths.Count);
            _files = files;
            _paths = paths;

            _entrypoint = entrypoint;
            _references = references;
            _containsErrors = containsErrors;
        }

        public FileSystemEntry Entrypoint
        {
            get
            {
                return _entrypoint;
            }
        }

        public bool ContainsErrors
        {
            get
            {
                return _containsErrors;
            }
        }

        public int Count
        {
            get
            {
                return _files.Count;
            }
        }

        /// <summary>
        /// Returns the held list itself, not a copy, so later changes made through the list passed
        /// to the constructor show up here.
        /// </summary>
        public IReadOnlyList<FileSystemEntry> Files
        {
            get
            {
                return _files;
            }
        }

        public IReadOnlyList<string> Paths
        {
            get
            {
                return _paths;
            }
        }

        public IReadOnlyDictionary<Guid, Guid> References
        {
            get
            {
                return _references;
            }
        }

        /// <summary>
        /// Traced: the child "/folder/blah.txt" gives the parent folder "/folder/", which is
        /// trimmed to "/folder" and matches an entry at "/folder" or "/folder/". The child
        /// "/blah.txt" gives "/", so the search is for an entry at "" or "/". Only a path with no
        /// slash gives "" and a null result. If a parent path exists but no entry matches it, First
        /// throws InvalidOperationException.
        /// </summary>
        public FileSystemEntry FindParent(FileSystemEntry child)
        {
            // Samples:
            //     a) /blah.txt
            //     b) /folder/blah.txt
            //     c) /folder/foo/
            var parentFolder = child.ParentFolderPath;

            if (parentFolder != "")
            {
                Assert.That(parentFolder[parentFolder.Length - 1] == '/');

                // Remove ending '/' to match results of FileName
                var parentFile = parentFolder.Substring(0, parentFolder.Length - 1);

                return _files.First(cur => FindFilter(parentFile, cur.ProjectPath));
            }

            return null;
        }

        /// <summary>
        /// True when check equals parentFile ignoring case, or when check is exactly one character
        /// longer, ends in '/' and starts with parentFile. For example, "/Folder" accepts "/folder"
        /// and "/folder/" but rejects "/folder2".
        /// </summary>
        static bool FindFilter(string parentFile, string check)
        {
            if (check.Length == parentFile.Length)
            {
                return string.Equals(check, parentFile, StringComparison.OrdinalIgnoreCase);
            }

            return check.Length == parentFile.Length + 1 && check[check.Length - 1] == '/' && check.StartsWith(parentFile, StringComparison.OrdinalIgnoreCase);
        }

        public List<FileSystemEntry> GetFilesOfType(MtFileTypes fileType)
        {
            return _files.Where(cur => cur.FileType == fileType).ToList();
        }

        /// <summary>
        /// Returns the latest LastModified among the entry point and every file. The entry point is
        /// counted on its own, so its time is included even if it is not in Files. With no entry
        /// point and no files the result is default(DateTime), which is DateTime.MinValue.
        /// </summary>
        public DateTime GetLastModifiedTime()
        {
            var lastModifiedTime = new DateTime();

            if (this.Entrypoint != null)
            {
                lastModifiedTime = this.Entrypoint.LastModified;
            }

            foreach (var entry in Files)
            {
                if (entry.LastModified > lastModifiedTime)
                {
                    lastModifiedTime = entry.LastModified;
                }
            }

            return lastModifiedTime;
        }

        #region Serialization

        public class Serializer : Serializer<FileManifest>
        {
            public override void SerializeConstructor(FileManifest value, ISerializationWriter writer)
            {
                writer.Write("Files", value._files);
                writer.Write("Paths", value._paths);
                writer.Write("References", value._references);
                writer.Write("ContainsErrors", value._containsErrors);
                writer.Write("Entrypoint", value._entrypoint);
            }

            public override FileManifest DeserializeConstructor(int version, ISerializationReader reader)
            {
                var files = reader.Read<List<FileSystemEntry>>("Files");
                var paths = reader.Read<List<string>>("Paths");
                var references = reader.Read<Dictionary<Guid, Guid>>("References");
                var containsErrors = reader.Read<bool>("ContainsErrors");
                var entrypoint = reader.Read<FileSystemEntry>("Entrypoint");

                return new FileManifest(
                    files, paths, references, containsErrors, entrypoint);
            }
        }

        #endregion
    }
}
