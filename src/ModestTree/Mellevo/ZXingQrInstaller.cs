/*
 * Zenject installer asset that registers the QR pieces. It binds the ZXing scanner as the single
 * IQrScanner, and a WebcamHelper that only QrCameraController receives. It also binds the
 * controller as a singleton with its interfaces, the popup factory, and three UI factories
 * restricted to the popup.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    [CreateAssetMenu(
        fileName = "ZXingQrInstaller", 
        menuName = "Installers/Common/ZXingQrInstaller")]
    public class ZXingQrInstaller : ScriptableObjectInstaller<ZXingQrInstaller>
    {
        /// <summary>
        /// Settings edited on the installer asset and passed to WebcamHelper as its fourth extra
        /// argument.
        /// </summary>
        public ModestTree.Common.WebcamHelper.Settings WebcamHelper;

        public override void InstallBindings()
        {
            Container.Bind<IQrScanner>().To<ZXingQrScanner>().AsSingle();
            // The three integers and the settings are supplied as extra constructor arguments, in
            // this order.
            Container.Bind<ModestTree.Common.WebcamHelper>()
                .WithArguments<int, int, int, ModestTree.Common.WebcamHelper.Settings>(1360, 768, 24, WebcamHelper)
                .WhenInjectedInto<QrCameraController>();
            Container.BindInterfacesAndSelfTo<QrCameraController>().AsSingle();

            Container.BindFactory<QrScannerPopup, QrScannerPopup.Factory>().AsSingle();
            // Each ID here matches an Inject Id requested by the popup.
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton")
                .WhenInjectedInto<QrScannerPopup>();
            Container.BindUiFactory("PopupAppearance", "QrScannerPopup@QrScannerPopup")
                .WhenInjectedInto<QrScannerPopup>();
            Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton")
                .WhenInjectedInto<QrScannerPopup>();
        }
    }
}
