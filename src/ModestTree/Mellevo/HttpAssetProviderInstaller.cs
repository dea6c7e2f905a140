/*
 * Registers one cached HttpAssetProvider with Zenject, also served as AssetProvider, with a set
 * disposal order.
 */
using Zenject;

namespace ModestTree.Mellevo
{

    public class HttpAssetProviderInstaller : Installer<HttpAssetProviderInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<HttpAssetProvider>().AsCached();
            // FromResolve reuses the cached instance above instead of building a second provider.
            Container.Bind<AssetProvider>().To<HttpAssetProvider>().FromResolve();
            Container.BindDisposableExecutionOrder<HttpAssetProvider>(-10);
        }
    }
}
