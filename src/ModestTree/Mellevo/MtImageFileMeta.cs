/*
 * Metadata for an image asset: texture settings, a UseForTexture flag, and no sub-assets. The
 * nested Serializer writes the base fields plus both image fields and reads them back, using
 * defaults that depend on the stored version.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class MtImageFileMeta : FileMetaBase
    {
        public class Serializer : Serializer<MtImageFileMeta>
        {
            /// <summary>
            /// ForceUpdate and LastModifiedTime are not written, so on load ForceUpdate comes only
            /// from the version checks.
            /// </summary>
            public override void SerializeConstructor(MtImageFileMeta value, ISerializationWriter writer)
            {
                writer.Write("Asset", value.Asset);
                writer.Write("Type", value.Type);
                writer.Write("FileName", value.FileName);
                writer.Write("RequiredAssets", value.RequiredAssets);
                writer.Write("TextureSettings", value.TextureSettings);
                writer.Write("UseForTexture", value.UseForTexture);
            }

            /// <summary>
            /// For example, a version 70 file has RequiredAssets and TextureSettings read and
            /// UseForTexture set to false because 70 is below 71. ForceUpdate is true unless 70
            /// equals SerializationVersion.Value.
            /// </summary>
            public override MtImageFileMeta DeserializeConstructor(int version, ISerializationReader reader)
            {
                var meta = new MtImageFileMeta();
                var asset = reader.Read<Guid>("Asset");
                var type = reader.Read<MtFileTypes>("Type");
                var fileName = reader.Read<string>("FileName");
                var lastModifiedTime = DateTime.UtcNow;
                if (version < 72)
                {
                    lastModifiedTime = reader.Read<DateTime>("LastModifiedTime");
                }

                meta.Asset = asset;
                meta.Type = type;
                meta.FileName = fileName;

                if (version < 66)
                {
                    meta.RequiredAssets = new List<Guid>();
                    meta.ForceUpdate = true;
                }
                else
                {
                    meta.RequiredAssets = reader.Read<List<Guid>>("RequiredAssets");
                }

                meta.TextureSettings = reader.Read<TextureSettings>("TextureSettings");

                // Versions below 71 stored no UseForTexture flag, so it defaults to false.
                if (version < 71)
                {
                    meta.UseForTexture = false;
                }
                else
                {
                    meta.UseForTexture = reader.Read<bool>("UseForTexture");
                }

                // No stored flag is read, so at the current version ForceUpdate keeps the
                // constructor's false unless the version-66 branch set it.
                if (version != SerializationVersion.Value)
                {
                    meta.ForceUpdate = true;
                }

                return meta;
            }
        }

        public bool UseForTexture {get; set;}

        public TextureSettings TextureSettings { get; set; }

        /// <summary>
        /// Image metas have no sub-assets, so the cached map is always empty.
        /// </summary>
        protected override void GetSubAssets()
        {
            _subAssets = new Dictionary<Guid, FileMetaBase>();
        }

        public MtImageFileMeta()
        {
            UseForTexture = false;
        }

        public MtImageFileMeta(Guid asset, MtFileTypes type, string fileName) : base(asset, type, fileName)
        {
            UseForTexture = false;
        }
    }
}
