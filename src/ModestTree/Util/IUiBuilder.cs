/*
 * Declares how UI prefabs are found by key, built under a parent into a registry, searched for
 * named assets and despawned. Each operation comes in a key form and a prefab form.
 */
using UnityEngine;

namespace ModestTree.Util
{
    public interface IUiBuilder
    {
        GameObject GetPrefabAsset(UiKeyPair keyPair);

        IUiRegistry BuildUi(Transform parent, UiKeyPair keyPair);
        IUiRegistry BuildUi(Transform parent, GameObject prefab);
        
        object GetAsset(UiKeyPair keyPair, string assetId);
        object GetAsset(GameObject prefab, string assetId);

        void Despawn(UiKeyPair keyPair, IUiRegistry registry);
        void Despawn(GameObject prefab, IUiRegistry registry);
    }
}
