/*
 * Binds the player UI. That includes the facade and main UI, the view and menu factories, content
 * windows, menu bar, state and tool lists, settings screens and comment screens. Many factories
 * and unnamed UI factories are scoped with `WhenInjectedInto`, so each consumer gets its own
 * prefab. Camera controls are added only when the project is not VR. The comment section resolves
 * the `RootPanel` canvas during installation.
 */
using System;
using Zenject;
using UnityEngine;
using ModestTree.Util;
using ModestTree;
using ModestTree.Mellevo;
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Binds all UI-Only Components to be instantiated
    /// </summary>
    public class PlayerUiInstaller : Installer<PlayerUiInstaller>
    {
        /// <summary>
        /// This is injected into the installer before `InstallBindings` runs. It is needed at the
        /// VR check below.
        /// </summary>
        [Inject]
        public ProductSceneSettings SceneSettings;

        public override void InstallBindings()
        {
            Container.Bind<PlayerUiFacade>().AsSingle();
            Container.BindInterfacesAndSelfTo<PlayerUi>().AsSingle();

            // Only `PlayerUi` can create a `PlayerUiView`, and every `Create` call makes a new
            // view.
            Container.BindFactory<PlayerUiView, PlayerUiView.Factory>().WhenInjectedInto<PlayerUi>();
            Container.BindUiFactory("XplorerPlayerMenu@PlayerUI").WhenInjectedInto<PlayerUiView>();
            // This same factory is bound again below for `PlayerUiContentHandler`. The two
            // conditions keep the bindings apart, so each consumer resolves exactly one.
            Container.BindFactory<MgCanvas, Transform, PlayerUiContentWindow, PlayerUiContentWindow.Factory>().WhenInjectedInto<PlayerUiView>();

            // There is no condition here, so any class can build a menu controller from a view,
            // tool list and `PublishData`.
            Container.BindFactory<PlayerUiView, ToolList, PublishData, PlayerUiMenuController, PlayerUiMenuController.Factory>();

            Container.BindUiFactory("PlayerUiDisplayInfoPopup@DisplayInfoPopup").WhenInjectedInto<ContentWindow>();

            Container.BindFactory<MgCanvas, Transform, PlayerUiContentWindow, PlayerUiContentWindow.Factory>().WhenInjectedInto<PlayerUiContentHandler>();
            // Content windows share one `CursorManager` built with a default `Settings`, passed as
            // an explicit argument rather than resolved.
            Container.Bind<CursorManager>().AsSingle().WithArguments(new CursorManager.Settings()).WhenInjectedInto<PlayerUiContentWindow>();
            Container.BindInterfacesAndSelfTo<PlayerUiContentHandler>().AsSingle();

            Container.BindFactory<Transform, MenuBar, MenuBar.Factory>().WhenInjectedInto<PlayerUiView>();
            Container.BindUiFactory("MenuBarFactory", "MenuBar@MenuBar").WhenInjectedInto<MenuBar>();
            Container.BindUiFactory("RowSeparatorFactory", "MenuBar@MenuBarSeparator").WhenInjectedInto<MenuBar>();

            Container.BindFactory<Transform, StateList, StateList.Factory>().WhenInjectedInto<PlayerUi>();
            Container.BindUiFactory("PlayerStateList@PlayerStateList").WhenInjectedInto<StateList>();

            // The factory takes a parent `Transform` and a `bool`, and only `PlayerUi` can use it.
            Container.BindFactory<Transform, bool, ToolList, ToolList.Factory>().WhenInjectedInto<PlayerUi>();
            Container.BindUiFactory("ToolListFactory", "PlayerToolList@LeftExpandPlayerToolList");

            // In VR projects the mouse, touch and joystick camera controls are left out entirely.
            if (!SceneSettings.Project.IsVrSelected)
            {
                ScriptableObjectInstaller<ExplorerPlayerCameraControlsInstaller>.InstallFromResource(Container);
            }
            InstallPlayerUiSettings();
            InstallComments();
        }

        private void InstallPlayerUiSettings()
        {
            Container.BindUiFactory("PlayerUiSettingsFactory", "PlayerUiSettings@PlayerUiSettings").WhenInjectedInto<PlayerUiSettings>();
            Container.BindFactory<Transform, PlayerUiSettings, PlayerUiSettings.Factory>().WhenInjectedInto<PlayerUiView>();
            Container.BindFactory<PlayerUiSettingsController, PlayerUiSettingsController.Factory>().WhenInjectedInto<PlayerUi>();

            // Unlike the other settings factories, this one has no condition, so any class can
            // create settings lists.
            Container.BindFactory<Transform, PlayerUiSettingsList, PlayerUiSettingsList.Factory>();

            Container.BindUiFactory("PlayerUiSettingsList@ListPanel").WhenInjectedInto<PlayerUiSettingsList>();
            Container.BindUiFactory("PlayerPanelFactory", "PlayerUiSettingsList@PlayerPanel").WhenInjectedInto<PlayerUiMultiplayerSettings>();
            Container.BindUiFactory("PlayerRowSeparator", "PlayerUiSettingsList@PlayerRowSeparator").WhenInjectedInto<PlayerUiMultiplayerSettings>();
            Container.BindUiFactory("PlayerUiSettingsList@InvitePanel").WhenInjectedInto<PlayerUiInviteSettings>();
            Container.BindUiFactory("SettingsNavBar@SettingsNavBar").WhenInjectedInto<PlayerUiSettingsNavBar>();


            Container.BindFactory<Transform, PlayerUiSettingsNavBar, PlayerUiSettingsNavBar.Factory>().WhenInjectedInto<PlayerUiSettingsController>();
            // A lesson list is built from a parent, a `FileManifest` and a `Guid`, and only the
            // settings controller can build one.
            Container.BindFactory<Transform, FileManifest, Guid, PlayerUiLessonList, PlayerUiLessonList.Factory>().WhenInjectedInto<PlayerUiSettingsController>();
            Container.BindFactory<Transform, PlayerUiCameraSettings, PlayerUiCameraSettings.Factory>().WhenInjectedInto<PlayerUiSettingsController>();
            Container.BindFactory<Transform, PlayerUiQuitSettings, PlayerUiQuitSettings.Factory>().WhenInjectedInto<PlayerUiSettingsController>();
            Container.BindFactory<Transform, PlayerUiVoiceSettings, PlayerUiVoiceSettings.Factory>().WhenInjectedInto<PlayerUiSettingsController>();
            Container.BindFactory<Transform, PlayerUiInviteSettings, PlayerUiInviteSettings.Factory>().WhenInjectedInto<PlayerUiSettingsController>();

            // `AsSingle` makes every consumer share one factory, while each `Create(string,
            // string)` still returns a new row model.
            Container.BindFactory<string, string, PlayerUiInviteSettings.InviteRowModel, PlayerUiInviteSettings.InviteRowModel.Factory>().AsSingle();

            Container.BindFactory<Transform, PlayerUiMultiplayerSettings, PlayerUiMultiplayerSettings.Factory>().WhenInjectedInto<PlayerUiSettingsController>();
        }

        private void InstallComments()
        {
            Container.BindFactory<Transform, PlayerUiCommentController, PlayerUiCommentController.Factory>().WhenInjectedInto<PlayerUiView>();
            Container.BindFactory<Transform, PlayerUiCommentEditorScreen, PlayerUiCommentEditorScreen.Factory>().WhenInjectedInto<PlayerUiCommentController>();
            Container.BindUiFactory("PlayerUiComments@CommentEditorPanel").WhenInjectedInto<PlayerUiCommentEditorScreen>();
            Container.BindFactory<Guid, string, PlayerUiCommentEditorScreen.StateRowModel, PlayerUiCommentEditorScreen.StateRowModel.Factory>().WhenInjectedInto<PlayerUiCommentEditorScreen>();
            Container.BindUiFactory("PlayerUiComments@StateListRow").WhenInjectedInto<PlayerUiCommentEditorScreen.StateRowModel>();

            Container.BindFactory<Transform, PlayerUiCommentScreenshotScreen, PlayerUiCommentScreenshotScreen.Factory>().WhenInjectedInto<PlayerUiCommentController>();
            Container.BindUiFactory("PlayerUiComments@ScreenshotPanel").WhenInjectedInto<PlayerUiCommentScreenshotScreen>();

            ImageAnnotationsInstaller.Install(Container);

            // The `Action<float>` is passed straight to each new pan-and-zoom handler, which only
            // the image-annotation UI window can create.
            Container.BindFactory<IMgScrollPanel, IMgControl, Action<float>, ScrollPanelTouchPanAndZoomHandler, ScrollPanelTouchPanAndZoomHandler.Factory>()
                  .WhenInjectedInto<ImageAnnotationsController.UiWindow>();

            // This resolves during installation, so a `RectTransform` with id `RootPanel` must
            // already be bound in this container or a parent. If that object has no `MgCanvas`,
            // `GetComponent` returns null and null is bound.
            var rootPanel = Container.ResolveId<RectTransform>("RootPanel").GetComponent<MgCanvas>();
            Container.BindInstance(rootPanel).WithId("WindowCanvas").WhenInjectedInto<ImageDrawingProvider>();
        }
    }
}
