/*
 * Stores which render pipeline asset type and model asset a lesson uses, and serializes both as
 * two named fields with no version branches.
 */
using ModestTree.Util;
using System;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class RenderPipelineSettingsData
    {
        public string RenderPipelineAssetType;
        public Guid RenderPipelineAssetModelId;

        public class Serializer : Serializer<RenderPipelineSettingsData>
        {
            public override void SerializeConstructor(RenderPipelineSettingsData value, ISerializationWriter writer)
            {
                writer.Write("RenderPipelineAssetType", value.RenderPipelineAssetType);
                // The field is named RenderPipelineAssetModelId, but the stored key is
                // RenderPipelineAssetModel, the same key PublishData uses. Reading uses this key
                // too, so both sides must change together.
                writer.Write("RenderPipelineAssetModel", value.RenderPipelineAssetModelId);
            }

            public override RenderPipelineSettingsData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var settings = new RenderPipelineSettingsData()
                {
                    RenderPipelineAssetType = reader.Read<string>("RenderPipelineAssetType"),
                    RenderPipelineAssetModelId = reader.Read<Guid>("RenderPipelineAssetModel")
                };

                return settings;
            }
        }

        public class Defaults
        {
            public static string InBuiltRenderPipeline = "InBuiltRenderPipeline";
        }
    }
}
