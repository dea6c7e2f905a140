/*
 * Binds BasicSceneLoader as a singleton and LoaderPopupUpdater through its interfaces only, so
 * Zenject calls its Initialize without other code resolving it.
 */
using Zenject;
using UnityEngine;
using UniRx;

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
