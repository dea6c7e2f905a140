/*
 * Binds the shared Explorer multiplayer services: one user manager and one client, each bound to
 * its interfaces so Zenject runs their lifecycle. It also binds a factory that makes an
 * ExplorerUser from a user id string, plus the message serialization bindings.
 */
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerMultiplayerInstaller : Installer<ExplorerMultiplayerInstaller>
    {
        public override void InstallBindings()
        {
            Container
                .BindInterfacesAndSelfTo<ExplorerUserManager>()
                .AsSingle();

            Container
                .BindInterfacesAndSelfTo<ExplorerClient>()
                .AsSingle();

            Container
                .BindFactory<string, ExplorerUser, ExplorerUser.Factory>()
                .AsSingle();

            ExplorerMultiplayerDataSerializationInstaller.Install(Container);
        }
    }
}
