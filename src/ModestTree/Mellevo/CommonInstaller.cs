/*
 * Installs shared services: the permission manager singleton, the screen capture bindings, native
 * utilities, and the CaptureScreenshot signal that ScreenCaptureHandler subscribes to.
 */
namespace ModestTree.Mellevo
{
    using ModestTree;
    using ModestTree.Util;
    using UnityEngine;
    using Zenject;
    using ModestTree.DorriZa;
    using ModestTree.NativeUtils;
    using ModestTree.Common;


    [CreateAssetMenu(fileName = "CommonInstaller", menuName = "Installers/Common/CommonInstaller")]
    public class CommonInstaller : Installer<CommonInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<DevicePermissionManager>().AsSingle();
            // Loads the ScreenCaptureInstaller asset from Resources and runs its bindings in this
            // container.
            ScreenCaptureInstaller.InstallFromResource(Container);
            NativeUtilInstaller.Install(Container);
    
            InstallSignals();
        }

        private void InstallSignals()
        {
            Container.DeclareSignal<CommonSignals.CaptureScreenshot>();
        }
    }
}
