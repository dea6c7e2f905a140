/*
 * Registers the frontend's controllers, helpers, data model and error handlers in a Zenject
 * container as singletons, then pulls in nested installers and declares two signals.
 * BindInterfacesAndSelfTo makes each service resolvable both as its class and as every interface
 * it implements, so services that implement Zenject's lifecycle interfaces are run by the
 * container's managers. The facade is bound to its class only. The webcam settings field is the
 * only serialized data, and it reaches WebcamHelper for the QR camera controller.
 */
using UnityEngine;
using Zenject;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer;

[CreateAssetMenu(
    fileName = "ExplorerPlayerFrontendCoreInstaller",
    menuName = "Installers/Explorer/FrontendCoreInstaller")]
public class ExplorerPlayerFrontendCoreInstaller : ScriptableObjectInstaller<ExplorerPlayerFrontendCoreInstaller>
{
    /// <summary>
    /// Serialized on the installer asset and forwarded unchanged as the last argument of the
    /// WebcamHelper binding.
    /// </summary>
    public WebcamHelper.Settings WebcamHelper;

    public override void InstallBindings()
    {
        Container.Bind<ExplorerPlayerFrontendFacade>().AsSingle();
        Container.BindInterfacesAndSelfTo<ExplorerPlayerFrontendDeeplinkHandler>().AsSingle();
        Container.BindInterfacesAndSelfTo<ExplorerPlayerFrontendHotkeyHandler>().AsSingle();
        Container.BindInterfacesAndSelfTo<ExplorerPlayerFrontendController>().AsSingle();

        Container.BindInterfacesAndSelfTo<AccountRegistrationController>().AsSingle();
        Container.BindInterfacesAndSelfTo<AnonymousDownloadController>().AsSingle();
        Container.BindInterfacesAndSelfTo<AnonymousLessonController>().AsSingle();
        Container.BindInterfacesAndSelfTo<AnonymousLoginController>().AsSingle();
        Container.BindInterfacesAndSelfTo<AvatarSettingsController>().AsSingle();
        Container.BindInterfacesAndSelfTo<InvitesController>().AsSingle();
        Container.BindInterfacesAndSelfTo<LaunchController>().AsSingle();
        Container.BindInterfacesAndSelfTo<LoginController>().AsSingle();
        Container.BindInterfacesAndSelfTo<NavigationBarController>().AsSingle();
        Container.BindInterfacesAndSelfTo<PasswordResetController>().AsSingle();
        Container.BindInterfacesAndSelfTo<PopupController>().AsSingle();
        Container.BindInterfacesAndSelfTo<ProductVersionController>().AsSingle();
        Container.BindInterfacesAndSelfTo<InstallerDownloadController>().AsSingle();
        Container.BindInterfacesAndSelfTo<ProjectDownloadController>().AsSingle();
        Container.BindInterfacesAndSelfTo<ProjectsController>().AsSingle();
        Container.BindInterfacesAndSelfTo<ProxySettingsController>().AsSingle();
        Container.BindInterfacesAndSelfTo<QrController>().AsSingle();
        Container.BindInterfacesAndSelfTo<ServerSelectController>().AsSingle();
        Container.BindInterfacesAndSelfTo<SettingsController>().AsSingle();

        Container.BindInterfacesAndSelfTo<RecentProjectsHelper>().AsSingle();
        Container.BindInterfacesAndSelfTo<Util.FileDownloadHelper>().AsSingle();
        Container.BindInterfacesAndSelfTo<ProjectsHelper>().AsSingle();
        Container.BindInterfacesAndSelfTo<LessonsHelper>().AsSingle();

        Container.BindInterfacesAndSelfTo<UserDataModel>().AsSingle();

        Container.BindInterfacesAndSelfTo<VrSelectionHandler>().AsSingle();

        Container.BindInterfacesAndSelfTo<FileManifestCache>().AsSingle();

        Container.BindInterfacesAndSelfTo<ExplorerPlayerCriticalErrorHandler>().AsSingle();
        Container.BindInterfacesAndSelfTo<AssertPopupErrorSender>().AsSingle();

        Container.BindInterfacesAndSelfTo<DevicePermissionManager>().AsSingle();

        Container.BindInterfacesAndSelfTo<UserNotificationController>().AsSingle();

        Container.BindInterfacesAndSelfTo<ServerMaintenanceController>().AsSingle();

        // These install calls add their bindings to this same container, so their services sit
        // alongside the singletons above.
        FileSystemSerializersInstaller.Install(Container);
        NativeUtils.NativeUtilInstaller.Install(Container);

        ScreenCaptureInstaller.InstallFromResource(Container);

        // Declared here so these signals can be fired and subscribed to through the container's
        // SignalBus.
        Container.DeclareSignal<CommonSignals.CaptureScreenshot>();
        Container.DeclareSignal<FrontendToastMessageSignal>();

        // Anything that asks for IQrScanner receives the one shared ZXingQrScanner instance.
        Container.Bind<IQrScanner>().To<ZXingQrScanner>().AsSingle();
        // No scope is given, so Zenject's default transient scope applies. WhenInjectedInto limits
        // the binding to QrCameraController, which is a singleton and so gets one WebcamHelper.
        // The four values are passed as extra constructor arguments.
        Container.Bind<WebcamHelper>().WithArguments(1360, 768, 24, WebcamHelper).WhenInjectedInto<QrCameraController>();
        Container.BindInterfacesAndSelfTo<QrCameraController>().AsSingle();
    }
}
