/*
 * Registers in Zenject everything the explorer player's front end needs: a facade, shared popup
 * and UI-import support from other installers, and a factory plus its UI templates for each screen
 * and popup. InstallBindings runs the sub-installers first, then InstallViews. Screens follow one
 * pattern: a factory whose product takes a RectTransform, and a UI factory limited by
 * WhenInjectedInto to that one view class. Popups follow another: three UI factories under the
 * shared names PopupWindow, PopupAppearance and PopupCloseButton, each limited to one popup class,
 * plus a factory with no RectTransform parameter. The derived ExplorerPlayerFrontendViewInstaller
 * calls this InstallBindings before adding its own bindings.
 */
using Zenject;
using UnityEngine;
using System;
using UnityEngine.SceneManagement;
using ModestTree.Util;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Frontend;
using ModestTree.Mellevo;
using ModestTree.Xapi.Http;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Holds no state of its own; all of its work is binding into the Container it is installed
    /// into.
    /// </summary>
    public class ExplorerPlayerFrontendViewBaseInstaller : Installer<ExplorerPlayerFrontendViewBaseInstaller>
    {
        /// <summary>
        /// Virtual so a subclass can call it first and add bindings afterwards. Each Install call
        /// below runs right away on the same Container, so the sub-installers' bindings land beside
        /// the ones made here.
        /// </summary>
        public override void InstallBindings()
        {
            // AsSingle gives one facade per container, shared by every class that injects it.
            Container.Bind<ExplorerPlayerFrontendViewFacade>().AsSingle();

            // The colour picker popup is installed with the DorriZa base design, so its look
            // matches the other windows.
            Installer<PopupColorPickerInstaller.BasePopupDesign, PopupColorPickerInstaller>.Install(Container, PopupColorPickerInstaller.BasePopupDesign.DorriZa);
            // A ScriptableObject installer, so its bindings come from an asset loaded from
            // Resources at install time rather than from code.
            ScriptableObjectInstaller<ErrorPopupInstaller>.InstallFromResource(Container);

            // Installer<TParam, TDerived> hands the value to that installer as an injected
            // argument. Here false goes to CommonPopupsInstaller, and on the next line null goes
            // to UiImporterInstaller.
            Installer<bool, CommonPopupsInstaller>.Install(Container, false);

            Installer<string, UiImporterInstaller>.Install(Container, null);
            UiImporterMguiInstaller.Install(Container);

            Installer<DorriZaInstaller>.Install(Container);

            // InstallViews calls Resources.Load directly, so the prefabs it names are loaded
            // during InstallBindings, not when a view is first created.
            InstallViews();
        }

        /// <summary>
        /// Each WhenInjectedInto limits the binding just before it to injections into that one
        /// class. That is what lets many popups share a contract and a name such as PopupWindow
        /// without clashing: each popup class receives only its own template.
        /// </summary>
        private void InstallViews()
        {
            /*
             * Navigation Bar
             */
            Container.BindUiFactory("EntryPointMenuTemplate@EntryPointMenuTemplate")
                .WhenInjectedInto<ExplorerPlayerFrontendView>();

            // BindInterfacesAndSelfTo with AsSingle makes the view resolvable both as its own type
            // and through each interface it implements, and every one of these resolves to the
            // same instance.
            Container.BindInterfacesAndSelfTo<ExplorerPlayerFrontendView>().AsSingle();

            // ---------- Account Registration Screen
            Container.BindFactory<RectTransform, AccountRegistrationView, AccountRegistrationView.Factory>();
            // This is the screen pattern. The factory builds an AccountRegistrationView from a
            // RectTransform argument, and this UI factory is the only one AccountRegistrationView
            // can receive. Every screen below repeats this pair.
            Container.BindUiFactory ("AccountRegisterScreen@AccountRegisterScreen")
                .WhenInjectedInto<AccountRegistrationView>();

            // ---------- Anonymous Download Project Screen
            Container.BindFactory<RectTransform, AnonymousDownloadView, AnonymousDownloadView.Factory>();
            Container.BindUiFactory ("AnonymousDownloadProjectScreen@AnonymousDownloadProjectScreen")
                .WhenInjectedInto<AnonymousDownloadView>();

            // ---------- Anonymous Lessons Screen
            Container.BindFactory<RectTransform, AnonymousLessonView, AnonymousLessonView.Factory>();
            Container.BindUiFactory ("AnonymousLessonsScreen@AnonymousLessonsScreen")
                .WhenInjectedInto<AnonymousLessonView>();

            // ---------- Anonymous Login Screen
            Container.BindFactory<RectTransform, AnonymousLoginView, AnonymousLoginView.Factory>();
            Container.BindUiFactory ("AnonymousLoginScreen@AnonymousLoginScreen")
                .WhenInjectedInto<AnonymousLoginView>();

            // ---------- Avatar Selection Screen
            Container.BindFactory<RectTransform, AvatarSettingsView, AvatarSettingsView.Factory>();
            Container.BindUiFactory ("AvatarSettingsScreen@AvatarSettingsScreen")
                .WhenInjectedInto<AvatarSettingsView>();

            // ---------- Invites Screen
            Container.BindFactory<RectTransform, InvitesView, InvitesView.Factory>();
            Container.BindUiFactory ("InvitesScreen@InvitesScreen")
                .WhenInjectedInto<InvitesView>();

            // ---------- Login Screen
            Container.BindFactory<RectTransform, LoginView, LoginView.Factory>();
            Container.BindUiFactory ("LoginScreen@LoginScreen")
                .WhenInjectedInto<LoginView>();

            // ---------- Main Menu Navigation Bar
            Container.BindFactory<RectTransform, NavigationBarView, NavigationBarView.Factory>();
            Container.BindUiFactory ("EntryPointOverlay@EntryPointOverlay")
                .WhenInjectedInto<NavigationBarView>();
            // NavigationBarView gets two UI factories: the unnamed one above and this one under
            // the name ProfileHeader, so it can ask for each one separately.
            Container.BindUiFactory ("ProfileHeader", "ProfileHeader@ProfileHeader")
                .WhenInjectedInto<NavigationBarView>();

            // ---------- Password Reset Screen
            Container.BindFactory<RectTransform, PasswordResetView, PasswordResetView.Factory>();
            Container.BindUiFactory ("PasswordResetScreen@PasswordResetScreen")
                .WhenInjectedInto<PasswordResetView>();

            // ---------- Project Download Popup
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<ProjectDownloadPopup>();
            // Here the appearance is the ProjectDownloadProgressView component of a prefab loaded
            // from Resources right now, not a string template. If ProjectDownloadProgress is
            // absent, Load returns null and GetComponent throws a NullReferenceException, which
            // stops installation.
            Container.BindUiPrefabFactory(Resources.Load<GameObject>("ProjectDownloadProgress").GetComponent<ProjectDownloadProgressView>(), "PopupAppearance")
                .WhenInjectedInto<ProjectDownloadPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<ProjectDownloadPopup>();
            // Popup factories take no RectTransform, unlike the screen factories. The three
            // WhenInjectedInto-scoped UI factories above are the only window, appearance and
            // close-button bindings ProjectDownloadPopup can receive.
            Container.BindFactory<ProjectDownloadPopup, ProjectDownloadPopup.Factory>();
            // BindInterfacesTo with AsTransient makes a new binder for every request, reachable
            // only through its interfaces and not as DownloadLanguagesPanelBinder itself.
            Container.BindInterfacesTo<DownloadLanguagesPanelBinder>().AsTransient();

            // ---------- Updater Popup
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<InstallerDownloadPopup>();
            // This popup shares its window and close-button templates with ProjectDownloadPopup,
            // but its appearance comes from a string template rather than a loaded prefab.
            Container.BindUiFactory("PopupAppearance", "UpdateDownloadProgress@UpdateDownloadProgress")
                .WhenInjectedInto<InstallerDownloadPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<InstallerDownloadPopup>();
            // InstallerDownloadPopup's factory takes no arguments, so everything the popup needs
            // must come from injection.
            Container.BindFactory<InstallerDownloadPopup, InstallerDownloadPopup.Factory>();

            // ---------- Projects Screen
            Container.BindFactory<RectTransform, ProjectsView, ProjectsView.Factory>();
            // Built from the ProjectsScreenView component of the ProjectsScreen prefab, loaded
            // while bindings are installed. The ProxySettings and Settings screens below load
            // their prefabs the same way, so a missing resource fails here too.
            Container.BindUiPrefabFactory(Resources.Load<GameObject>("ProjectsScreen").GetComponent<ProjectsScreenView>())
                .WhenInjectedInto<ProjectsView>();

            // ---------- Proxy Settings Screen
            Container.BindFactory<RectTransform, ProxySettingsView, ProxySettingsView.Factory>();
            Container.BindUiPrefabFactory(Resources.Load<GameObject>("ProxySettingsScreen").GetComponent<ProxySettingsScreenView>())
                .WhenInjectedInto<ProxySettingsView>();

            // ---------- Server Select Screen
            Container.BindFactory<RectTransform, ServerSelectView, ServerSelectView.Factory>();
            Container.BindUiFactory ("ServerSelectScreen@ServerSelectScreen")
                .WhenInjectedInto<ServerSelectView>();

            // ---------- Settings Screen
            Container.BindFactory<RectTransform, SettingsView, SettingsView.Factory>();
            Container.BindUiPrefabFactory(Resources.Load<GameObject>("SettingsScreen").GetComponent<SettingsScreenView>())
                .WhenInjectedInto<SettingsView>();

            // ---------- Single Player Launch Screen
            Container.BindFactory<RectTransform, LaunchView, LaunchView.Factory>();

            /*
             * Pop-up Screens
             */
            // ---------- Entry Point Popup Layer
            Container.Bind<CommonPopupHandler>().AsSingle();
            // PopupView gets the same single-instance, all-interfaces binding as
            // ExplorerPlayerFrontendView. CommonPopupHandler, bound just above, is likewise one
            // shared instance.
            Container.BindInterfacesAndSelfTo<PopupView>().AsSingle();

            // ---------- Singleplayer Popup
            Container.BindInterfacesTo<LanguageDropdownBinder>().AsTransient();
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<EntryPointSingleplayerPopup>();
            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@LaunchSingleplayerPopup")
                .WhenInjectedInto<EntryPointSingleplayerPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<EntryPointSingleplayerPopup>();
            // This factory's Create takes a List<LanguageEntry>, which is passed into the popup.
            // The multiplayer popup and the multiplayer prompt popup take one too.
            // LanguageDropdownBinder, bound above, is transient and interface-only, like
            // DownloadLanguagesPanelBinder.
            Container.BindFactory<List<LanguageEntry>, EntryPointSingleplayerPopup, EntryPointSingleplayerPopup.Factory>();

            // ---------- Multiplayer Popup
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<EntryPointMultiplayerPopup>();
            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@LaunchMultiplayerPopup")
                .WhenInjectedInto<EntryPointMultiplayerPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<EntryPointMultiplayerPopup>();
            Container.BindFactory<List<LanguageEntry>, EntryPointMultiplayerPopup, EntryPointMultiplayerPopup.Factory>();

            // ---------- Host Multiplayer Popup
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<EntryPointHostRoomPopup>();
            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@HostMultiplayerPopup")
                .WhenInjectedInto<EntryPointHostRoomPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<EntryPointHostRoomPopup>();
            Container.BindFactory<EntryPointHostRoomPopup, EntryPointHostRoomPopup.Factory>();

            // ---------- One Button Project Popup
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<ProjectPromptOneButtonPopup>();
            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@ProjectOneButtonPopup")
                .WhenInjectedInto<ProjectPromptOneButtonPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<ProjectPromptOneButtonPopup>();
            Container.BindFactory<ProjectPromptOneButtonPopup, ProjectPromptOneButtonPopup.Factory>();

            // ---------- Two Button Project Popup
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<ProjectPromptTwoButtonPopup>();
            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@ProjectTwoButtonPopup")
                .WhenInjectedInto<ProjectPromptTwoButtonPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<ProjectPromptTwoButtonPopup>();
            Container.BindFactory<ProjectPromptTwoButtonPopup, ProjectPromptTwoButtonPopup.Factory>();

            // ---------- Three Button Project Popup
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<ProjectPromptThreeButtonPopup>();
            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@ProjectThreeButtonPopup")
                .WhenInjectedInto<ProjectPromptThreeButtonPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<ProjectPromptThreeButtonPopup>();
            Container.BindFactory<ProjectPromptThreeButtonPopup, ProjectPromptThreeButtonPopup.Factory>();

            // ---------- Multiplayer Prompt Popup
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<MultiplayerPromptPopup>();
            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@MultiplayerPromptPopup")
                .WhenInjectedInto<MultiplayerPromptPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<MultiplayerPromptPopup>();
            Container.BindFactory<List<LanguageEntry>, MultiplayerPromptPopup, MultiplayerPromptPopup.Factory>();

            // ---------- Account Validation Popup
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<AccountValidationPopup>();
            Container.BindUiFactory("PopupAppearance", "AccountValidationPopup@AccountValidationPopup")
                .WhenInjectedInto<AccountValidationPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<AccountValidationPopup>();
            Container.BindFactory<AccountValidationPopup, AccountValidationPopup.Factory>();

            // ---------- Account Deletion Popup
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<AccountDeletionPopup>();
            Container.BindUiFactory("PopupAppearance", "AccountDeletionPopup@AccountDeletionPopup")
                .WhenInjectedInto<AccountDeletionPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<AccountDeletionPopup>();
            Container.BindFactory<AccountDeletionPopup, AccountDeletionPopup.Factory>();

            // ---------- Update Version Popup
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<VersionPopup>();
            Container.BindUiFactory("PopupAppearance", "EntryPointPopups@VersionPopup")
                .WhenInjectedInto<VersionPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<VersionPopup>();
            Container.BindFactory<VersionPopup, VersionPopup.Factory>();

            // ---------- Privacy Policy Popup
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow")
                .WhenInjectedInto<PrivacyPolicyPopup>();
            // The privacy policy popup differs from the others. Its window template is
            // FrontendPopupWindow, not the CloseButton variant, and instead of a PopupCloseButton
            // it gets an InLineButtonFactory template.
            Container.BindUiFactory("PopupAppearance", "TextAssetPopup@TextAssetPopup")
                .WhenInjectedInto<PrivacyPolicyPopup>();
            Container.BindUiFactory("InLineButtonFactory", "TextAssetPopup@ButtonLinePanel")
                .WhenInjectedInto<PrivacyPolicyPopup>();
            Container.BindFactory<PrivacyPolicyPopup, PrivacyPolicyPopup.Factory>();

            // ---------- Sign In to Teak
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<QrScannerPopup>();
            Container.BindUiFactory("PopupAppearance", "QrScannerPopup@QrScannerPopup")
                .WhenInjectedInto<QrScannerPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<QrScannerPopup>();
            // This is the only factory binding in this method with a scope call; every other
            // BindFactory here has none.
            Container.BindFactory<QrScannerPopup, QrScannerPopup.Factory>().AsSingle();
        }
    }
}
