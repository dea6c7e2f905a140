/*
 * Installs UnityXapiProtocol into a Zenject dependency container.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Xapi.Unity
{
    public class UnityXapiProtocolInstaller : Installer<UnityXapiProtocolInstaller>
    {
        public override void InstallBindings()
        {
            // One shared instance serves requests for the class itself and every interface it
            // implements.
            Container.BindInterfacesAndSelfTo<UnityXapiProtocol>().AsSingle();
        }
    }
}
