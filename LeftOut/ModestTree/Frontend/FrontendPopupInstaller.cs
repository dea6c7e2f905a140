/*
 * Registers the frontend popups with the Zenject container, each built through its nested
 * PlaceholderFactory. For every popup type it binds two UI factories, under the ids "PopupWindow"
 * and "PopupAppearance", each limited by WhenInjectedInto to that one type. When a popup is
 * created and injected, those ids therefore resolve to a common window layout plus that popup's
 * own appearance layout. The BindFactory call after each pair lets other code inject the popup's
 * Factory and create instances. The color picker installer runs last, adding its bindings to the
 * same container.
 */
using ModestTree.Util;
using Zenject;
using ModestTree.Mellevo;

namespace ModestTree.Frontend
{
  public class FrontendPopupInstaller : Installer<FrontendPopupInstaller>
  {
    public override void InstallBindings()
    {
      // AsSingle makes every class resolving EntryPointPopupHelper from this container share one
      // instance.
      Container.Bind<EntryPointPopupHelper>().AsSingle();

      // Many bindings here reuse the same two ids, so the WhenInjectedInto condition is what tells
      // them apart. A new popup needs both a "PopupWindow" and a "PopupAppearance" binding scoped
      // to its type, or its [Inject(Id=...)] parameters have nothing to match.
      Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow")
        .WhenInjectedInto<EntryPointSingleplayerPopup>();
      Container.BindUiFactory("PopupAppearance", "EntryPointPopups@LaunchSingleplayerPopup")
        .WhenInjectedInto<EntryPointSingleplayerPopup>();
      // Binding the nested Factory lets callers create popups with Factory.Create(). Each created
      // instance then gets the two UI factories bound above.
      Container.BindFactory<EntryPointSingleplayerPopup, EntryPointSingleplayerPopup.Factory>();

      Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow")
        .WhenInjectedInto<EntryPointMultiplayerPopup>();
      Container.BindUiFactory("PopupAppearance", "EntryPointPopups@LaunchMultiplayerPopup")
        .WhenInjectedInto<EntryPointMultiplayerPopup>();
      Container.BindFactory<EntryPointMultiplayerPopup, EntryPointMultiplayerPopup.Factory>();

      Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow")
        .WhenInjectedInto<EntryPointHostRoomPopup>();
      Container.BindUiFactory("PopupAppearance", "EntryPointPopups@HostMultiplayerPopup")
        .WhenInjectedInto<EntryPointHostRoomPopup>();
      Container.BindFactory<EntryPointHostRoomPopup, EntryPointHostRoomPopup.Factory>();

      Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow")
        .WhenInjectedInto<ProjectDownloaderPopup>();
      Container.BindUiFactory("PopupAppearance", "EntryPointPopups@ProjectDownloaderPopup")
        .WhenInjectedInto<ProjectDownloaderPopup>();
      Container.BindFactory<ProjectDownloaderPopup, ProjectDownloaderPopup.Factory>();

      Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow")
        .WhenInjectedInto<ProjectPromptTwoButtonPopup>();
      Container.BindUiFactory("PopupAppearance", "EntryPointPopups@ProjectTwoButtonPopup")
        .WhenInjectedInto<ProjectPromptTwoButtonPopup>();
      Container.BindFactory<ProjectPromptTwoButtonPopup, ProjectPromptTwoButtonPopup.Factory>();

      Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow")
        .WhenInjectedInto<ProjectPromptThreeButtonPopup>();
      Container.BindUiFactory("PopupAppearance", "EntryPointPopups@ProjectThreeButtonPopup")
        .WhenInjectedInto<ProjectPromptThreeButtonPopup>();
      Container.BindFactory<ProjectPromptThreeButtonPopup, ProjectPromptThreeButtonPopup.Factory>();

      Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow")
        .WhenInjectedInto<MultiplayerPromptPopup>();
      Container.BindUiFactory("PopupAppearance", "EntryPointPopups@MultiplayerPromptPopup")
        .WhenInjectedInto<MultiplayerPromptPopup>();
      Container.BindFactory<MultiplayerPromptPopup, MultiplayerPromptPopup.Factory>();

      Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow")
        .WhenInjectedInto<AccountValidationPopup>();
      // Unlike the other popups, this appearance uses the "AccountValidationPopup" prefix instead
      // of "EntryPointPopups". It still shares the common window layout.
      Container.BindUiFactory("PopupAppearance", "AccountValidationPopup@AccountValidationPopup")
        .WhenInjectedInto<AccountValidationPopup>();
      Container.BindFactory<AccountValidationPopup, AccountValidationPopup.Factory>();

      Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow")
        .WhenInjectedInto<VersionPopup>();
      Container.BindUiFactory("PopupAppearance", "EntryPointPopups@VersionPopup")
        .WhenInjectedInto<VersionPopup>();
      Container.BindFactory<VersionPopup, VersionPopup.Factory>();

      // Installs the color picker bindings into this same container after all popup bindings are
      // registered.
      PopupColorPickerFrontendInstaller.Install(Container);
    }
  }
}
