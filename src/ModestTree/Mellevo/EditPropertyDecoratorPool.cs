/*
 * Generic memory pool for one concrete decorator type, keyed by that type through ConcreteType.
 * Spawning binds a decorator to a property and editor and then registers it with the shared
 * manager. Despawning unbinds it and unregisters it. Every hook asserts that the item really is a
 * T.
 */
using System;
using Zenject;

namespace ModestTree.Mellevo
{
    public class EditPropertyDecoratorPool<T> : MemoryPool<EditProperty, PropertyEditor, IEditPropertyDecorator>, IEditPropertyDecoratorPool
        where T : IEditPropertyDecorator
    {
        [Inject]
        EditPropertyDecoratorManager _manager;

        // This is not called for the ctor-initialized values, only spawned values
        protected override void Reinitialize(EditProperty editProperty, PropertyEditor editor, IEditPropertyDecorator item)
        {
            Assert.That(item is T);
            // OnSpawned must set item.EditProperty, as the next line checks; registration uses
            // that property.
            item.OnSpawned(editProperty, editor);
            Assert.IsEqual(item.EditProperty, editProperty);
            _manager.Add(editProperty, item);
        }

        public Type ConcreteType
        {
            get
            {
                return typeof(T);
            }
        }

        /// <summary>
        /// This base always spawns, but callers treat a null result as "no decorator", so an
        /// override may decline by returning null.
        /// </summary>
        public virtual IEditPropertyDecorator TrySpawn(EditProperty property, PropertyEditor editor)
        {
            return Spawn(property, editor);
        }

        protected override void OnCreated(IEditPropertyDecorator item)
        {
            Assert.That(item is T);
        }

        protected override void OnDespawned(IEditPropertyDecorator item)
        {
            Assert.That(item is T);

            // Read before item.OnDespawned, which can clear EditProperty, so the manager entry can
            // still be removed afterwards.
            var property = item.EditProperty;
            Assert.IsNotNull(property);

            item.OnDespawned();

            _manager.Remove(property, item);
        }
    }
}
