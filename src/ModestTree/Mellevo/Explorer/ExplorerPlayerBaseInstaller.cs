/*
 * Sets up the shared services for the Explorer player scene in one Zenject container. It registers
 * the managers and controllers as single instances. It then pulls in settings, drawing, beacon and
 * model-scaling bindings from installer assets, popups, the colour picker and
 * `ExplorerTeakInstaller`. Last, it declares the player's UI, navigation and tool signals. Each
 * call only adds bindings, so consumers get their instances later, when the container resolves
 * them.
 */
using Zenject;
using ModestTree.Util;
using ModestTree;
using ModestTree.Mellevo;
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerBaseInstaller : Installer<ExplorerPlayerBaseInstaller>
    {
        [Inject]
        public ProductSceneSettings SceneSettings;

        public override void InstallBindings()
        {
            // `BindInterfacesAndSelfTo` with `AsSingle` makes one shared instance. Consumers can
            // reach it through its concrete type or through any interface it implements, and that
            // includes Zenject hooks such as `IInitializable` or `ITickable` if the class
            // implements them.
            Container.BindInterfacesAndSelfTo<LaserPointerManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<PermissionsManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<MenuActionHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<AutoplayStateController>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerSceneController>().AsSingle();
            Container.BindInterfacesAndSelfTo<PlayerSettingsModel>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerPlayerContext>().AsSingle();
            Container.BindInterfacesAndSelfTo<LessonXapiManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<LessonXapiStatementController>().AsSingle();
            // Unlike its neighbours, `CommentManager` is bound only to its own type. Code that
            // asks for one of its interfaces will not find this instance.
            Container.Bind<CommentManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<ArDeviceController>().AsSingle();
            // A consumer that wants a tracker injects `ArTrackerController.Factory` and passes it
            // an `IArTracker`. Each call builds a new `ArTrackerController` around that tracker.
            Container.BindFactory<IArTracker, ArTrackerController, ArTrackerController.Factory>().AsSingle();
            Container.BindInterfacesAndSelfTo<SceneObjectTransformSyncManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<DrawingSyncManager>().AsSingle();

            // `InstallFromResource` with no path loads the installer asset from a Resources folder
            // under the default `Installers/` path named after the type. It then runs that asset's
            // bindings into this same container, so a missing asset fails installation.
            ScriptableObjectInstaller<ExplorerPlayerSettingsInstaller>.InstallFromResource(Container);
            ScriptableObjectInstaller<ExplorerDrawInstaller>.InstallFromResource(Container);
            ScriptableObjectInstaller<BeaconInstaller>.InstallFromResource(Container);
            ScriptableObjectInstaller<ModelScalarInstaller>.InstallFromResource(Container);
            CommonPopupsInstaller.Install(Container, false);
            PopupColorPickerInstaller.Install(Container, PopupColorPickerInstaller.BasePopupDesign.NeoPlayer);
            ExplorerTeakInstaller.Install(Container);

            // Signals are declared after all bindings. Declaring a signal only registers it, so
            // the order relative to the bindings above does not matter inside this one install
            // pass.
            InstallSignals();
        }

        /// <summary>
        /// Declares each signal type used by the player scene. `ChangeToolSignal` and the ones
        /// above it go through `SignalExtensions`. The tool, beacon and group-teleport signals
        /// below it go through `SignalExtensionsOld`.
        /// </summary>
        private void InstallSignals()
        {
            SignalExtensions.DeclareSignal<PromptColorChangeSignal>(Container);
            SignalExtensions.DeclareSignal<PlayerNotificationSignal>(Container);
            SignalExtensions.DeclareSignal<HideLineSliderSignal>(Container);
            SignalExtensions.DeclareSignal<ShowLineSliderSignal>(Container);
            SignalExtensions.DeclareSignal<FocusSignal>(Container);
            SignalExtensions.DeclareSignal<NextToolSignal>(Container);
            SignalExtensions.DeclareSignal<PreviousToolSignal>(Container);
            SignalExtensions.DeclareSignal<FirstToolSignal>(Container);
            SignalExtensions.DeclareSignal<LastToolSignal>(Container);
            SignalExtensions.DeclareSignal<PlayerUiResetSignal>(Container);
            SignalExtensions.DeclareSignal<GoToQuitSignal>(Container);
            SignalExtensions.DeclareSignal<NextStateSignal>(Container);
            SignalExtensions.DeclareSignal<PreviousStateSignal>(Container);
            SignalExtensions.DeclareSignal<ToggleToolListSignal>(Container);
            SignalExtensions.DeclareSignal<ToggleStateListSignal>(Container);
            SignalExtensions.DeclareSignal<ExpandStateListSignal>(Container);
            SignalExtensions.DeclareSignal<ExpandToolListSignal>(Container);

            SignalExtensions.DeclareSignal<ChangeToolSignal>(Container);
            SignalExtensionsOld.DeclareSignalOld<CurrentToolSignal>(Container);
            SignalExtensionsOld.DeclareSignalOld<PlaceBeaconEnabledSignal>(Container);
            SignalExtensionsOld.DeclareSignalOld<BeaconLightsEnabledSignal>(Container);
            SignalExtensionsOld.DeclareSignalOld<RemoveBeaconSignal>(Container);
            SignalExtensionsOld.DeclareSignalOld<GroupTeleportEnabledSignal>(Container);
            SignalExtensionsOld.DeclareSignalOld<GroupTeleportTypeSignal>(Container);
        }
    }
}
