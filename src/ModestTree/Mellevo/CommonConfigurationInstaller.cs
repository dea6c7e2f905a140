/*
 * Binds the product settings handler and the license key creator, each as one shared instance per
 * container.
 */
using ModestTree.Common;
using Zenject;

namespace ModestTree.Mellevo
{
    public class CommonConfigurationInstaller : MonoInstaller<CommonConfigurationInstaller>
    {
        public override void InstallBindings()
        {
            Container
                .Bind<IProductSettingsHandler>()
                .To<ProductSettingsHandler>()
                .AsSingle();
            Container.Bind<ILicenseKeyCreator>().To<LicenseKeyCreator>().AsSingle();
        }
    }
}
