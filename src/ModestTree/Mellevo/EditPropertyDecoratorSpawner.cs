/*
 * Decides which decorator types apply to an edit property and spawns one of each from the matching
 * pool. Candidate types come from four sources in a fixed order: global decorators, type-based
 * mappings whose key the property's value type derives from or equals, Type values in "Decorator"
 * hints, and string IDs in "Decorator" hints. All spawned decorators are collected first and
 * initialized only afterwards. Repeated types are not removed, so a type named by two sources is
 * spawned twice.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class EditPropertyDecoratorSpawner
    {
        /// <summary>
        /// One pool per concrete decorator type; the constructor asserts that no type has two
        /// pools.
        /// </summary>
        readonly Dictionary<Type, IEditPropertyDecoratorPool> _decoratorPools;
        readonly List<Type> _globalDecorators;
        /// <summary>
        /// Groups decorator types by the value type they apply to.
        /// </summary>
        readonly AutoCreateDictionary<Type, List<Type>> _decoratorTypeMap = new AutoCreateDictionary<Type, List<Type>>();
        /// <summary>
        /// Decorator IDs are stored lower-cased, and lookups lower-case too, so "Slider" and
        /// "slider" match the same entry.
        /// </summary>
        readonly AutoCreateDictionary<string, List<Type>> _decoratorIdMap = new AutoCreateDictionary<string, List<Type>>();

        public EditPropertyDecoratorSpawner(
            List<IEditPropertyDecoratorPool> pools,
            List<Type> globalDecorators,
            List<Tuple<Type, Type>> decoratorTypeMap,
            List<Tuple<string, Type>> decoratorIdMap)
        {
            _decoratorPools = new Dictionary<Type, IEditPropertyDecoratorPool>();

            foreach (var pool in pools)
            {
                Assert.That(!_decoratorPools.ContainsKey(pool.ConcreteType), "Found multiple pools with type '{0}'", pool.ConcreteType);
                _decoratorPools.Add(pool.ConcreteType, pool);
            }

            _globalDecorators = globalDecorators;

            for (int i = 0; i < decoratorTypeMap.Count; i++)
            {
                var entry = decoratorTypeMap[i];
                // Entries with the same key are appended to one list in input order.
                _decoratorTypeMap[entry.Item1].Add(entry.Item2);
            }

            for (int i = 0; i < decoratorIdMap.Count; i++)
            {
                var entry = decoratorIdMap[i];
                _decoratorIdMap[entry.Item1.ToLowerInvariant()].Add(entry.Item2);
            }
        }

        void AddTypeDecorators(EditProperty editProperty, List<Type> decoratorTypes)
        {
            foreach (var entry in _decoratorTypeMap)
            {
                // Matches every key that is a base of the value type or equal to it; a property of
                // type Derived matches entries keyed Base and Derived, and both lists are added.
                if (editProperty.Context.ValueType.DerivesFromOrEqual(entry.Key))
                {
                    decoratorTypes.AddRange(entry.Value);
                }
            }
        }

        void AddFromDecoratorIds(EditProperty editProperty, List<Type> decoratorTypes)
        {
            List<Type> decorators;

            foreach (var decoratorId in editProperty.Hints.GetAll<string>("Decorator"))
            {
                if (_decoratorIdMap.TryGetValue(decoratorId.ToLowerInvariant(), out decorators))
                {
                    for (int i = 0; i < decorators.Count; i++)
                    {
                        decoratorTypes.Add(decorators[i]);
                    }
                }
                else
                {
                    // An unknown ID adds nothing; it only logs a warning.
                    Log.Warn("Could not find decorator for given decorator ID '{0}'!", decoratorId);
                }
            }
        }

        public void SpawnDecorators(
            EditProperty editProperty, PropertyEditor editor, List<IEditPropertyDecorator> decorators)
        {
            // The caller must pass an empty list, since this fills it from scratch.
            Assert.That(decorators.Count == 0);

            // The temporary type list is spawned from a shared pool through the block, which gives
            // it back when the using ends.
            using (var block = DisposeBlock.Spawn())
            {
                var decoratorTypes = block.Spawn(ListPool<Type>.Instance);

                decoratorTypes.AddRange(_globalDecorators);
                AddTypeDecorators(editProperty, decoratorTypes);
                decoratorTypes.AddRange(editProperty.Hints.GetAll<Type>("Decorator"));
                AddFromDecoratorIds(editProperty, decoratorTypes);

                // Now spawn the decorator objects
                for (int i = 0; i < decoratorTypes.Count; i++)
                {
                    var decoratorType = decoratorTypes[i];

                    var decorator = GetPool(decoratorType).TrySpawn(editProperty, editor);

                    if (decorator != null)
                    {
                        // Pools that return null are skipped, so the output can hold fewer entries
                        // than decoratorTypes.
                        decorators.Add(decorator);
                    }
                }
            }

            // Initialize after we are sure all decorators are in the list
            for (int i = 0; i < decorators.Count; i++)
            {
                // Every decorator is spawned before any Initialize runs, so an Initialize can look
                // up sibling decorators on the same property.
                decorators[i].Initialize();
            }
        }

        IEditPropertyDecoratorPool GetPool(Type decoratorType)
        {
            var decorator = _decoratorPools.TryGetValue(decoratorType);
            // A candidate type with no registered pool fails this assertion.
            Assert.IsNotNull(decorator, "Could not find edit decorator pool for type '{0}'", decoratorType);
            return decorator;
        }
    }
}
