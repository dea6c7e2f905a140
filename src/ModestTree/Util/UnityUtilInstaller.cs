using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    /// <summary>
    /// Project-wide engine utilities: the async processor that runs coroutines and tasks, the
    /// event managers, and the application's focus and pause events.
    /// </summary>
    [CreateAssetMenu(fileName = "UnityUtilInstaller", menuName = "Installers/UnityUtilInstaller")]
    public class UnityUtilInstaller : ScriptableObjectInstaller<UnityUtilInstaller>
    {
        public override void InstallBindings()
        {
            EventManagerInstaller.Install(Container);
            Container.BindInterfacesAndSelfTo<UnityEventManager>().FromNewComponentOnNewGameObject().AsSingle();
            AsyncProcessorInstaller.Install(Container);
        }
    }

    /// <summary>
    /// Bound project-wide so that it lives as long as the program; nothing asks it for anything.
    /// </summary>
    public class SignalManager
    {
    }
}
