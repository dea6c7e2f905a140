/*
 * Registers the update controller and UnityWebrtcHandler as singletons; the handler is bound to
 * its base class and to Zenject's interfaces so the container calls its Initialize and LateTick.
 */
using Zenject;


namespace ModestTree.JitsiWebrtcFacade
{
    public class UnityWebrtcInstaller : Installer<UnityWebrtcInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<WebrtcUpdateController>().AsSingle();
            Container.Bind(new []{typeof(WebrtcHandlerBase), typeof(ILateTickable), typeof(IInitializable)}).To<UnityWebrtcHandler>().AsSingle();
        }
    }
}
