/*
 * Spawns and recycles the row views of a list. Despawned views can be kept in an optional stack
 * and reused instead of being rebuilt through IUiFactory. Subclasses say how to reach a view's
 * root and registry and the list's content panel, and how to wrap a new registry in a view. The
 * constructor spawns one probe view to measure the row size that every row reports.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.Util
{
    public abstract class MgItemViewFactory<TList, TRowView, TRowModel>
    {
        readonly TList _owningList;
        readonly IUiFactory _uiFactory;

        /// <summary>
        /// A null stack means pooling is off; IsPoolEnabled checks exactly that.
        /// </summary>
        Stack<TRowView> _pool;
        Vector2 _size;

        public bool IsPoolEnabled
        {
            get
            {
                return _pool != null;
            }
        }

        public MgItemViewFactory(
            TList list, IUiFactory uiFactory)
        {
            _owningList = list;
            _uiFactory = uiFactory;

            // This calls the abstract members before any subclass constructor body runs. The pool
            // is still null at that point, so the probe view is returned to the factory, not
            // pooled.
            InitializeSize();
        }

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
                    // Turning pooling off destroys every pooled view at once; views currently
                    // spawned are untouched.
                    DespawnPool();
                    _pool = null;
                }
            }
        }

        public virtual void Dispose()
        {
            if (IsPoolEnabled)
            {
                DespawnPool();
            }
        }

        void DespawnPool()
        {
            foreach (var item in _pool)
            {
                DespawnImmediate(item);
            }

            _pool.Clear();
        }

        void InitializeSize()
        {
            var viewInstance = SpawnRowView(default(TRowModel), GetContentPanel(_owningList).transform);

            // Measured once with a default model. A probe root of 200x40 makes every row report
            // width 200 and height 40.
            _size = new Vector2(
                GetRoot(viewInstance).RectTransform.rect.width, GetRoot(viewInstance).RectTransform.rect.height);

            DespawnRowView(viewInstance);
        }

        public TRowView SpawnRowView(TRowModel model, Transform parent)
        {
            // A pooled view is only deactivated, never reparented, so reuse is correct only
            // because every view lives under the content panel.
            Assert.IsEqual(parent, GetContentPanel(_owningList).transform);

            TRowView view;

            if (IsPoolEnabled && _pool.Any())
            {
                view = _pool.Pop();

                Assert.IsEqual(parent, GetRoot(view).RectTransform.parent);
                // Restores the root's local transform to the values recorded in its registry,
                // undoing changes made while it was in use.
                GetRoot(view).RectTransform.SetLocals(GetRegistry(view).RootInfo.Locals);
                GetRoot(view).gameObject.SetActive(true);
            }
            else
            {
                var registry = _uiFactory.Create(parent?.transform);
                view = CreateRowView(registry);
            }

            return view;
        }

        public void DespawnRowView(TRowView view)
        {
            if (!IsPoolEnabled)
            {
                _uiFactory.Despawn(GetRegistry(view));
            }
            else
            {
                Assert.IsEqual(GetRoot(view).transform.parent, GetContentPanel(_owningList).transform);
                GetRoot(view).gameObject.SetActive(false);
                _pool.Push(view);
            }
        }

        protected abstract IMgControl GetRoot(TRowView view);
        protected abstract IMgControl GetContentPanel(TList list);
        protected abstract IUiRegistry GetRegistry(TRowView view);
        protected abstract TRowView CreateRowView(IUiRegistry registry);

        public float GetRowViewWidth(TRowModel model)
        {
            return _size.x;
        }

        public float GetRowViewHeight(TRowModel model)
        {
            return _size.y;
        }

        void DespawnImmediate(TRowView view)
        {
            GameObject.DestroyImmediate(GetRoot(view).gameObject);
        }
    }
}
