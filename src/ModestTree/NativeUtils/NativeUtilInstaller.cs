/*
 * Zenject installer asset that binds the two handlers and the PC media and permission
 * implementations as single shared instances, each also under all its interfaces, before running
 * the platform-specific bindings.
 */
using ModestTree.NativeUtils.Pc;
using UnityEngine;
using Zenject;

namespace ModestTree.NativeUtils
{
    [CreateAssetMenu(fileName = "NativeUtilInstaller", menuName = "Installers/Common/NativeUtilInstaller")]
    public partial class NativeUtilInstaller
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<NativeMediaHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<NativePermissionsHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<PcMediaHelper>().AsSingle();
            Container.BindInterfacesAndSelfTo<PcPermissions>().AsSingle();
            InstallPlatformBindings();
        }
    }
}
