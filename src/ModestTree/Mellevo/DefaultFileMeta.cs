/*
 * A file meta with no sub-assets. Its serializer writes the asset key, type, file name and
 * required assets, and on reading it fills in defaults for any field that a given version does not
 * carry.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class DefaultFileMeta : FileMetaBase
    {
        public DefaultFileMeta()
        {
        }

        public DefaultFileMeta(Guid asset, MtFileTypes type, string fileName)
            : base (asset, type, fileName)
        {
        }

        /// <summary>
        /// Always assigns an empty dictionary, so this meta type reports no sub-assets.
        /// </summary>
        protected override void GetSubAssets()
        {
            _subAssets = new Dictionary<Guid, FileMetaBase>();
        }

        #region Serialization

        public class Serializer : Serializer<DefaultFileMeta>
        {
            public override void SerializeConstructor(DefaultFileMeta value, ISerializationWriter writer)
            {
                writer.Write("Asset", value.Asset);
                writer.Write("Type", value.Type);
                writer.Write("FileName", value.FileName);

                writer.Write("RequiredAssets", value.RequiredAssets);
            }

            public override DefaultFileMeta DeserializeConstructor(int version, ISerializationReader reader)
            {
                var asset = reader.Read<Guid>("Asset");
                var type = reader.Read<MtFileTypes>("Type");
                var fileName = reader.Read<string>("FileName");

                // SerializeConstructor never writes LastModifiedTime. Only data below version 72
                // is read for it; for later versions the current UTC time at deserialization is
                // used.
                var lastModifiedTime = DateTime.UtcNow;
                if (version < 72)
                {
                    lastModifiedTime = reader.Read<DateTime>("LastModifiedTime");
                }

                var result = new DefaultFileMeta();
                result.Asset = asset;
                result.Type = type;
                result.FileName = fileName;
                result.LastModifiedTime = lastModifiedTime;
                if (version < 66)
                {
                    result.RequiredAssets = new List<Guid>();
                    result.ForceUpdate = true;
                }
                else
                {
                    result.RequiredAssets = reader.Read<List<Guid>>("RequiredAssets");
                }

                // Any version other than the current one forces an update. Version 70, for
                // example, reads both fields and still sets ForceUpdate. Below version 66 the flag
                // is set twice, with the same outcome.
                if (version != SerializationVersion.Value)
                {
                    result.ForceUpdate = true;
                }

                return result;
            }
        }

        #endregion
    }
}
