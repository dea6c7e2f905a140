using ModestTree.Common;
using ModestTree.JitsiWebrtcFacade;
using UnityEngine;
using Zenject;

namespace ModestTree.VoipClient
{
    [CreateAssetMenu(fileName = "VoipInstaller", menuName = "Installers/VoipInstaller")]
    public class VoipInstaller : ScriptableObjectInstaller<VoipInstaller>
    {
        public override void InstallBindings()
        {
            // The WebRTC layer, the microphone and the conferencing facade are installed before the
            // voice client, whose bindings come last.
            Container.Install<UnityWebrtcInstaller>();
            UnityMicrophoneProviderInstaller.InstallFromResource(Container);
            Container.Install<JitsiFacadeInstaller>();

            UnityWebrtcVoipClientInstaller.Install(Container);
        }
    }
}
