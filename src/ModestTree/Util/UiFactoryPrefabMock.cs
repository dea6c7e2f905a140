/*
 * Stands in for a layout-built UI by instantiating a prefab through the DI container and returning
 * the registry made by the UiMock component found on it. Each registry is mapped to its prefab
 * instance so Despawn can destroy everything Create made; nothing is pooled and Key is null
 * because no UI key is involved.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class UiFactoryPrefabMock : IUiFactory
    {
        readonly DiContainer _instantiator;
        readonly GameObject _prefab;
        readonly Dictionary<IUiRegistry, GameObject> _prefabInstances = new Dictionary<IUiRegistry, GameObject>();

        [Inject]
        public UiFactoryPrefabMock(GameObject prefab, DiContainer instantiator)
        {
            _instantiator = instantiator;
            _prefab = prefab;
        }

        public string Key
        {
            get { return null; }
        }

        public IUiRegistry Create()
        {
            return Create(null);
        }

        public IUiRegistry Create(Transform parent)
        {
            var prefabInstance = _instantiator.InstantiatePrefab(_prefab);

            // The UiMock may sit on the prefab root or on a descendant, and the root is checked
            // first.
            var mock = prefabInstance.GetComponent<UiMock>();
            if (mock == null)
            {
                mock = prefabInstance.GetComponentInChildren<UiMock>();
            }

            if (parent != null)
            {
                // Only the mock's own transform is reparented, so a mock found on a descendant
                // leaves the prefab root where instantiation put it.
                mock.transform.SetParent(parent, false);
            }

            // Zeroed after reparenting so the mock sits at its new parent's origin, or at the
            // world origin when there is no parent.
            mock.transform.localPosition = Vector3.zero;
            var reg = mock.CreateObjectRegistry();
            _prefabInstances[reg] = prefabInstance;
            return reg;
        }

        public void Despawn(IUiRegistry reg)
        {
            // Destroys the registry root, which CreateObjectRegistry sets to the UiMock's own game
            // object, along with the instantiated prefab root when that is a different object.
            GameObject prefabInstance;
            // A registry that is not in the map only has its Root destroyed.
            if (_prefabInstances.TryGetValue(reg, out prefabInstance))
            {
                _prefabInstances.Remove(reg);
                if (prefabInstance != reg.Root)
                {
                    GameObject.Destroy(prefabInstance);
                }
            }
            GameObject.Destroy(reg.Root);
        }

        public class Factory : PlaceholderFactory<GameObject, UiFactoryPrefabMock>
        {
        }
    }
}
