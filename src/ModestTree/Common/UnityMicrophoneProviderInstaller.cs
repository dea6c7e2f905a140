/*
 * Registers FmodMicrophoneProvider as one shared instance under all its interfaces and its own
 * type, so Zenject calls its Initialize, Tick and Dispose.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Common
{
    [CreateAssetMenu(menuName = "Installers/UnityMicrophoneProviderInstaller", fileName = "MicrophoneProviderInstaller")]
    public class UnityMicrophoneProviderInstaller : ScriptableObjectInstaller<UnityMicrophoneProviderInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<FmodMicrophoneProvider>().AsSingle();
        }
    }
}
