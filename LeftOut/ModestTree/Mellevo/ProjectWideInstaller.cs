/*
 * Binds project-wide singletons, then runs every ScriptableObjectInstaller found under the
 * Resources path Installers/GlobalInstaller against this same container. After those assets it
 * binds the low-memory and critical-error handlers.
 */
using ModestTree.Mellevo;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class ProjectWideInstaller : MonoInstaller
    {
        [Inject]
        public ProjectWideInstaller()
        {
        }

        public override void InstallBindings()
        {
            Container.Bind<SignalManager>().AsSingle();

            Container.Bind<UiSkin>().AsSingle();

            foreach (var globalInstaller in Resources.LoadAll<ScriptableObjectInstaller>("Installers/GlobalInstaller"))
            {
                // Injection comes first so the loaded asset has its Container set before its
                // InstallBindings uses it.
                Container.Inject(globalInstaller);
                globalInstaller.InstallBindings();
            }

            Container.BindInterfacesAndSelfTo<LowMemoryHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<CriticalErrorHandler>().AsSingle();
        }
    }
}
