/*
 * Builds the container for the Explorer player's VR front end: VR input and keyboard, the
 * front-end handler, server, proxy, login, register, password, project, invite, home and settings
 * screens, project downloading, and popups. Each screen gets a factory whose Create takes a
 * RectTransform, plus a UI template factory that only that screen class can receive. Many bindings
 * use WhenInjectedInto, so one contract, such as MgCanvas or the ProductLogoUiKey string, resolves
 * differently depending on which class asks for it.
 */
using ModestTree.Frontend;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using ModestTree.Util;

using VrControllerStateManager = ModestTree.Mellevo.VrControllerStateManager;
using BasicVrControllerStateManager = ModestTree.Mellevo.BasicVrControllerStateManager;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerVrFrontendInstaller : Installer<ExplorerPlayerVrFrontendInstaller>
    {
        public override void InstallBindings()
        {
            VrInstaller.InstallFromResource(Container);

            Container.Bind<VrFrontendFacade>().AsSingle();

            Container.BindInterfacesAndSelfTo<BaseVrMenuHandler>().AsSingle();

            // AsCached keeps one instance per binding statement. Requests for
            // BasicVrControllerStateManager and requests for VrControllerStateManager are each
            // served by the instance cached in their own statement.
            Container.BindInterfacesAndSelfTo<BasicVrControllerStateManager>().AsCached();
            Container.Bind<VrControllerStateManager>().To<BasicVrControllerStateManager>().AsCached();

            InstallFrontendUis();

            // FeedbackScreen is built inside its own subcontainer by FeedbackScreenInstaller, and
            // only ExplorerPlayerFrontendHandler can receive it; other classes asking for it find
            // no binding here.
            Container.Bind<FeedbackScreen>().FromSubContainerResolve()
                .ByInstaller<FeedbackScreenInstaller>()
                .WhenInjectedInto<ExplorerPlayerFrontendHandler>();

            // Both the MenuCanvas and PopupCanvas ids forward to whatever is bound under the
            // VrMenuCanvas id, so menus and popups use that same canvas binding. That id must be
            // resolvable from this container when the handler is injected.
            Container.Bind<MgCanvas>().WithId("MenuCanvas").FromResolve("VrMenuCanvas").WhenInjectedInto<ExplorerPlayerFrontendHandler>();

            Container.Bind<MgCanvas>().WithId("PopupCanvas")
                .FromResolve("VrMenuCanvas").WhenInjectedInto<ExplorerPlayerFrontendHandler>();

            Container.BindInterfacesAndSelfTo<VrSelectionHandler>().AsSingle();


            // The input type is fixed to Vr here, whereas the standalone installer chooses it from
            // the project and platform.
            MguiInstaller.InstallFromResource(Container, MguiInstaller.InputType.Vr);
            ModestTree.Mellevo.CommonInstaller.InstallFromResource(Container);
            VrKeyboardInstaller.InstallFromResource(Container);

            UiImporterInstaller.Install(Container);
            UiImporterMguiInstaller.Install(Container);
            TalsalioLocalizationInstaller.Install(Container);
            FileSystemSerializersInstaller.Install(Container);
            SerializationInstaller.Install(Container);

            Container.BindInterfacesAndSelfTo<ExplorerPlayerCriticalErrorHandler>().AsSingle();

            Container.BindInterfacesAndSelfTo<FileManifestCache>().AsSingle();
            // Both values are visible only to ProjectSelector. The storage path is computed once,
            // during installation, rather than each time a selector is created.
            Container.BindInstance("RecentProjectsXplorerPlayer").WithId("RecentProjectsKey").WhenInjectedInto<ProjectSelector>();
            Container.BindInstance(PathUtil.GetFullUserStoragePath("ExplorerLesson")).WithId("DefaultProjectsDirectory").WhenInjectedInto<ProjectSelector>();

            Container.BindInterfacesAndSelfTo<ExplorerPlayerFrontendHandler>().AsSingle();
            // Declared in this container, so the frontend classes here can fire and receive this
            // signal through the SignalBus.
            Container.DeclareSignal<FrontendStatusMessageSignal>();

            Container.Bind<ICommonPopupHandler>().To<CommonPopupHandler>().AsSingle();
            Container.Bind<AccountValidationHelper>().AsSingle();

            PrivacyPolicyInstaller.Install(Container);

            DorriZaInstaller.Install(Container);
            DorriZaInstaller.InstallFrontendUis(Container);

            ErrorPopupInstaller.InstallFromResource(Container);
            FrontendPopupInstaller.Install(Container);

            Container.BindInterfacesAndSelfTo<ProjectDownloadHelper>().AsSingle();
            // Each Create call takes a string and an int, in that order, and returns a new
            // ProjectDownloader.
            Container.BindFactory<string, int, ProjectDownloader, ProjectDownloader.Factory>();
        }

        /// <summary>
        /// Pairs each screen class with its UI template. The screen factory can be used by anyone,
        /// while the template factory is limited to that screen class, so each screen receives only
        /// its own layout. ServerSelectScreen, ProxySettingsScreen, LoginHandler and
        /// PasswordResetScreen also receive the XplorerLogo string under id ProductLogoUiKey; the
        /// other screens get no such binding here.
        /// </summary>
        void InstallFrontendUis()
        {
            // This template has no screen factory of its own and goes straight to
            // ExplorerPlayerFrontendHandler.
            Container.BindUiFactory(
                "EntryPointMenuTemplate@EntryPointMenuTemplate")
                .WhenInjectedInto<ExplorerPlayerFrontendHandler>();

            //ServerSelectScreen
            Container.BindFactory<RectTransform, ServerSelectScreen, ServerSelectScreen.Factory>();

            Container
                .BindUiFactory("ServerSelectScreen@ServerSelectScreen")
                .WhenInjectedInto<ServerSelectScreen>();

            Container.BindInstance("XplorerLogo").WithId("ProductLogoUiKey").WhenInjectedInto<ServerSelectScreen>();

            //ProxySetting Screen
            Container.BindFactory<RectTransform, ProxySettingsScreen, ProxySettingsScreen.Factory>();

            Container.BindUiFactory("ProxySettingsScreen@ProxySettingsScreen")
                .WhenInjectedInto<ProxySettingsScreen>();

            Container.BindInstance("XplorerLogo").WithId("ProductLogoUiKey").WhenInjectedInto<ProxySettingsScreen>();

            //LoginScreen
            Container.BindFactory<RectTransform, LoginHandler, LoginHandler.Factory>();

            Container.BindUiFactory("LoginScreen@LoginScreen")
                .WhenInjectedInto<LoginHandler>();

            Container.BindInstance("XplorerLogo").WithId("ProductLogoUiKey").WhenInjectedInto<LoginHandler>();

            //AccountRegisterScreen
            Container.BindFactory<RectTransform, AccountRegisterScreen, AccountRegisterScreen.Factory>();

            // Unlike the neighbouring screens, AccountRegisterScreen gets no ProductLogoUiKey
            // binding, so it must not depend on one being injected.
            Container.BindUiFactory("AccountRegisterScreen@AccountRegisterScreen")
                .WhenInjectedInto<AccountRegisterScreen>();

            //PasswordReset
            Container.BindFactory<RectTransform, PasswordResetScreen, PasswordResetScreen.Factory>();

            Container.BindUiFactory("PasswordResetScreen@PasswordResetScreen")
                .WhenInjectedInto<PasswordResetScreen>();

            Container.BindInstance("XplorerLogo").WithId("ProductLogoUiKey").WhenInjectedInto<PasswordResetScreen>();

            //Projects Screen
            Container.BindFactory<RectTransform, ProjectSelector, ProjectSelector.Factory>();

            Container.BindUiFactory("ProjectsScreen@ProjectsScreen")
                .WhenInjectedInto<ProjectSelector>();

            //Invites Screen
            Container.BindFactory<RectTransform, InvitesScreen, InvitesScreen.Factory>();

            Container.BindUiFactory("InvitesScreen@InvitesScreen")
                .WhenInjectedInto<InvitesScreen>();

            //HomeScreen
            Container.BindFactory<RectTransform, HomeScreen, HomeScreen.Factory>();

            Container.BindUiFactory("HomeScreen@HomeScreen")
                .WhenInjectedInto<HomeScreen>();

            //SettingsScreen
            Container.BindFactory<RectTransform, SettingsScreen, SettingsScreen.Factory>();

            Container.BindUiFactory("SettingsScreen@SettingsScreen")
                .WhenInjectedInto<SettingsScreen>();

            Container.BindFactory<RectTransform, AvatarSettingsScreen, AvatarSettingsScreen.Factory>();

            Container.BindUiFactory("AvatarSettingsScreen@AvatarSettingsScreen")
                .WhenInjectedInto<AvatarSettingsScreen>();
            
            //Top Layer
            Container.BindFactory<RectTransform, TopLayer, TopLayer.Factory>();

            // Template names need not match the class: TopLayer loads EntryPointOverlay, just as
            // LoginHandler loads LoginScreen and ProjectSelector loads ProjectsScreen.
            Container.BindUiFactory("EntryPointOverlay@EntryPointOverlay")
                .WhenInjectedInto<TopLayer>();
        }
    }
}
