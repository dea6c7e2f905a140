/*
 * Registers MtArObject loading: files of the MtArObject type use an XML loader, and a cached
 * AssetLoaderRegistry.Definition is resolved from a subcontainer built by
 * InstallMissingMtArObjectLoader.
 */
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class ArAssetLoaderInstaller
        : Installer<ArAssetLoaderInstaller>
    {
        public override void InstallBindings()
        {
            Container.InstallAssetLoader<MtArObject, XmlAssetLoader<MtArObject, MtArObject>>(MtFileTypes.MtArObject);
            Container.Bind<AssetLoaderRegistry.Definition>()
                .FromSubContainerResolve()
                .ByMethod(InstallMissingMtArObjectLoader)
                .AsCached();
        }

        void InstallMissingMtArObjectLoader(DiContainer subcontainer)
        {
            // This subcontainer pairs a MissingValueLoader with a message and a default
            // MtArObject, bound under the ids Message and Content.
            subcontainer.InstallAssetLoader<MtArObject, MissingValueLoader>();

            subcontainer.BindInstance<string>("MtArObject not found").WithId("Message").AsCached();
            subcontainer.BindInstance((object)new MtArObject()).WithId("Content").AsCached();
        }
    }
}
