/*
 * Binds one UI prefab to an IUiBuilder and passes create, despawn and asset lookups to the
 * builder's prefab-based methods. The prefab is given either directly or as a key string that is
 * parsed into a UiKeyPair. A keyed factory loads its prefab on first use and keeps it.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class UiFactoryPrefab : IUiFactory
    {
        readonly IUiBuilder _uiBuilder;
        readonly UiKeyPair _uiKey;
        GameObject _prefab;

        public string Key => _uiKey.ToString();

        [Inject]
        public UiFactoryPrefab(IUiBuilder uiBuilder, string uiKey)
        {
            _uiBuilder = uiBuilder;
            _uiKey = UiKeyPair.Parse(uiKey);
            _prefab = null;
        }

        public UiFactoryPrefab(IUiBuilder uiBuilder, GameObject prefab)
        {
            _uiBuilder = uiBuilder;
            _uiKey = null;
            _prefab = prefab;
        }

        public IUiRegistry Create(Transform parent = null)
        {
            var prefab = GetPrefabAsset();
            return _uiBuilder.BuildUi(parent, prefab);
        }

        public void Despawn(IUiRegistry registry)
        {
            var prefab = GetPrefabAsset();
            _uiBuilder.Despawn(prefab, registry);
        }

        public object GetAsset(string id)
        {
            var prefab = GetPrefabAsset();
            return _uiBuilder.GetAsset(prefab, id);
        }

        GameObject GetPrefabAsset()
        {
            // With a prefab given directly, _uiKey is null and the builder is never asked. A keyed
            // factory asks once, and every later call reuses the stored prefab.
            if (_prefab == null && _uiKey != default) {
                _prefab = _uiBuilder.GetPrefabAsset(_uiKey);
            }
            return _prefab;
        }
    }
}
