/*
 * Registers serializers for the pipeline's metadata, protocol, binding and cache types in a
 * Zenject container. InstallBindings first runs the general, Unity and file-system serialization
 * installers on the same container, then calls InstallMetaSerializers, which adds one registration
 * per type. Each registration pairs a type with either its nested serializer class or the enum
 * form, plus a name string and a fixed number. A method marked Preserve builds a few generic
 * instances and takes no part in the bindings.
 */
using System;
using UnityEngine;
using ModestTree.Util;
using ModestTree.Mellevo;
using Zenject;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// Deriving from Installer of itself gives the static Install(container) method that
    /// PipelineCorePluginsInstaller uses to run these bindings on its own container.
    /// </summary>
    public class MetaSerializationInstaller : Installer<MetaSerializationInstaller>
    {
        public override void InstallBindings()
        {
            // The three base installers run before the meta registrations and share this
            // Container, so one Install call brings in the general, Unity and file-system
            // serializers along with this installer's own.
            SerializationInstaller.Install(Container);
            UnitySerializationInstaller.Install(Container);
            FileSystemSerializersInstaller.Install(Container);

            InstallMetaSerializers(Container);
        }

        /// <summary>
        /// Public and static, so the meta registrations can be added to any container without the
        /// three base installers. Classes and structs go through InstallSerializer with the type
        /// and its serializer class. Enums, including nested ones such as
        /// DependencyInfo.LookupTypes, go through InstallSerializerEnum with no serializer class.
        /// Each registration has a distinct name string and a distinct number.
        /// </summary>
        public static void InstallMetaSerializers(DiContainer container)
        {
            container.InstallSerializerEnum<PipelinePlatforms>(
                "PipelinePlatforms", 1508135548);
            // The name string does not always match the type name: MetaFile is registered as
            // PipelineMetaInfo and MetaAsset as PipelineAsset.
            container.InstallSerializer<MetaFile, MetaFile.Serializer>(
                "PipelineMetaInfo", 1059908635);
            container.InstallSerializer<MetaAsset, MetaAsset.Serializer>(
                "PipelineAsset", 230872705);
            container.InstallSerializer<PipelineConfiguration, PipelineConfiguration.Serializer>(
                "PipelineConfiguration", 583665762);
            container.InstallSerializer<ToolchainInfo, ToolchainInfo.Serializer>(
                "ToolchainInfo", 1862126205);
            container.InstallSerializer<ProductionInfo, ProductionInfo.Serializer>(
                "ProductionInfo", 1210787479);
            container.InstallSerializer<DependencyInfo, DependencyInfo.Serializer>(
                "DependencyInfo", 1098575105);
            container.InstallSerializerEnum<DependencyInfo.LookupTypes>(
                "DependencyInfoLookupTypes", 916603205);
            container.InstallSerializerEnum<DependencyInfo.ConfigurationTypes>(
                "DependencyInfoConfigurationTypes", 1434261455);
            container.InstallSerializer<PipelineLogContents, PipelineLogContents.Serializer>(
                "PipelineLogContents", 2110220760);
            container.InstallSerializer<PipelineLogSet, PipelineLogSet.Serializer>(
                "PipelineLogSet", 291857394);
            container.InstallSerializerEnum<PipelineLogTypes>(
                "PipelineLogTypes", 1515274228);
            container.InstallSerializer<SharedProjectReference, SharedProjectReference.Serializer>(
                "SharedProjectReference", 706772026);
            container.InstallSerializerEnum<PipelineProtocol.ReportTypes>(
                "ReportTypes", 432572904);
            container.InstallSerializer<PipelineProtocol.Report, PipelineProtocol.Report.Serializer>(
                "Report", 712798389);
            container.InstallSerializer<PipelineProtocol.MetaEntry, PipelineProtocol.MetaEntry.Serializer>(
                "MetaEntry", 1301310622);
            container.InstallSerializer<PipelineProtocol.ContentEntry, PipelineProtocol.ContentEntry.Serializer>(
                "ContentEntry", 2001728339);
            container.InstallSerializer<PipelineProtocol.BuildRequest, PipelineProtocol.BuildRequest.Serializer>(
                "BuildRequest", 1669823617);
            container.InstallSerializer<PipelineProtocol.BuildResult, PipelineProtocol.BuildResult.Serializer>(
                "BuildResult", 2098641857);
            container.InstallSerializer<PipelineProtocol.SyncRequest, PipelineProtocol.SyncRequest.Serializer>(
                "SyncRequest", 1775992000);
            container.InstallSerializer<BindingKey, BindingKey.Serializer>(
                "BindingKey", 211750035);
            container.InstallSerializer<BindingHint, BindingHint.Serializer>(
                "BindingHint", 1014806895);
            container.InstallSerializer<BindingDeclaration, BindingDeclaration.Serializer>(
                "BindingDeclaration", 860136782);
            container.InstallSerializerEnum<BindingKey.States>(
                "BindingKeyStates", 755822871);
            container.InstallSerializerEnum<BindingDeclaration.Usages>(
                "BindingDeclarationUsages", 1421026820);
            // The generic cache is closed over two argument pairs, and each is registered
            // separately with its own ItemSerializer: Guid to ProductionInfo as
            // ProductionCacheItem, and string to string as FileSystemCacheItem.
            container.InstallSerializer<PipelineBaseCache<Guid, ProductionInfo>.Item, PipelineBaseCache<Guid, ProductionInfo>.ItemSerializer>(
                "ProductionCacheItem", 689501965);
            container.InstallSerializer<PipelineBaseCache<string, string>.Item, PipelineBaseCache<string, string>.ItemSerializer>(
                "FileSystemCacheItem", 365934073);
            // AssetHashCache has its own Item and ItemSerializer pair and is registered under the
            // name FilePathHashCache.
            container.InstallSerializer<AssetHashCache.Item, AssetHashCache.ItemSerializer>(
                "FilePathHashCache", 1263467811);
        }

        /// <summary>
        /// The body only constructs a list serializer, a cache item, its serializer and a key-value
        /// serializer, so these closed generic types are referenced in compiled code. Unity's
        /// Preserve attribute keeps the method itself from being stripped.
        /// </summary>
        [Preserve]
        void PreserveHack()
        {
            new ListSerializer<AssetHashCache.Item>();
            new PipelineBaseCache<Guid, ProductionInfo>.Item();
            new PipelineBaseCache<Guid, ProductionInfo>.ItemSerializer();
            new KeyValuePairSerializer<Guid, string>();
        }
    }
}
