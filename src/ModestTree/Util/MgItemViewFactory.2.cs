/*
 * Spawns and recycles list row views, and can pool them by deactivating them instead of despawning
 * them. Derived classes decide how a view is built from a registry and how its root control and
 * registry are reached. The constructor spawns one row to measure it, and that width and height
 * are then reported as the size of every row. With pooling on, despawned views stay inactive under
 * the parent on a stack. Turning pooling off or disposing destroys those pooled views immediately.
 */
using ModestTree.Dalrelor;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace ModestTree.Util
{
    public abstract class MgItemViewFactory<TRowView, TRowModel>
    {
        protected abstract IMgControl GetRoot(TRowView view);
        protected abstract IUiRegistry GetRegistry(TRowView view);
        protected abstract TRowView CreateRowView(IUiRegistry registry);

        private readonly IUiFactory _uiFactory;
        private readonly Transform   _parent;
        private Stack<TRowView> _pool;
        private Vector2 _size;

        public bool IsPoolEnabled => _pool != null;

        
        public MgItemViewFactory(
            IUiFactory uiFactory,
            Transform parent)
        {
            _uiFactory = uiFactory;
            InitializeSize();
            _parent = parent;
        }
        
        /// <summary>
        /// Turning pooling off destroys only pooled views; views still spawned go through the
        /// factory's Despawn when they are later returned, since DespawnRowView checks
        /// IsPoolEnabled at that moment.
        /// </summary>
        public void SetPoolEnabled(bool value)
        {
            if (value != IsPoolEnabled)
            {
                if (value)
                {
                    Assert.IsNull(_pool);
                    _pool = new Stack<TRowView>();
                }
                else
                {
                    DespawnPool();
                    _pool = null;
                }
            }
        }

        public virtual void Dispose()
        {
            DespawnPool();
        }

        private void DespawnPool()
        {
            if (_pool == null)
            {
                return;
            }
            foreach (var rowView in _pool)
            {
                DespawnImmediate(rowView);
            }
            
            _pool.Clear();
        }
        /// <summary>
        /// This runs from the constructor while _pool is still null, so the measuring row is
        /// despawned through the factory and not kept.
        /// </summary>
        private void InitializeSize()
        {
            var initRow = SpawnRowView();
            _size = new Vector2(
                GetRoot(initRow).RectTransform.rect.width,
                GetRoot(initRow).RectTransform.rect.height);
            DespawnRowView(initRow);
        }

        public TRowView SpawnRowView()
        {
            TRowView rowView;
            // A reused view gets its root's local transform values back from its registry's
            // RootInfo before it is shown again.
            if (IsPoolEnabled && _pool.Any())
            {
                rowView = _pool.Pop();
                Assert.IsEqual(_parent, GetRoot(rowView).RectTransform.parent);
                GetRoot(rowView).RectTransform.SetLocals(GetRegistry(rowView).RootInfo.Locals);
                GetRoot(rowView).gameObject.SetActive(true);
            }
            else
            {
                // The registry comes from the UI factory under the parent, and the derived class
                // then wraps it as a row view.
                var registry = _uiFactory.Create(
                    _parent != null ? _parent.transform : null);
                rowView = CreateRowView(registry);
            }

            return rowView;
        }

        public void DespawnRowView(TRowView view)
        {
            if (!IsPoolEnabled)
            {
                _uiFactory.Despawn(GetRegistry(view));
            }
            else
            {
                // Pooled views are never re-parented, so a view returned under another parent
                // breaks the assert.
                Assert.IsEqual(GetRoot(view).transform.parent, _parent);
                GetRoot(view).gameObject.SetActive(false);
                _pool.Push(view);
            }
        }
        
        public float GetRowViewWidth()
        {
            return _size.x;
        }

        public float GetRowViewHeight()
        {
            return _size.y;
        }
        /// <summary>
        /// DestroyImmediate removes the object at once rather than at the end of the frame, so the
        /// pool can be cleared right after.
        /// </summary>
        private void DespawnImmediate(TRowView view)
        {
            MonoBehaviour.DestroyImmediate(GetRoot(view).gameObject);
        }
    }
}
