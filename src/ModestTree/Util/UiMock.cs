/*
 * Builds an object registry by hand from serialized id and component pairs, so a prefab can supply
 * the lookups that layout-built UI would supply.
 */
using System;
using UnityEngine;

#pragma warning disable 0649

namespace ModestTree.Util
{
    public class UiMock : MonoBehaviour
    {
        public ComponentPair[] Components;

        public UiObjectRegistry CreateObjectRegistry()
        {
            var registry = new UiObjectRegistry(new UiKeyPair("Mock", "Mock"), "Mock", null);

            // Every entry gets a null UiObjectInfo because no layout item backs it.
            registry.AddObject("Mock", gameObject, null);

            foreach (var pair in Components)
            {
                registry.AddObject(pair.Id, pair.Component, null);
            }

            return registry;
        }

        [Serializable]
        public class ComponentPair
        {
            public string Id;

            public Component Component;
        }
    }
}
