using Zenject;

namespace ModestTree.JitsiWebrtcFacade
{
    /// <summary>
    /// The voice room signalling: the facade and the SDP parser that the WebRTC handler reads
    /// the offers with.
    /// </summary>
    public class JitsiFacadeInstaller : Installer<JitsiFacadeInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<JitsiFacade>().AsSingle();
            Container.Bind<SdpParser>().AsSingle();
        }
    }
}
