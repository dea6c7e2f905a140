/*
 * Registers the player session's services: a UI template factory and old-style signals for player
 * UI commands covering slide navigation, media display and scene-object toggles. It adds
 * singletons for focus, laser pointer, permissions, menu actions, audio, tool state and transform
 * and drawing sync, then chains the draw, beacon, core and player UI installers.
 */
using ModestTree.Util;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Mellevo.Multiplayer;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerInstaller : Installer<ExplorerPlayerInstaller>
    {
        public override void InstallBindings()
        {
            Container.Bind<UiTemplateFactory>().AsSingle();

            // DeclareSignalOld registers each command type so it can be fired and handled through
            // the older signal API.
            Container.DeclareSignalOld<PlayerUiCommand.NextSlide>();
            Container.DeclareSignalOld<PlayerUiCommand.PrevSlide>();
            Container.DeclareSignalOld<PlayerUiCommand.MoveSlide>();

            Container.DeclareSignalOld<PlayerUiCommand.DisplayVideo>();
            Container.DeclareSignalOld<PlayerUiCommand.DisplayImage>();
            Container.DeclareSignalOld<PlayerUiCommand.DisplayQuestion>();

            Container.DeclareSignalOld<PlayerUiCommand.ToggleSceneObjectVisibility>();
            Container.DeclareSignalOld<PlayerUiCommand.ToggleSceneObjectHighlight>();
            Container.DeclareSignalOld<PlayerUiCommand.ToggleSceneObjectEffect>();

            // Each BindInterfacesAndSelfTo here makes the service resolvable by its type and by
            // its interfaces, including any Zenject lifecycle interfaces.
            Container.BindInterfacesAndSelfTo<FocusSelectedHandler>().AsSingle();

            Container.BindInterfacesAndSelfTo<LaserPointerManager>().AsSingle();

            Container.BindInterfacesAndSelfTo<PermissionsManager>().AsSingle();

            Container.BindInterfacesAndSelfTo<MenuActionHandler>().AsSingle();

            Container.BindInterfacesAndSelfTo<AudioHandler>().AsSingle();

            Container.BindInterfacesAndSelfTo<PlayerToolState>().AsSingle();

            Container.BindInterfacesAndSelfTo<SceneObjectTransformSyncManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<DrawingSyncManager>().AsSingle();

            // Loads the asset installer from Resources and runs its bindings into this same
            // container.
            ScriptableObjectInstaller<ExplorerDrawInstaller>.InstallFromResource(Container);

            ScriptableObjectInstaller<BeaconInstaller>.InstallFromResource(Container);

            ExplorerCoreInstaller.Install(Container);

            PlayerUiInstaller.Install(Container);
        }
    }
}
