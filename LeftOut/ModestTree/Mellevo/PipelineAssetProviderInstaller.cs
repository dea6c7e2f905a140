/*
 * Binds one cached PipelineAssetProvider for its interfaces, itself and AssetProvider, and
 * declares PipelineErrorSignal.
 */
using Zenject;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class PipelineAssetProviderInstaller : Installer<PipelineAssetProviderInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<PipelineAssetProvider>().AsCached();
            // FromResolve reuses the instance cached above instead of constructing a second
            // provider.
            Container.Bind<AssetProvider>().To<PipelineAssetProvider>().FromResolve();
            Container.DeclareSignal<PipelineErrorSignal>();
        }
    }
}
