/*
 * Metadata for an Fbx asset, plus per-name metadata for its models, textures, materials, meshes
 * and animations, and a list and name-to-Guid map of external textures. The nested Serializer
 * writes each dictionary as a list of key/value pairs and rebuilds the dictionaries on load. It
 * upgrades older layouts according to the stored version number. GetSubAssets flattens the five
 * metadata dictionaries into one Guid-keyed map, which FileMetaBase.SubAssets builds on first
 * access and then caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class FbxFileMeta : FileMetaBase
    {
        /// <summary>
        /// Keyed by string; when loading files older than version 69, these entries are converted
        /// from stored DefaultFileMeta records.
        /// </summary>
        public Dictionary<string, MtModelFileMeta> MtModelFileMeta { get; set; }

        public Dictionary<string, MtImageFileMeta> TextureFileMetas { get; set; } 
        public Dictionary<string, DefaultFileMeta> MaterialFileMetas { get; set; }
        public Dictionary<string, DefaultFileMeta> MeshFileMetas { get; set; }
        public Dictionary<string, DefaultFileMeta> AnimationFileMetas { get; set; }

        /// <summary>
        /// Private setters: only Init and the nested Serializer assign these two members, so
        /// outside code can change their contents but cannot replace them.
        /// </summary>
        public List<string> ExternalTextures { get; private set; }
        public Dictionary<string, Guid> ExternalTexturesMap { get; private set; }

        public class Serializer : Serializer<FbxFileMeta>
        {
            /// <summary>
            /// Every dictionary goes through ToList, so each one must be non-null here. Init sets
            /// them all, but the metadata dictionaries have public setters. LastModifiedTime is not
            /// written.
            /// </summary>
            public override void SerializeConstructor(FbxFileMeta value, ISerializationWriter writer)
            {
                writer.Write("Asset", value.Asset);
                writer.Write("Type", value.Type);
                writer.Write("FileName", value.FileName);
                writer.Write("RequiredAssets", value.RequiredAssets);
                writer.Write("ForceUpdate", value.ForceUpdate);

                writer.Write("MtModelFileMeta", value.MtModelFileMeta.ToList());
                writer.Write("TextureFileMetas", value.TextureFileMetas.ToList());
                writer.Write("MaterialFileMetas", value.MaterialFileMetas.ToList());
                writer.Write("MeshFileMetas", value.MeshFileMetas.ToList());
                writer.Write("AnimationFileMetas", value.AnimationFileMetas.ToList());

                writer.Write("ExternalTextures", value.ExternalTextures);
                writer.Write("ExternalTexturesMap", value.ExternalTexturesMap.ToList());
            }

            /// <summary>
            /// Which fields exist depends on the stored version: LastModifiedTime only below 72,
            /// full MtModelFileMeta records only from 69, RequiredAssets from 66, and external
            /// textures from 67. For example, a version 68 file gets its LastModifiedTime read, its
            /// model entries converted with empty reduction maps, and its RequiredAssets and
            /// external textures read. ForceUpdate is true unless 68 equals
            /// SerializationVersion.Value.
            /// </summary>
            public override FbxFileMeta DeserializeConstructor(int version, ISerializationReader reader)
            {
                var meta = new FbxFileMeta();

                var asset = reader.Read<Guid>("Asset");

                var type = reader.Read<MtFileTypes>("Type");
                var fileName = reader.Read<string>("FileName");

                // From version 72 on the time is not stored, so the load time in UTC is used.
                var lastModifiedTime = DateTime.UtcNow;
                if (version < 72)
                {
                    lastModifiedTime = reader.Read<DateTime>("LastModifiedTime");
                }

                if (version < 69)
                {
                    // Older files stored model entries as DefaultFileMeta. Each is copied into an
                    // MtModelFileMeta that keeps Asset, Type, FileName and LastModifiedTime and
                    // starts with empty reduction dictionaries.
                    var metaList = reader.Read<List<KeyValuePair<string, DefaultFileMeta>>>("MtModelFileMeta");
                    var mtModelFileMetas = new Dictionary<string, MtModelFileMeta>();

                    foreach (var kvp in metaList)
                    {
                        var preAssetMetaType = kvp.Value;
                        var mtModelFileMeta = new MtModelFileMeta(
                            preAssetMetaType.Asset,
                            preAssetMetaType.Type,
                            preAssetMetaType.FileName
                            )
                        {
                            LastModifiedTime = preAssetMetaType.LastModifiedTime,
                            MeshReductionParams = new Dictionary<Guid, KeyValuePair<Guid, float>>(),
                            ColliderMeshReductionParams = new Dictionary<Guid, KeyValuePair<Guid, float>>(),
                        };
                        // Add throws ArgumentException if the stored list repeats a key.
                        mtModelFileMetas.Add(kvp.Key, mtModelFileMeta);
                    }
                    meta.MtModelFileMeta = mtModelFileMetas;
                }
                else
                {
                    meta.MtModelFileMeta = reader.Read<List<KeyValuePair<string, MtModelFileMeta>>>("MtModelFileMeta")
                        .ToDictionary(x => x.Key, x => x.Value);
                }

                var textures = reader.Read<List<KeyValuePair<string, MtImageFileMeta>>>("TextureFileMetas");
                var materials = reader.Read<List<KeyValuePair<string, DefaultFileMeta>>>("MaterialFileMetas");
                var meshes = reader.Read<List<KeyValuePair<string, DefaultFileMeta>>>("MeshFileMetas");
                var animations = reader.Read<List<KeyValuePair<string, DefaultFileMeta>>>("AnimationFileMetas");

                meta.Asset = asset;
                meta.Type = type;
                meta.FileName = fileName;
                meta.LastModifiedTime = lastModifiedTime;
                // ToDictionary throws on duplicate keys, so each stored list must hold distinct
                // names.
                meta.TextureFileMetas = textures.ToDictionary(x => x.Key, x => x.Value);
                meta.MaterialFileMetas = materials.ToDictionary(x => x.Key, x => x.Value);
                meta.MeshFileMetas = meshes.ToDictionary(x => x.Key, x => x.Value);
                meta.AnimationFileMetas = animations.ToDictionary(x => x.Key, x => x.Value);

                // Files older than 66 had no required-asset list, so they start with an empty list
                // and are flagged ForceUpdate.
                if (version < 66)
                {
                    meta.RequiredAssets = new List<Guid>();
                    meta.ForceUpdate = true;
                }
                else
                {
                    meta.RequiredAssets = reader.Read<List<Guid>>("RequiredAssets");
                }

                if (version < 67)
                {
                    meta.ExternalTextures = new List<string>();
                    meta.ExternalTexturesMap = new Dictionary<string, Guid>();
                    meta.ForceUpdate = true;
                }
                else
                {
                    meta.ExternalTextures = reader.Read<List<string>>("ExternalTextures");
                    var externalTexturesMap = reader.Read<List<KeyValuePair<string, Guid>>>("ExternalTexturesMap");
                    meta.ExternalTexturesMap = externalTexturesMap.ToDictionary(x => x.Key, x => x.Value);
                }

                // This check sets ForceUpdate last. Any version other than
                // SerializationVersion.Value yields true and overrides the earlier assignments;
                // only the current version reads the stored flag.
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

        public FbxFileMeta()
        {
            Init();
        }

        public FbxFileMeta(Guid asset, MtFileTypes type, string fileName) : base(asset, type, fileName)
        {
            Init();
        }

        private void Init()
        {
            MtModelFileMeta = new Dictionary<string, MtModelFileMeta>();
            TextureFileMetas = new Dictionary<string, MtImageFileMeta>();
            MaterialFileMetas = new Dictionary<string, DefaultFileMeta>();
            MeshFileMetas = new Dictionary<string, DefaultFileMeta>();
            AnimationFileMetas = new Dictionary<string, DefaultFileMeta>();

            ExternalTextures = new List<string>();
            ExternalTexturesMap = new Dictionary<string, Guid>();
        }

        /// <summary>
        /// Rebuilds the map from scratch on each call, in the order models, textures, materials,
        /// meshes, animations. Dictionary.Add throws if two entries across the five dictionaries
        /// share an Asset Guid. The string keys play no part here.
        /// </summary>
        protected override void GetSubAssets()
        {
            _subAssets = new Dictionary<Guid, FileMetaBase>();

            foreach(var kvp in MtModelFileMeta)
            {
                _subAssets.Add(kvp.Value.Asset, kvp.Value);
            }

            foreach(var kvp in TextureFileMetas)
            {
                _subAssets.Add(kvp.Value.Asset, kvp.Value);
            }

            foreach(var kvp in MaterialFileMetas)
            {
                _subAssets.Add(kvp.Value.Asset, kvp.Value);
            }

            foreach(var kvp in MeshFileMetas)
            {
                _subAssets.Add(kvp.Value.Asset, kvp.Value);
            }

            foreach(var kvp in AnimationFileMetas)
            {
                _subAssets.Add(kvp.Value.Asset, kvp.Value);
            }
        }
    }
}
