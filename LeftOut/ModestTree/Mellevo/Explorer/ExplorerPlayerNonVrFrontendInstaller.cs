/*
 * Fills the sub-container behind NonVrFrontendFacade. It installs the Mgui standalone input,
 * common, UI importer, localization and serialization bindings, then the critical error handler,
 * the manifest cache and the frontend screens. ExplorerPlayerFrontendHandler is the main consumer.
 * It alone receives the entry menu template, the feedback screen and the menu and popup canvases.
 * Popups, account validation, privacy policy, DorriZa, error popups and project downloading are
 * bound after it.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Frontend;
using ModestTree.DorriZa;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerNonVrFrontendInstaller : Installer<ExplorerPlayerNonVrFrontendInstaller>
    {
        public override void InstallBindings()
        {
            // The parent container resolves this facade through FromSubContainerResolve, so it
            // must be bound here.
            Container.Bind<NonVrFrontendFacade>().AsSingle();

            // Standalone selects the input mode for the Mgui installer.
            MguiInstaller.InstallFromResource(Container, MguiInstaller.InputType.Standalone);

            ScriptableObjectInstaller<CommonInstaller>.InstallFromResource(Container);
            Container.BindInterfacesAndSelfTo<VrSelectionHandler>().AsSingle();

            UiImporterInstaller.Install(Container);
            UiImporterMguiInstaller.Install(Container);

            TalsalioLocalizationInstaller.Install(Container);

            SerializationInstaller.Install(Container);
            FileSystemSerializersInstaller.Install(Container);
            Container.BindInterfacesAndSelfTo<ExplorerPlayerCriticalErrorHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<FileManifestCache>().AsSingle();

            InstallFrontendUis();

            // FeedbackScreen comes from its own nested sub-container and is given only to the
            // frontend handler.
            Container.Bind<FeedbackScreen>().FromSubContainerResolve()
                .ByInstaller<FeedbackScreenInstaller>().WhenInjectedInto<ExplorerPlayerFrontendHandler>();

            // Both canvases use the same prefab resource but are told apart by Id. Since neither
            // binding is scoped, each injection instantiates a separate canvas, so menus and
            // popups do not share one.
            Container.Bind<MgCanvas>().WithId("MenuCanvas")
                .FromComponentInNewPrefabResource("Talsalio/StandardBlankCanvas").WhenInjectedInto<ExplorerPlayerFrontendHandler>();

            Container.Bind<MgCanvas>().WithId("PopupCanvas")
                .FromComponentInNewPrefabResource("Talsalio/StandardBlankCanvas").WhenInjectedInto<ExplorerPlayerFrontendHandler>();

            // ProjectSelector gets the key under which recent projects are stored and a default
            // projects directory under user storage.
            Container.BindInstance("RecentProjectsXplorerPlayer").WithId("RecentProjectsKey").WhenInjectedInto<ProjectSelector>();
            Container.BindInstance(PathUtil.GetFullUserStoragePath("ExplorerLesson")).WithId("DefaultProjectsDirectory").WhenInjectedInto<ProjectSelector>();

            // The handler is single, so the canvases, template and feedback screen bound for it
            // above are each created once.
            Container.BindInterfacesAndSelfTo<ExplorerPlayerFrontendHandler>().AsSingle();

            Container.DeclareSignal<FrontendStatusMessageSignal>();

            Container.Bind<ICommonPopupHandler>().To<CommonPopupHandler>().AsSingle();

            Container.Bind<AccountValidationHelper>().AsSingle();

            PrivacyPolicyInstaller.Install(Container);

            DorriZaInstaller.Install(Container);
            DorriZaInstaller.InstallFrontendUis(Container);

            ScriptableObjectInstaller<ErrorPopupInstaller>.InstallFromResource(Container);

            FrontendPopupInstaller.Install(Container);

            Container.BindInterfacesAndSelfTo<ProjectDownloadHelper>().AsSingle();
            // The downloader factory's Create takes a string and an int, which are passed to each
            // new ProjectDownloader.
            Container.BindFactory<string, int, ProjectDownloader, ProjectDownloader.Factory>();
        }

        /// <summary>
        /// Each screen gets a factory whose Create takes a parent RectTransform, plus a UI factory
        /// limited to that screen so each one loads its own template.
        /// </summary>
        void InstallFrontendUis()
        {
            Container.BindUiFactory("EntryPointMenuTemplate@EntryPointMenuTemplate")
                .WhenInjectedInto<ExplorerPlayerFrontendHandler>();

            Container.BindFactory<RectTransform, ServerSelectScreen, ServerSelectScreen.Factory>();
            Container.BindUiFactory("ServerSelectScreen@ServerSelectScreen")
                .WhenInjectedInto<ServerSelectScreen>();
            // The logo key is bound once per screen because each binding serves only one injection
            // target. ServerSelectScreen, ProxySettingsScreen, LoginHandler and
            // PasswordResetScreen receive it, and AccountRegisterScreen does not.
            Container.BindInstance("XplorerLogo").WithId("ProductLogoUiKey")
                .WhenInjectedInto<ServerSelectScreen>();

            Container.BindFactory<RectTransform, ProxySettingsScreen, ProxySettingsScreen.Factory>();
            Container.BindUiFactory("ProxySettingsScreen@ProxySettingsScreen")
                .WhenInjectedInto<ProxySettingsScreen>();
            Container.BindInstance("XplorerLogo").WithId("ProductLogoUiKey")
                .WhenInjectedInto<ProxySettingsScreen>();

            Container.BindFactory<RectTransform, LoginHandler, LoginHandler.Factory>();
            Container.BindUiFactory("LoginScreen@LoginScreen")
                .WhenInjectedInto<LoginHandler>();
            Container.BindInstance("XplorerLogo").WithId("ProductLogoUiKey")
                .WhenInjectedInto<LoginHandler>();

            Container.BindFactory<RectTransform, AccountRegisterScreen, AccountRegisterScreen.Factory>();
            Container.BindUiFactory("AccountRegisterScreen@AccountRegisterScreen")
                .WhenInjectedInto<AccountRegisterScreen>();

            Container.BindFactory<RectTransform, PasswordResetScreen, PasswordResetScreen.Factory>();
            Container.BindUiFactory("PasswordResetScreen@PasswordResetScreen")
                .WhenInjectedInto<PasswordResetScreen>();
            Container.BindInstance("XplorerLogo").WithId("ProductLogoUiKey")
                .WhenInjectedInto<PasswordResetScreen>();

            Container.BindFactory<RectTransform, ProjectSelector, ProjectSelector.Factory>();
            Container.BindUiFactory("ProjectsScreen@ProjectsScreen")
                .WhenInjectedInto<ProjectSelector>();

            Container.BindFactory<RectTransform, InvitesScreen, InvitesScreen.Factory>();
            Container.BindUiFactory("InvitesScreen@InvitesScreen")
                .WhenInjectedInto<InvitesScreen>();

            Container.BindFactory<RectTransform, HomeScreen, HomeScreen.Factory>();
            Container.BindUiFactory("HomeScreen@HomeScreen")
                .WhenInjectedInto<HomeScreen>();

            Container.BindFactory<RectTransform, SettingsScreen, SettingsScreen.Factory>();
            Container.BindUiFactory("SettingsScreen@SettingsScreen")
                .WhenInjectedInto<SettingsScreen>();

            Container.BindFactory<RectTransform, AvatarSettingsScreen, AvatarSettingsScreen.Factory>();
            Container.BindUiFactory("AvatarSettingsScreen@AvatarSettingsScreen")
                .WhenInjectedInto<AvatarSettingsScreen>();

            // TopLayer is built from the EntryPointOverlay template rather than one named after
            // itself.
            Container.BindFactory<RectTransform, TopLayer, TopLayer.Factory>();
            Container.BindUiFactory("EntryPointOverlay@EntryPointOverlay")
                .WhenInjectedInto<TopLayer>();
        }
    }
}
