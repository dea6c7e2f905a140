using Zenject;
using UnityEngine;

namespace ModestTree.NativeUtils
{
    public partial class NativeUtilInstaller : Installer<NativeUtilInstaller>
    {
        void InstallPlatformBindings()
        {
#if UNITY_EDITOR || UNITY_STANDALONE_OSX
            Container.Bind<INativeFileBrowser>().To<MockFileBrowser>().AsCached();
            Container.Bind<ICompassProvider>().To<MockCompassProvider>().AsCached();
            Container.Bind<IGpsProvider>().To<MockGpsProvider>().AsCached();
            Container.Bind<ISystemInfoProvider>().To<MockSystemInfoProvider>().AsCached();
#elif UNITY_IOS && !UNITY_EDITOR
            Container.Bind<INativeFileBrowser>().To<IOSNativeFileBrowser>().AsCached();
            Container.Bind<ICompassProvider>().To<IOSCompassProvider>().AsCached();
            Container.Bind<IGpsProvider>().To<IOSGpsProvider>().AsCached();
#elif UNITY_ANDROID && !UNITY_EDITOR
            Container.Bind<INativeFileBrowser>().To<AndroidNativeFileBrowser>().AsCached();
            Container.Bind<ICompassProvider>().To<AndroidCompassProvider>().AsCached();
            Container.Bind<IGpsProvider>().To<AndroidGpsProvider>().AsCached();            
#else
            throw Assert.CreateException();
#endif
        }
    }
}
