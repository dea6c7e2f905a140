using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Binds the one MaterialCache that the player's views and manager share (its Dispose destroys
    /// the cached materials).
    /// </summary>
    [CreateAssetMenu(fileName = "MaterialCacheInstaller", menuName = "Installers/Common/MaterialCacheInstaller")]
    public class MaterialCacheInstaller : ScriptableObjectInstaller<MaterialCacheInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<MaterialCache>().AsSingle();
        }
    }
}
