using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Common
{
    /// <summary>
    /// Project-wide services that every product shares: the user's saved settings, the UI colour schemes and the application's quit.
    /// </summary>
    [CreateAssetMenu(fileName = "CommonGlobalInstaller", menuName = "Installers/CommonGlobalInstaller")]
    public class CommonGlobalInstaller : ScriptableObjectInstaller<CommonGlobalInstaller>
    {
        public ColorSchemeManager.Settings ColorSchemeSettings;

        public override void InstallBindings()
        {
            Container.BindInstance(ColorSchemeSettings);
            Container.Bind<SavedSettingsHelper>().AsSingle();
            Container.Bind<FileSystemAccess>().AsSingle();
            Container.Bind<IApplicationQuitHandler>().To<ApplicationQuitHandler>().AsSingle();
        }
    }
}
