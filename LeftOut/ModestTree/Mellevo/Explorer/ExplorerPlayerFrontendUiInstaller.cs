/*
 * Registers the Explorer player's frontend UI in a Zenject container from a ScriptableObject asset
 * whose serialized Settings hold the screen prefabs. Most screens follow one pattern: a
 * placeholder factory that builds a view from a RectTransform argument, plus a prefab factory for
 * the matching screen component that only that view can receive. The project download popup, the
 * navigation bar and the language panel binder depart from that pattern with extra UI factories,
 * string arguments or a transient binding.
 */
using UnityEngine;
using Zenject;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.Popups;
using ModestTree.UiPrefabs.ExplorerPlayer;
using ModestTree.Util;
using ModestTree.UiPrefabs;

namespace ModestTree.Mellevo.Explorer;

[CreateAssetMenu(
    fileName = "ExplorerPlayerFrontendUiInstaller",
    menuName = "Installers/Explorer Player/ExplorerPlayerFrontendUiInstaller")]
public class ExplorerPlayerFrontendUiInstaller : ScriptableObjectInstaller<ExplorerPlayerFrontendUiInstaller>
{
    /// <summary>
    /// Filled from the asset in the editor. Each field of Settings feeds one prefab factory below,
    /// so a new screen needs both a field and a binding.
    /// </summary>
    [SerializeField] private Settings _settings = null;

    public override void InstallBindings()
    {
        // Binds a factory whose Create takes a RectTransform and returns an AnonymousDownloadView.
        // The next line's WhenInjectedInto makes the screen prefab factory available to that view
        // alone, and most views below repeat the same pairing.
        Container.BindFactory<RectTransform, AnonymousDownloadView, AnonymousDownloadView.Factory>();
        Container.BindUiPrefabFactory<AnonymousDownloadScreenView>(_settings.AnonymousDownloadScreen).WhenInjectedInto<AnonymousDownloadView>();

        Container.BindFactory<RectTransform, AnonymousLessonView, AnonymousLessonView.Factory>();
        Container.BindUiPrefabFactory<AnonymousLessonsScreenView>(_settings.AnonymousLessonsScreen).WhenInjectedInto<AnonymousLessonView>();

        Container.BindFactory<RectTransform, AccountRegistrationView, AccountRegistrationView.Factory>();
        Container.BindUiPrefabFactory<AccountRegisterScreenView>(_settings.AccountRegisterScreen).WhenInjectedInto<AccountRegistrationView>();

        Container.BindFactory<RectTransform, AnonymousLoginView, AnonymousLoginView.Factory>();
        Container.BindUiPrefabFactory<AnonymousLoginScreenView>(_settings.AnonymousLoginScreen).WhenInjectedInto<AnonymousLoginView>();

        Container.BindFactory<RectTransform, AvatarSettingsView, AvatarSettingsView.Factory>();
        Container.BindUiPrefabFactory<AvatarSettingsScreenView>(_settings.AvatarSettingsScreen).WhenInjectedInto<AvatarSettingsView>();

        Container.BindFactory<RectTransform, PasswordResetView, PasswordResetView.Factory>();
        Container.BindUiPrefabFactory<PasswordResetScreenView>(_settings.PasswordResetScreen).WhenInjectedInto<PasswordResetView>();

        Container.BindFactory<RectTransform, ProxySettingsView, ProxySettingsView.Factory>();
        Container.BindUiPrefabFactory<ProxySettingsScreenView>(_settings.ProxySettingsScreen).WhenInjectedInto<ProxySettingsView>();

        Container.BindFactory<RectTransform, ServerSelectView, ServerSelectView.Factory>();
        Container.BindUiPrefabFactory<ServerSelectScreenView>(_settings.ServerSelectScreen).WhenInjectedInto<ServerSelectView>();

        Container.BindFactory<RectTransform, SettingsView, SettingsView.Factory>();
        Container.BindUiPrefabFactory<SettingsScreenView>(_settings.SettingsScreen).WhenInjectedInto<SettingsView>();

        Container.BindFactory<RectTransform, ProjectsView, ProjectsView.Factory>();
        Container.BindUiPrefabFactory<ProjectsScreenView>(_settings.ProjectsScreen).WhenInjectedInto<ProjectsView>();

        // Unlike the other views, this popup's factory takes no RectTransform. It is also the one
        // type here that receives three UI factories, each restricted to it.
        Container.BindFactory<ProjectDownloadPopup, ProjectDownloadPopup.Factory>();
        Container.BindUiPrefabFactory<ProjectDownloadProgressView>(_settings.ProjectDownloadProgress, "PopupAppearance").WhenInjectedInto<ProjectDownloadPopup>();
        Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton").WhenInjectedInto<ProjectDownloadPopup>();
        Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton").WhenInjectedInto<ProjectDownloadPopup>();

        // Bound to its interfaces only, with transient scope, so each resolution of one of those
        // interfaces yields a new binder rather than a shared one.
        Container.BindInterfacesTo<DownloadLanguagesPanelBinder>().AsTransient();

        Container.BindFactory<RectTransform, InvitesView, InvitesView.Factory>();
        Container.BindUiPrefabFactory<InvitesScreenView>(_settings.InvitesScreen).WhenInjectedInto<InvitesView>();

        Container.BindFactory<RectTransform, NavigationBarView, NavigationBarView.Factory>();
        // The navigation bar receives two UI factories: one given only a string argument, and one
        // built from the profile header prefab in Settings.
        Container.BindUiFactory("EntryPointOverlay@EntryPointOverlay").WhenInjectedInto<NavigationBarView>();
        Container.BindUiPrefabFactory<ProfileHeaderView>(_settings.ProfileHeader, "ProfileHeader").WhenInjectedInto<NavigationBarView>();

        Container.BindFactory<RectTransform, LoginView, LoginView.Factory>();
        Container.BindUiPrefabFactory<LoginScreenView>(_settings.LoginScreen).WhenInjectedInto<LoginView>();
    }

    /// <summary>
    /// Serializable so Unity stores these prefab references in the installer asset.
    /// ProjectDownloadProgress is used by the popup binding rather than by a screen view.
    /// </summary>
    [System.Serializable]
    public class Settings
    {
        public AnonymousDownloadScreenView AnonymousDownloadScreen;
        public ProjectDownloadProgressView ProjectDownloadProgress;

        public AnonymousLessonsScreenView AnonymousLessonsScreen;

        public AccountRegisterScreenView AccountRegisterScreen;

        public AnonymousLoginScreenView AnonymousLoginScreen;

        public AvatarSettingsScreenView AvatarSettingsScreen;

        public PasswordResetScreenView PasswordResetScreen;

        public ProxySettingsScreenView ProxySettingsScreen;

        public ServerSelectScreenView ServerSelectScreen;

        public SettingsScreenView SettingsScreen;

        public ProjectsScreenView ProjectsScreen;

        public InvitesScreenView InvitesScreen;

        public ProfileHeaderView ProfileHeader;

        public LoginScreenView LoginScreen;
    }
}
