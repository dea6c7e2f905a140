/*
 * Creates the quit override handler as one component on its own new GameObject, built at install
 * time so its Awake hooks register.
 */
using Zenject;

namespace ModestTree.Mellevo
{
    public class ApplicationQuitOverrideHandlerInstaller : Installer<ApplicationQuitOverrideHandlerInstaller>
    {
        public override void InstallBindings()
        {
            Container.Bind<ApplicationQuitOverrideHandler>().FromNewComponentOnNewGameObject("ApplicationQuitOverrideHandler").AsSingle().NonLazy();
        }
    }
}
