/*
 * Binds MockXapiProtocol as one shared instance that can be resolved by its own type and by every
 * interface it implements.
 */
using Zenject;

namespace ModestTree.Xapi
{
    public class MockXapiProtocolInstaller : Installer<MockXapiProtocolInstaller>
    {
        public override void InstallBindings()
        {
            Container
                .BindInterfacesAndSelfTo<MockXapiProtocol>().AsSingle();
        }
    }
}
