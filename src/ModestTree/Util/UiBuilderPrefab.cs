/*
 * Loads UI prefabs from Resources by key, keeps them in a cache and builds them through the
 * injector. Each key-based method gets the prefab through that cache and then calls its
 * prefab-based overload. A built instance is activated and wrapped in a UiRegistry. Assets are
 * read as sprites from the prefab's UiPrefabRegistry, and despawning destroys the registry's root
 * at once.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class UiBuilderPrefab : IUiBuilder
    {
        const string RootResourceDir = "UiExports";

        readonly IInstantiator _instantiator;
        readonly string _resourceDirName;
        /// <summary>
        /// Holds one loaded prefab per key. A failed load throws before the Add, so a missing
        /// prefab is never cached and is looked up again on the next call.
        /// </summary>
        readonly Dictionary<UiKeyPair, GameObject> _cachedPrefabAssets = new Dictionary<UiKeyPair, GameObject>();

        [Inject]
        public UiBuilderPrefab(
            IInstantiator instantiator, [Inject(Id = "UiSchemeName")]string uiSchemeName, string resourceDirName)
        {
            _instantiator = instantiator;
            // A null resourceDirName falls back to the injected scheme name, which then becomes
            // the folder between UiExports and the key parts.
            _resourceDirName = resourceDirName ?? uiSchemeName;
        }

        public GameObject GetPrefabAsset(UiKeyPair keyPair)
        {
            if (_cachedPrefabAssets.TryGetValue(keyPair, out var cachedPrefab)) {
                return cachedPrefab;
            }

            var prefab = LoadPrefabAsset(keyPair);
            _cachedPrefabAssets.Add(keyPair, prefab);
            return prefab;
        }

        public IUiRegistry BuildUi(Transform parent, UiKeyPair keyPair)
        {
            var prefab = GetPrefabAsset(keyPair);
            return BuildUi(parent, prefab);
        }

        public void Despawn(UiKeyPair keyPair, IUiRegistry registry)
        {
            var prefab = GetPrefabAsset(keyPair);
            Despawn(prefab, registry);
        }

        public object GetAsset(UiKeyPair keyPair, string assetId)
        {
            var prefab = GetPrefabAsset(keyPair);
            return GetAsset(prefab, assetId);
        }

        public IUiRegistry BuildUi(Transform parent, GameObject prefab)
        {
            var gameObject = _instantiator.InstantiatePrefab(prefab, parent);
            // Activated after instantiation so that a prefab saved inactive still shows.
            gameObject.SetActive(true);
            return new UiRegistry(gameObject);
        }

        public object GetAsset(GameObject prefab, string assetId)
        {
            var prefabRegistry = prefab.TryGetComp<UiPrefabRegistry>();
            if (prefabRegistry != null) {
                // Only the Sprite store is searched. An id stored under another type returns null
                // here.
                return prefabRegistry.Find(assetId, typeof(Sprite));
            }

            return null;
        }

        public void Despawn(GameObject prefab, IUiRegistry registry)
        {
            // The prefab argument is not used. The instance is destroyed at once instead of at the
            // end of the frame.
            Object.DestroyImmediate(registry.Root);
        }

        GameObject LoadPrefabAsset(UiKeyPair keyPair)
        {
            // The global id appears twice, as folder and as file name. For example, dir "Main",
            // FileId "a" and GlobalId "b" are joined by Path.Combine as UiExports, Main, a, b, b.
            var resourceName = Path.Combine(RootResourceDir, _resourceDirName, keyPair.FileId, keyPair.GlobalId, keyPair.GlobalId);
            var prefab = Resources.Load<GameObject>(resourceName);
            if (prefab == null) {
                throw Assert.CreateException($"Prefab not found: '{resourceName}'");
            }
            return prefab;
        }
    }
}
