/*
 * Asset-based installer, creatable from the Installers asset menu, that binds its inspector-edited
 * StandardLocalizer.Settings so classes requesting that type receive them.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    [CreateAssetMenu(menuName = "Installers/TalsalioProjectWideSettingsInstaller", fileName = "TalsalioProjectWideSettingsInstaller")]
    public class TalsalioProjectWideSettingsInstaller : ScriptableObjectInstaller<TalsalioProjectWideSettingsInstaller>
    {
        public StandardLocalizer.Settings StandardLocalizer;

        public override void InstallBindings()
        {
            Container.BindInstance(StandardLocalizer);
        }
    }
}
