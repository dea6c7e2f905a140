using System.Collections.Generic;
using Zenject;
using System.Linq;
using ModestTree.Util;
using ModestTree;
using System;

namespace ModestTree.Mellevo
{
    // It is sometimes convenient to put the potentially long list of property editor
    // pool definitions into its own object and then just inject the PropertyEditorPoolRegistry
    // into places where we only need to create editors
    public class PropertyEditorPoolRegistry
    {
        readonly Dictionary<Type, PropertyEditorPool> _poolMap;

        /// <summary>
        /// Keyed by EditorType, so two pools with the same editor type make ToDictionary throw.
        /// </summary>
        public PropertyEditorPoolRegistry(List<PropertyEditorPool> pools)
        {
            _poolMap = pools.ToDictionary(x => x.EditorType, x => x);
            Pools = _poolMap.Values.ToList();
        }

        public IReadOnlyList<PropertyEditorPool> Pools
        {
            get;
            private set;
        }

        public PropertyEditorPool GetPool<T>()
        {
            return GetPool(typeof(T));
        }

        /// <summary>
        /// Asserts rather than returning null; use the private TryGetPool to probe for a pool.
        /// </summary>
        public PropertyEditorPool GetPool(Type type)
        {
            var pool = TryGetPool(type);
            Assert.IsNotNull(pool, "Could not find editor pool for type '{0}'", type);
            return pool;
        }

        PropertyEditorPool TryGetPool<T>()
        {
            return TryGetPool(typeof(T));
        }

        PropertyEditorPool TryGetPool(Type type)
        {
            return _poolMap.TryGetValue(type);
        }
    }
}
