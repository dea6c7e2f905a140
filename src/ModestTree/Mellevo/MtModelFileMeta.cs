/*
 * Metadata for a model asset, holding two maps from Guid to a Guid/float pair for mesh and
 * collider reduction parameters, and no sub-assets. The nested Serializer writes both maps as
 * lists of pairs. On load it leaves them empty for files older than version 69.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class MtModelFileMeta : FileMetaBase
    {
        public class Serializer : Serializer<MtModelFileMeta>
        {
            /// <summary>
            /// ToList is called on both maps, so neither may be null; Init sets both, but their
            /// setters are public. ForceUpdate and LastModifiedTime are not written.
            /// </summary>
            public override void SerializeConstructor(MtModelFileMeta value, ISerializationWriter writer)
            {
                writer.Write("Asset", value.Asset);
                writer.Write("Type", value.Type);
                writer.Write("FileName", value.FileName);
                writer.Write("RequiredAssets", value.RequiredAssets);
                writer.Write("MeshReductionParams", value.MeshReductionParams.ToList());
                writer.Write("ColliderMeshReductionParams", value.ColliderMeshReductionParams.ToList());
            }

            /// <summary>
            /// For example, a version 68 file reads LastModifiedTime (68 is below 72) and
            /// RequiredAssets (68 is at least 66). It skips both reduction maps (68 is below 69),
            /// so they stay the empty dictionaries made by Init, and it is flagged ForceUpdate.
            /// </summary>
            public override MtModelFileMeta DeserializeConstructor(int version, ISerializationReader reader)
            {
                var asset = reader.Read<Guid>("Asset");
                var type = reader.Read<MtFileTypes>("Type");
                var fileName = reader.Read<string>("FileName");
                var lastModifiedTime = DateTime.UtcNow;
                if (version < 72)
                {
                    lastModifiedTime = reader.Read<DateTime>("LastModifiedTime");
                }

                var meta = new MtModelFileMeta();
                meta.Asset = asset;
                meta.Type = type;
                meta.FileName = fileName;
                meta.LastModifiedTime = lastModifiedTime;

                if (version < 66)
                {
                    meta.RequiredAssets = new List<Guid>();
                    meta.ForceUpdate = true;
                }
                else
                {
                    meta.RequiredAssets = reader.Read<List<Guid>>("RequiredAssets");
                }

                // Before version 69 no reduction maps were stored, so the empty ones from the
                // constructor remain and ForceUpdate is set.
                if (version < 69)
                {
                    meta.ForceUpdate = true;
                }
                else
                {
                    // ToDictionary throws if a stored list repeats a key Guid.
                    meta.MeshReductionParams = reader.Read<List<KeyValuePair<Guid, KeyValuePair<Guid, float>>>>("MeshReductionParams")
                        .ToDictionary(x => x.Key, x => x.Value);

                    meta.ColliderMeshReductionParams = reader.Read<List<KeyValuePair<Guid, KeyValuePair<Guid, float>>>>("ColliderMeshReductionParams")
                        .ToDictionary(x => x.Key, x => x.Value);
                }

                // ForceUpdate is neither written nor read, so at the current version it stays
                // false unless an earlier branch set it.
                if (version != SerializationVersion.Value)
                {
                    meta.ForceUpdate = true;
                }

                return meta;
            }
        }

        public Dictionary<Guid, KeyValuePair<Guid, float>> MeshReductionParams { get; set; }
        public Dictionary<Guid, KeyValuePair<Guid, float>> ColliderMeshReductionParams { get; set; }

        public MtModelFileMeta()
        {
            Init();
        }

        public MtModelFileMeta(Guid asset, MtFileTypes type, string fileName) : base(asset, type, fileName)
        {
            Init();
        }

        private void Init()
        {
            MeshReductionParams = new Dictionary<Guid, KeyValuePair<Guid, float>>();
            ColliderMeshReductionParams = new Dictionary<Guid, KeyValuePair<Guid, float>>();
        }

        /// <summary>
        /// Models report no sub-assets; the cached map is always empty.
        /// </summary>
        protected override void GetSubAssets()
        {
            _subAssets = new Dictionary<Guid, FileMetaBase>();
        }
    }
}
