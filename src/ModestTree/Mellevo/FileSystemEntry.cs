/*
 * Immutable description of one project file or folder: a Guid key, dependency keys, a type, a
 * slash-separated project path, a modification time and a size. Folder paths end in '/', and the
 * path helpers rely on that by skipping the last character when they search for the parent
 * separator. The Change methods return new instances instead of mutating this one. The nested
 * Serializer reads the dependency and size fields only from version 155 on.
 */
using System;
using System.IO;
using System.Linq;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public partial class FileSystemEntry
    {
        public const string PathSeparator = "/";
        public static readonly Guid[] EmptyDependencies = new Guid[0];
        public readonly Guid Key;
        public readonly Guid[] Dependencies;
        public readonly MtFileTypes FileType;
        public readonly string ProjectPath;
        public readonly DateTime LastModified;
        public readonly long FileSize;

        public FileSystemEntry(
            Guid key,
            Guid[] dependencies,
            MtFileTypes fileType,
            string projectPath,
            DateTime lastModified = default(DateTime),
            long fileSize = 0)
        {
            Key = key;
            // Null dependencies become the shared empty array. Dependencies is therefore never
            // null, and all entries without dependencies share one zero-length array.
            Dependencies = dependencies ?? EmptyDependencies;
            FileType = fileType;
            ProjectPath = projectPath;
            LastModified = lastModified;
            FileSize = fileSize;
        }

        public bool IsFolder
        {
            get
            {
                return FileType == MtFileTypes.Folder;
            }
        }

        public FileSystemEntry ChangeLastModified(DateTime newValue)
        {
            return new FileSystemEntry(
                Key, Dependencies, FileType, ProjectPath, newValue, FileSize);
        }

        public FileSystemEntry ChangePath(string newValue)
        {
            return new FileSystemEntry(
                Key, Dependencies, FileType, newValue, LastModified, FileSize);
        }

        // Returned path is similar to a Url path, with a '/' at the end
        public string ParentFolderPath
        {
            get
            {
                int slashIndex;

                if (this.IsFolder)
                {
                    // Starting the search at Length - 2 skips a folder's trailing slash. For
                    // example, "/folder/foo/" finds the slash at index 7 and returns "/folder/",
                    // while the file "/blah.txt" finds index 0 and returns "/".
                    slashIndex = ProjectPath.LastIndexOf(PathSeparator, ProjectPath.Length - 2);
                }
                else
                {
                    slashIndex = ProjectPath.LastIndexOf(PathSeparator);
                }
                // If no slash then we are at root, which means it has no parent
                if (slashIndex == -1)
                {
                    return "";
                }

                return ProjectPath.Substring(0, slashIndex + 1);
            }
        }

        public string Extension
        {
            get
            {
                // Path.GetExtension includes the dot, for example ".gz" for "a.tar.gz", so the dot
                // is stripped to give "gz". A path without an extension gives "".
                var result = Path.GetExtension(ProjectPath);

                if (result == "")
                {
                    return "";
                }

                return result.Substring(1);
            }
        }

        public string BaseName
        {
            get
            {
                // For a folder the trailing slash of FileName is dropped, so "/folder/foo/" gives
                // "foo". For a file, "/folder/blah.txt" gives "blah".
                if (FileType == MtFileTypes.Folder)
                {
                    string result = this.FileName;
                    Assert.That(result.EndsWith("/"));
                    return result.Truncate(result.Length - 1);
                }

                Assert.That(!ProjectPath.EndsWith(PathSeparator));
                return Path.GetFileNameWithoutExtension(ProjectPath);
            }
        }

        public string FileName
        {
            get
            {
                // Folder names keep their trailing slash, so "/folder/foo/" gives "foo/". A file
                // path with no slash yields the whole path, because LastIndexOf returns -1 and the
                // substring then starts at 0.
                if (FileType == MtFileTypes.Folder)
                {
                    return ProjectPath.Substring(
                        ProjectPath.LastIndexOf(PathSeparator, ProjectPath.Length - 2) + 1);
                }
                
                return ProjectPath.Substring(ProjectPath.LastIndexOf(PathSeparator) + 1);
            }
        }

        public override bool Equals(object other)
        {
            // Anything that is not a FileSystemEntry, including null, is unequal. Otherwise the
            // FileSystemEntry-typed Equals overload decides.
            if (other is FileSystemEntry)
            {
                return Equals((FileSystemEntry)other);
            }

            return false;
        }

        public static bool operator ==(FileSystemEntry lhs, FileSystemEntry rhs)
        {
            if (System.Object.ReferenceEquals(lhs, rhs))
            {
                return true;
            }

            // Casting to object makes these null tests use reference comparison instead of
            // re-entering this operator. The ReferenceEquals check above already returns true when
            // both sides are null.
            if (((object)lhs == null) || ((object)rhs == null))
            {
                return false;
            }

            return lhs.Equals(rhs);
        }

        public static bool operator !=(FileSystemEntry lhs, FileSystemEntry rhs)
        {
            return !(lhs == rhs);
        }

        #region Serialization

        public class Serializer : Serializer<FileSystemEntry>
        {
            public override void SerializeConstructor(FileSystemEntry value, ISerializationWriter writer)
            {
                writer.Write("Key", value.Key);
                writer.Write("FileType", value.FileType);
                writer.Write("ProjectPath", value.ProjectPath);
                writer.Write("LastModified", value.LastModified);
                writer.WriteSet("Dependency", value.Dependencies);
                writer.Write("FileSize", value.FileSize);
            }

            public override FileSystemEntry DeserializeConstructor(int version, ISerializationReader reader)
            {
                var key = reader.Read<Guid>("Key");
                var fileType = reader.Read<MtFileTypes>("FileType");
                var projectPath = reader.Read<string>("ProjectPath");
                var lastModified = reader.Read<DateTime>("LastModified");

                Guid[] dependencies;
                long fileSize;

                // Data below version 155 has no Dependency or FileSize fields, so these default to
                // the shared empty array and zero.
                if (version < 155)
                {
                    dependencies = EmptyDependencies;
                    fileSize = 0;
                }
                else
                {
                    dependencies = reader.ReadSet<Guid>("Dependency").ToArray();
                    fileSize = reader.Read<long>("FileSize");
                }

                return new FileSystemEntry(
                    key, dependencies, fileType, projectPath, lastModified, fileSize);
            }
        }
        #endregion
    }
}
