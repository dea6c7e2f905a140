/*
 * Installs the shared SignalR client bindings, then binds one ExplorerSignalrClient under its type
 * and interfaces, including IInitializable.
 */
using ModestTree.Signalr;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerSignalrInstaller : Installer<ExplorerSignalrInstaller>
    {
        public override void InstallBindings()
        {
            SignalrClientInstaller.Install(Container);

            Container.BindInterfacesAndSelfTo<ExplorerSignalrClient>().AsSingle();
        }
    }
}
