/*
 * Pairs a source's asset key and primary content key with its project path, and derives the file
 * type and file name from that path on each access. Equality and hashing use only AssetKey, so two
 * instances with the same asset key but different paths or content keys collapse to one in sets
 * and dictionary keys. The nested Serializer writes the three values by name and rebuilds through
 * the public constructor.
 */
using System.IO;
using ModestTree.Util;

#pragma warning disable 414

namespace ModestTree.Mellevo
{
    public class FileManifestSource
    {
        public readonly SourceKey AssetKey;
        public readonly SourceKey PrimaryContentKey;
        public readonly string ProjectPath;

        public FileManifestSource(SourceKey assetKey, SourceKey contentKey, string projectPath)
        {
            AssetKey = assetKey;
            PrimaryContentKey = contentKey;
            ProjectPath = projectPath;
        }

        public MtFileTypes FileType
        {
            get
            {
                // Recomputed on every read, e.g. "Scenes/Intro.abscene" gives AbScene.
                return MtFileTypesUtil.GetFileTypeFromFileName(ProjectPath);
            }
        }

        public string ProjectPathName
        {
            get
            {
                return Path.GetFileName(ProjectPath);
            }
        }

        public override bool Equals(object obj)
        {
            // Compares AssetKey alone, so GetHashCode must keep hashing that same key for equal
            // objects to hash alike.
            return obj is FileManifestSource && this.AssetKey == ((FileManifestSource)obj).AssetKey;
        }

        public override int GetHashCode()
        {
            return this.AssetKey.GetHashCode();
        }

        public class Serializer : Serializer<FileManifestSource>
        {
            public override void SerializeConstructor(FileManifestSource value, ISerializationWriter writer)
            {
                writer.Write("AssetKey", value.AssetKey);
                writer.Write("PrimaryContentKey", value.PrimaryContentKey);
                writer.Write("ProjectPath", value.ProjectPath);
            }

            public override FileManifestSource DeserializeConstructor(int version, ISerializationReader reader)
            {
                var assetKey = reader.Read<SourceKey>("AssetKey");
                var contentKey = reader.Read<SourceKey>("PrimaryContentKey");
                var projectPath = reader.Read<string>("ProjectPath");

                return new FileManifestSource(assetKey, contentKey, projectPath);
            }
        }
    }
}
