/*
 * Registers the frontend entry-point popups in the Zenject container. The language dropdown binder
 * is bound to its interfaces as transient, so each popup gets its own instance. Each popup type
 * gets three named UI factories, scoped with WhenInjectedInto so the same ids can resolve to
 * different assets per type. PopupWindow and PopupCloseButton share the same assets across types,
 * while PopupAppearance picks each type's own layout. Each block ends with that type's factory
 * binding, and the installer finishes by installing FrontendCommonPopupsInstaller into the same
 * container.
 */
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Frontend
{
    public class FrontendPopupInstaller : Installer<FrontendPopupInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesTo<LanguageDropdownBinder>()
                .AsTransient();

            // These ids must match the Inject Id values the popups request, such as
            // "PopupAppearance" and "PopupCloseButton" in EntryPointHostRoomPopup.
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<EntryPointSingleplayerPopup>();

            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@LaunchSingleplayerPopup")
                .WhenInjectedInto<EntryPointSingleplayerPopup>();

            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<EntryPointSingleplayerPopup>();

            // This binding and the multiplayer one carry the List<LanguageEntry> argument that
            // their Factory classes declare.
            Container.BindFactory<List<LanguageEntry>, EntryPointSingleplayerPopup, EntryPointSingleplayerPopup.Factory>();

            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<EntryPointMultiplayerPopup>();

            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@LaunchMultiplayerPopup")
                .WhenInjectedInto<EntryPointMultiplayerPopup>();

            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<EntryPointMultiplayerPopup>();

            Container.BindFactory<List<LanguageEntry>, EntryPointMultiplayerPopup, EntryPointMultiplayerPopup.Factory>();

            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<EntryPointHostRoomPopup>();

            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@HostMultiplayerPopup")
                .WhenInjectedInto<EntryPointHostRoomPopup>();

            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<EntryPointHostRoomPopup>();

            // Takes no argument, matching EntryPointHostRoomPopup.Factory, which declares no
            // parameters.
            Container.BindFactory<EntryPointHostRoomPopup, EntryPointHostRoomPopup.Factory>();

            // The remaining blocks repeat the same three-factory pattern; only the appearance
            // asset and the popup type change.
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<ProjectPromptOneButtonPopup>();

            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@ProjectOneButtonPopup")
                .WhenInjectedInto<ProjectPromptOneButtonPopup>();

            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<ProjectPromptOneButtonPopup>();

            Container.BindFactory<ProjectPromptOneButtonPopup, ProjectPromptOneButtonPopup.Factory>();

            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<ProjectPromptTwoButtonPopup>();

            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@ProjectTwoButtonPopup")
                .WhenInjectedInto<ProjectPromptTwoButtonPopup>();

            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<ProjectPromptTwoButtonPopup>();

            Container.BindFactory<ProjectPromptTwoButtonPopup, ProjectPromptTwoButtonPopup.Factory>();

            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<ProjectPromptThreeButtonPopup>();

            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@ProjectThreeButtonPopup")
                .WhenInjectedInto<ProjectPromptThreeButtonPopup>();

            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<ProjectPromptThreeButtonPopup>();

            Container.BindFactory<ProjectPromptThreeButtonPopup, ProjectPromptThreeButtonPopup.Factory>();

            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<MultiplayerPromptPopup>();

            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@MultiplayerPromptPopup")
                .WhenInjectedInto<MultiplayerPromptPopup>();

            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<MultiplayerPromptPopup>();

            // Like the entry-point popups, this factory takes a language list as its Create
            // argument.
            Container.BindFactory<List<LanguageEntry>, MultiplayerPromptPopup, MultiplayerPromptPopup.Factory>();

            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<VersionPopup>();

            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@VersionPopup")
                .WhenInjectedInto<VersionPopup>();

            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<VersionPopup>();

            Container.BindFactory<VersionPopup, VersionPopup.Factory>();

            // Installs further shared popup bindings into this same container after the ones
            // above.
            Installer<FrontendCommonPopupsInstaller>.Install(Container);
        }
    }
}
