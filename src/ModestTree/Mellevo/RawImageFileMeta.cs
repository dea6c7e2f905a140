/*
 * Describes a raw image asset whose metadata holds a map of named texture metas, each also exposed
 * as a sub-asset keyed by its own Asset guid. The nested Serializer writes the base fields and the
 * texture map as named values. It reads them back with version checks, filling in defaults for
 * fields that older versions lack and flagging the meta for update when the version differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class RawImageFileMeta : FileMetaBase
    {
        public RawImageFileMeta()
        {
            Init();
        }

        public RawImageFileMeta(
            Guid asset,
            MtFileTypes type,
            string fileName)
            : base(asset, type, fileName)
        {
            Init();
        }

        public Dictionary<string, MtImageFileMeta> TextureFileMetas { get; set; }

        /// <summary>
        /// Both constructors call this, so TextureFileMetas is never null after construction.
        /// </summary>
        void Init()
        {
            TextureFileMetas = new Dictionary<string, MtImageFileMeta>();
        }

        /// <summary>
        /// Rebuilds the sub-asset map from scratch on each call; Dictionary.Add throws if two
        /// texture metas share an Asset guid.
        /// </summary>
        protected override void GetSubAssets()
        {
            _subAssets = new Dictionary<Guid, FileMetaBase>();

            foreach (var keyValue in TextureFileMetas)
            {
                _subAssets.Add(keyValue.Value.Asset, keyValue.Value);
            }
        }

        public class Serializer : Serializer<RawImageFileMeta>
        {
            public override void SerializeConstructor(RawImageFileMeta value, ISerializationWriter writer)
            {
                writer.Write("Asset", value.Asset);
                writer.Write("Type", value.Type);
                writer.Write("FileName", value.FileName);
                writer.Write("RequiredAssets", value.RequiredAssets);
                writer.Write("ForceUpdate", value.ForceUpdate);

                // The map is written as a list of key-value pairs, which DeserializeConstructor
                // reads back into a dictionary.
                writer.Write(
                    "TextureFileMetas", value.TextureFileMetas.ToList());
            }

            public override RawImageFileMeta DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                var asset = reader.Read<Guid>("Asset");
                var type = reader.Read<MtFileTypes>("Type");
                var fileName = reader.Read<string>("FileName");

                // Versions below 72 stored LastModifiedTime, so version 70 reads the stored value;
                // newer data takes the current UTC time on load.
                var lastModifiedTime = DateTime.UtcNow;
                if (version < 72)
                {
                    lastModifiedTime = reader.Read<DateTime>("LastModifiedTime");
                }

                var textureFileMetas = reader.Read<List<KeyValuePair<string, MtImageFileMeta>>>("TextureFileMetas");

                var meta = new RawImageFileMeta();
                meta.Asset = asset;
                meta.Type = type;
                meta.FileName = fileName;
                meta.LastModifiedTime = lastModifiedTime;
                meta.TextureFileMetas = textureFileMetas.ToDictionary(x => x.Key, x => x.Value);

                // Before version 66 there were no required assets, so an empty list is used and
                // ForceUpdate is set.
                if (version < 66)
                {
                    meta.RequiredAssets = new List<Guid>();
                    meta.ForceUpdate = true;
                }
                else
                {
                    meta.RequiredAssets = reader.Read<List<Guid>>("RequiredAssets");
                }

                // ForceUpdate is read from the data only when the version equals
                // SerializationVersion.Value; any other version forces an update, overriding
                // whatever was set above.
                if (version != SerializationVersion.Value)
                {
                    meta.ForceUpdate = true;
                }
                else
                {
                    meta.ForceUpdate = reader.Read<bool>("ForceUpdate");
                }

                return meta;
            }
        }
    }
}
