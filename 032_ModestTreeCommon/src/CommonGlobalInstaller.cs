using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Common
{
    /// <summary>
    /// Project-wide services that every product shares: the user's saved settings.
    /// </summary>
    [CreateAssetMenu(fileName = "CommonGlobalInstaller", menuName = "Installers/CommonGlobalInstaller")]
    public class CommonGlobalInstaller : ScriptableObjectInstaller<CommonGlobalInstaller>
    {
        public override void InstallBindings()
        {
            Container.Bind<SavedSettingsHelper>().AsSingle();
            Container.Bind<FileSystemAccess>().AsSingle();
        }
    }
}
