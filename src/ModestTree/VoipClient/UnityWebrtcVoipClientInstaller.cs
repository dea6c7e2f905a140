/*
 * Binds ModestTree.Mellevo.IVoipClient to UnityWebrtcVoipClient in the Zenject container, so every
 * request for it receives one shared instance.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.VoipClient
{
    public class UnityWebrtcVoipClientInstaller : Installer<UnityWebrtcVoipClientInstaller>
    {
        public override void InstallBindings()
        {
            Container.Bind<ModestTree.Mellevo.IVoipClient>().To<UnityWebrtcVoipClient>().AsSingle();
        }
    }
}
