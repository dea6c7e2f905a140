/*
 * Holds the two paths the hash cache is set up with, the manifest file and the working directory,
 * both injected by id. It also defines Item, one file's path, hash and last-modified time, with a
 * serializer that writes and reads those three fields by name.
 */
using System;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Pipeline
{
    // Maps local file paths to the content hash of the file, kept in a manifest file
    // (filehashes.xml) so that unchanged files are not hashed again.
    public class AssetHashCache
    {
        readonly string _manifestFilePath;
        readonly string _workingDirectory;

        /// <summary>
        /// Both strings come from the container by id, so bindings with the ids ManifestFilePath
        /// and WorkingDirectoryPath must exist before this can be constructed.
        /// </summary>
        public AssetHashCache(
            [Inject(Id="ManifestFilePath")] string manifestFilePath,
            [Inject(Id="WorkingDirectoryPath")] string workingDirectory)
        {
            _manifestFilePath = manifestFilePath;
            _workingDirectory = workingDirectory;
        }

        public class Item
        {
            public string FilePath;
            public string Hash;
            public DateTime LastModified;
        }

        public class ItemSerializer : SerializerSimple<Item>
        {
            public override void SerializeContents(Item value, ISerializationWriter writer)
            {
                writer.Write<string>("FilePath", value.FilePath);
                writer.Write<string>("Hash", value.Hash);
                writer.Write<DateTime>("LastModified", value.LastModified);
            }

            /// <summary>
            /// Reads the same three names that SerializeContents writes. The version argument is
            /// not consulted, so both methods must keep these names in step.
            /// </summary>
            public override void DeserializeContents(Item value, int version, ISerializationReader reader)
            {
                value.FilePath = reader.Read<string>("FilePath", false);
                value.Hash = reader.Read<string>("Hash", false);
                value.LastModified = reader.Read<DateTime>("LastModified", false);
            }
        }
    }
}
