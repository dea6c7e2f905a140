/*
 * Manages one property row taken from a pool. On spawn it creates the editor for an EditProperty
 * under a parent transform, attaches that editor's decorators, and ties the editor's root panel to
 * the property's visibility. Update drives the decorators and then the editor. Despawn hands the
 * handler back to its pool, whose OnDespawned hook tears down the decorators, the subscription and
 * the editor so the same instance can be spawned again.
 */
using System.Collections.Generic;
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class CommonPropertyEditorHandler
    {
        readonly EditPropertyDecoratorSpawner _propertyDecoratorSpawner;
        readonly Pool _pool;
        readonly PropertyEditorSpawner _editorSpawner;

        /// <summary>
        /// Filled by the decorator spawner during OnSpawned; this handler owns these decorators and
        /// despawns them in OnDespawned.
        /// </summary>
        readonly List<IEditPropertyDecorator> _decorators = new List<IEditPropertyDecorator>();
        readonly DisposeGroup _subscriptions = new DisposeGroup();

        PropertyEditor _editor;
        EditProperty _property;

        public CommonPropertyEditorHandler(
            PropertyEditorSpawner editorSpawner,
            Pool pool,
            EditPropertyDecoratorSpawner propertyDecoratorSpawner)
        {
            _propertyDecoratorSpawner = propertyDecoratorSpawner;
            _pool = pool;
            _editorSpawner = editorSpawner;
        }

        public PropertyEditor Editor
        {
            get { return _editor; }
        }

        public EditProperty Property
        {
            get { return _property; }
        }

        /// <summary>
        /// Runs from the pool's Reinitialize on every Spawn. The assertions require that the
        /// previous use was fully torn down by OnDespawned before the instance is reused.
        /// </summary>
        void OnSpawned(bool includeVerticalLabel, EditProperty property, Transform parent)
        {
            Assert.That(_subscriptions.IsEmpty);
            Assert.IsNull(_editor);
            Assert.That(_decorators.Count == 0);

            _property = property;

            _editor = _editorSpawner.SpawnEditor(
                property, parent, includeVerticalLabel, true);

            _propertyDecoratorSpawner.SpawnDecorators(property, _editor, _decorators);

            // StartWith pushes the current IsVisible value at subscribe time, so the panel gets
            // its correct active state right away instead of only after the first change.
            property.IsVisibleStream.StartWith(property.IsVisible)
                .Subscribe(_ => OnIsVisibleChanged())
                .AddTo(_subscriptions);
        }

        void OnIsVisibleChanged()
        {
            _editor.RootPanel.gameObject.SetActive(_property.IsVisible);
        }

        void OnDespawned()
        {
            // Decorators are despawned in the reverse of the order they were added, and before the
            // editor they were attached to.
            for (int i = _decorators.Count - 1; i >= 0; i--)
            {
                _decorators[i].Despawn();
            }
            _decorators.Clear();

            // The group must be empty again when the pool next spawns this handler, or the IsEmpty
            // assertion in OnSpawned fails.
            _subscriptions.Flush();

            _editor.Despawn();
            // Clearing the reference keeps the IsNull assertion in OnSpawned valid when the
            // handler is reused.
            _editor = null;
        }

        /// <summary>
        /// Goes through the pool rather than calling OnDespawned directly, so the instance is both
        /// torn down and returned for reuse.
        /// </summary>
        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public void Update()
        {
            for (int i = 0; i < _decorators.Count; i++)
            {
                _decorators[i].Update();
            }

            _editor.Update();
        }

        /// <summary>
        /// Zenject memory pool whose Spawn takes the label flag, the property and the parent;
        /// Reinitialize forwards them to OnSpawned, and OnDespawned runs when an instance is
        /// returned.
        /// </summary>
        public class Pool : MemoryPool<bool, EditProperty, Transform, CommonPropertyEditorHandler>
        {
            protected override void Reinitialize(bool includeVerticalLabel, EditProperty prop, Transform parent, CommonPropertyEditorHandler controller)
            {
                controller.OnSpawned(includeVerticalLabel, prop, parent);
            }

            protected override void OnDespawned(CommonPropertyEditorHandler controller)
            {
                controller.OnDespawned();
            }
        }
    }
}
