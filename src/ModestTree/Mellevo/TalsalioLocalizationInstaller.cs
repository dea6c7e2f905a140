/*
 * Installs the standard localizer with en-CA as its locale argument and binds
 * TalsalioLocalizationLoader as the single ILocalizationLoader.
 */
using Zenject;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class TalsalioLocalizationInstaller : Installer<TalsalioLocalizationInstaller>
    {
        public override void InstallBindings()
        {
            StandardLocalizerInstaller.Install(Container, "en-CA");
            Container.Bind<ILocalizationLoader>().To<TalsalioLocalizationLoader>().AsSingle();
        }
    }
}
