/*
 * Registers a serializer for every type written into file-system data: manifests and keys, file
 * metadata, settings, imported model data, tries, ElvaZo definitions and several Unity enums. Each
 * type is registered under a stored name and a numeric id. InstallBindings does the registration
 * when the installer runs. PreserveHack is never called and only keeps the generic serializer
 * types referenced. A new saved type needs its own line here with a name and id that are new.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util.Serialization;
using ModestTree.Util.Debugging;
using UnityEngine;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Binds each serialized type to a stored name and numeric id. Saved data refers to these names
    /// and ids, so changing one makes files written under the old value unreadable; the ids must
    /// also stay distinct from one another.
    /// </summary>
    public class FileSystemSerializersInstaller : Installer<FileSystemSerializersInstaller>
    {
        /// <summary>
        /// Classes are paired with their own serializer class through InstallSerializer. Enums go
        /// through InstallSerializerEnum, which takes no serializer argument.
        /// </summary>
        public override void InstallBindings()
        {
            // Manifest group: the manifest, its sources and entries, and the keys that index them.
            Container.InstallSerializer<FileManifest, FileManifest.Serializer>("FileManifest", 118529526);
            Container.InstallSerializer<FileManifestSource, FileManifestSource.Serializer>("FileManifestSource", 572301846);
            Container.InstallSerializer<FileManifestEntry, FileManifestEntry.Serializer>("FileManifestEntry", 684213907);
            Container.InstallSerializer<SourceKey, SourceKey.Serializer>("SourceKey", 731940562);
            Container.InstallSerializer<EntryKey, EntryKey.Serializer>("EntryKey", 829315074);
            // Stored as "FileMetadata" although the class is FileSystemEntry; readers match on the
            // stored name.
            Container.InstallSerializer<FileSystemEntry, FileSystemEntry.Serializer>("FileMetadata", 319466811);
            Container.InstallSerializer<ProductionHashes, ProductionHashes.Serializer>("ProductionHashes", 628417395);
            // Project and texture settings; the nested PlatformSettings type is stored under a
            // dotted name that mirrors its nesting.
            Container.InstallSerializer<ProjectSettings, ProjectSettings.Serializer>("ProjectSettings", 541124151);
            Container.InstallSerializer<TextureSettings, TextureSettings.Serializer>("TextureSettings", 961823123);
            Container.InstallSerializer<TextureSettings.PlatformSettings, TextureSettings.PlatformSettings.Serializer>("TextureSettings.PlatformSettings", 893143140);
            // One metadata type for each kind of file, followed by the enum of file types.
            Container.InstallSerializer<DefaultFileMeta, DefaultFileMeta.Serializer>("DefaultFileMeta", 329812936);
            Container.InstallSerializer<MtImageFileMeta, MtImageFileMeta.Serializer>("MtImageFileMeta", 631851123);
            Container.InstallSerializer<RawImageFileMeta, RawImageFileMeta.Serializer>("RawImageFileMeta", 560526313);
            Container.InstallSerializer<FbxFileMeta, FbxFileMeta.Serializer>("FbxFileMeta", 543974231);
            Container.InstallSerializer<MtModelFileMeta, MtModelFileMeta.Serializer>("MtModelFileMeta", 654854312);
            Container.InstallSerializerEnum<MtFileTypes>("MtFileTypes", 275118878);
            Container.InstallSerializer<ModelInfoDatabase, ModelInfoDatabase.Serializer>("ModelInfoDatabase", 1941011845);
            // Stored names differ from class names here; the stored name is what must stay stable,
            // not the C# type.
            Container.InstallSerializer<ModelTransformInfo, ModelTransformInfo.Serializer>("TransformInfo", 1098011995);
            Container.InstallSerializer<ModelMeshInfo, ModelMeshInfo.Serializer>("MeshInfo", 1383834784);
            Container.InstallSerializer<ModelMaterialInfo, ModelMaterialInfo.Serializer>("MaterialInfo", 1138104861);
            Container.InstallSerializer<ModelTextureInfo, ModelTextureInfo.Serializer>("TextureInfo", 2030355441);
            Container.InstallSerializer<ModelAnimationInfo, ModelAnimationInfo.Serializer>("AnimationInfo", 175785516);
            // Asset bundle data is stored as "AbModelInfo", and its ModelTypes enum as
            // "AbModelTypes".
            Container.InstallSerializer<AssetBundleData, AssetBundleData.Serializer>("AbModelInfo", 142359722);
            Container.InstallSerializerEnum<AssetBundleData.ModelTypes>("AbModelTypes", 108396476);
            // The trie and its nested node and position types each use a separately named
            // serializer class instead of a nested Serializer.
            Container.InstallSerializer<Trie, Trie.TrieSerializer>("Trie", 77483573);
            Container.InstallSerializer<Trie.TrieNode, Trie.TrieNodeSerializer>("Trie.TrieNode", 1476057610);
            Container.InstallSerializer<Trie.Position, Trie.PositionSerializer>("Trie.Position", 349519339);
            // The "New" suffix is part of the stored name and must be kept as written.
            Container.InstallSerializer<MtModel, MtModel.Serializer>("MtModelNew", 676541203);
            Container.InstallSerializer<MtMesh, MtMesh.Serializer>("MtMeshNew", 421346545);
            Container.InstallSerializer<MtMaterial, MtMaterial.Serializer>("MtMaterialNew", 321234045);
            Container.InstallSerializer<MtAnimation, MtAnimation.Serializer>("MtAnimationNew", 242213043);
            Container.InstallSerializer<MtCurve, MtCurve.Serializer>("MtCurveNew", 352153113);
            Container.InstallSerializer<MtClip, MtClip.Serializer>("MtClipNew", 213065423);
            Container.InstallSerializer<MtSubmesh, MtSubmesh.Serializer>("MtSubmeshNew", 895232130);
            Container.InstallSerializer<MtTransform, MtTransform.Serializer>("MtTransformNew", 561523042);
            Container.InstallSerializer<MtImage, MtImage.Serializer>("MtImageNew", 946521239);
            // The info types for models, colliders, lights, cameras and animations keep their
            // class names as stored names, without the suffix.
            Container.InstallSerializer<MtInfo, MtInfo.Serializer>("MtInfo", 1643210546);
            Container.InstallSerializer<MtModelInfo, MtModelInfo.Serializer>("MtModelInfo", 961241346);
            Container.InstallSerializer<MtColliderInfo, MtColliderInfo.Serializer>("MtColliderInfo", 684451123);
            Container.InstallSerializer<MtLightInfo, MtLightInfo.Serializer>("MtLightInfo", 328972454);
            Container.InstallSerializer<MtCameraInfo, MtCameraInfo.Serializer>("MtCameraInfo", 345649871);
            Container.InstallSerializer<MtAnimationInfo, MtAnimationInfo.Serializer>("MtAnimationInfo", 93214112);
            // Nested enums take the stored name of their outer type, so MtMaterial's enums carry
            // "MtMaterialNew". UnityColliderType is stored as "MtColliderInfo.ColliderType".
            Container.InstallSerializerEnum<MtMaterial.BlendModes>("MtMaterialNew.BlendModes", 242342345);
            Container.InstallSerializerEnum<MtMaterial.WorkflowModes>("MtMaterialNew.WorkflowModes", 907863324);
            Container.InstallSerializerEnum<MtColliderInfo.UnityColliderType>("MtColliderInfo.ColliderType", 1451212862);
            // Unity's own enums; LightRenderMode and CameraClearFlags are stored as "RenderMode"
            // and "ClearFlags".
            Container.InstallSerializerEnum<TextureFormat>("TextureFormat", 115318750);
            Container.InstallSerializerEnum<LightRenderMode>("RenderMode", 754612345);
            Container.InstallSerializerEnum<CameraClearFlags>("ClearFlags", 123540981);
            Container.InstallSerializerEnum<RenderingPath>("RenderingPath", 615541221);
            Container.InstallSerializerEnum<NormalMapImageTypes>("NormalMapImageTypes", 984062150);
            // Keyframe is a Unity type, so its serializer is the standalone KeyframeSerializer.
            Container.InstallSerializer<Keyframe, KeyframeSerializer>("Keyframe", 642819365);
            // ElvaZoDefinition and ElvaZo each have their own SkyboxTypes enum, and each is
            // registered separately with its own name and id.
            Container.InstallSerializer<ElvaZoDefinition, ElvaZoDefinition.Serializer>("ElvaZoDefinition", 314568731);
            Container.InstallSerializerEnum<ElvaZoDefinition.SkyboxTypes>("ElvaZoDefinition.SkyboxTypes", 685012457);
            Container.InstallSerializer<ElvaZo, ElvaZo.Serializer>("ElvaZo", 301254786);
            Container.InstallSerializerEnum<ElvaZo.SkyboxTypes>("ElvaZo.SkyboxTypes", 124035469);
            Container.InstallSerializerEnum<ElvaZo.Mappings>("ElvaZo.Mappings", 134619054);
            Container.InstallSerializerEnum<ElvaZo.ImageTypes>("ElvaZo.ImageTypes", 13467282);
            // The trailing '>' is part of the registered name, and existing data depends on the
            // exact string.
            Container.InstallSerializerEnum<ElvaZo.Layouts>("ElvaZo.Layouts>", 14256091);
        }

        /// <summary>
        /// Never called at runtime. Constructing each generic serializer keeps those closed generic
        /// types referenced so ahead-of-time builds and code stripping keep them available to
        /// reflection.
        /// </summary>
        [Preserve]
        public static void PreserveHack()
        {
            // Each dictionary serializer is paired with the key-value pair serializer for the same
            // key and value types.
            new DictionarySerializer<string, TextureSettings.PlatformSettings>();
            new KeyValuePairSerializer<string, TextureSettings.PlatformSettings>();

            new DictionarySerializer<string, DefaultFileMeta>();
            new KeyValuePairSerializer<string, DefaultFileMeta>();

            new DictionarySerializer<string, MtImageFileMeta>();
            new KeyValuePairSerializer<string, MtImageFileMeta>();

            new DictionarySerializer<Guid, Guid>();
            new KeyValuePairSerializer<Guid, Guid>();
            // List serializers for plain values and for key-value pairs, including a pair nested
            // inside another pair.
            new ListSerializer<KeyValuePair<string, MtImageFileMeta>>();
            new ListSerializer<KeyValuePair<Guid, Guid>>();
            new ListSerializer<string>();
            new ListSerializer<FileSystemEntry>();
            new ListSerializer<Guid>();
            new ListSerializer<KeyValuePair<string, Guid>>();
            new ListSerializer<KeyValuePair<string, float>>();
            new ListSerializer<KeyValuePair<Guid, float>>();
            new ListSerializer<KeyValuePair<Guid, KeyValuePair<Guid, float>>>();
            
            // Primitive serializers for enums. This list also covers LightType, LightShadows, the
            // interpolation enums and SetupLoadingBehaviour, which InstallBindings does not
            // register.
            new PrimitiveSerializer<MtFileTypes>();
            new PrimitiveSerializer<MtMaterial.BlendModes>();
            new PrimitiveSerializer<MtMaterial.WorkflowModes>();
            new PrimitiveSerializer<MtColliderInfo.UnityColliderType>();
            new PrimitiveSerializer<TextureFormat>();
            new PrimitiveSerializer<LightType>();
            new PrimitiveSerializer<LightShadows>();
            new PrimitiveSerializer<LightRenderMode>();
            new PrimitiveSerializer<CameraClearFlags>();
            new PrimitiveSerializer<RenderingPath>();
            new PrimitiveSerializer<InterpolationFunctions>();
            new PrimitiveSerializer<InterpolationTypes>();
            new PrimitiveSerializer<SetupLoadingBehaviour>();

            // These match the ElvaZo enum registrations in InstallBindings.
            new PrimitiveSerializer<ElvaZoDefinition.SkyboxTypes>();
            new PrimitiveSerializer<ElvaZo.SkyboxTypes>();
            new PrimitiveSerializer<ElvaZo.Mappings>();
            new PrimitiveSerializer<ElvaZo.ImageTypes>();
            new PrimitiveSerializer<ElvaZo.Layouts>();
        }
    }
}
