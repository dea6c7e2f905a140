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
            // The WebRTC layer and conferencing facade are installed before the voice client,
            // whose bindings come last.
            Container.Install<UnityWebrtcInstaller>();
            Container.Install<JitsiFacadeInstaller>();

            UnityWebrtcVoipClientInstaller.Install(Container);
        }
    }
}
