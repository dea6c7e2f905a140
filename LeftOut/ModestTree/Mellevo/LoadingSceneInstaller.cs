/*
 * Binds the popup updater and the scene loader inside the loading scene, where both start on
 * Initialize.
 */
using Zenject;

namespace ModestTree.Mellevo
{
    public class LoadingSceneInstaller : MonoInstaller
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesTo<LoaderPopupUpdater>().AsSingle();
            Container.BindInterfacesAndSelfTo<BasicSceneLoader>().AsSingle();
        }
    }
}
