/*
 * Binds one shared HttpXapiProtocol instance in Zenject, resolvable as itself or any interface it
 * implements.
 */
using Zenject;

namespace ModestTree.Xapi.Http
{
    public class HttpXapiProtocolInstaller : Installer<HttpXapiProtocolInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<HttpXapiProtocol>().AsSingle();
        }
    }
}
