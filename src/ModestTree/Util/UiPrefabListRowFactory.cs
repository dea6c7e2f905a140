/*
 * Supplies list row views built from a template view through Zenject and recycles them with
 * Unity's ObjectPool. Spawned rows are activated and placed under the parent. Released rows are
 * deactivated and kept for reuse. Clearing or disposing the pool destroys the kept rows. The
 * constructor measures one spawned row and reports that width and height for every row.
 */
using System;
using ModestTree.Dalrelor;
using Zenject;
using UnityEngine;
using UnityEngine.Pool;

namespace ModestTree.Util
{
    public class UiPrefabListRowFactory : IMgListRowViewFactory, IDisposable
    {
        /// <summary>
        /// Zenject's factory for this type takes the parent transform and the template view as its
        /// runtime arguments.
        /// </summary>
        public class Factory : PlaceholderFactory<Transform, UiView, UiPrefabListRowFactory> { }

        private readonly UiView _rowViewTemplate;
        private readonly DiContainer _container;
        private readonly PrefabObjectPool<IMgListRowView> _componentPool;
        private readonly Transform _parent;
        public UiPrefabListRowFactory(
            DiContainer container,
            UiView rowViewTemplate,
            Transform parent)
        {
            _container = container;
            _rowViewTemplate = rowViewTemplate;
            _componentPool = new PrefabObjectPool<IMgListRowView>(
                CreateNewRowView,
                view => view.Root.transform);
            // The parent is set first, so the measuring row is sized under it as every row is.
            _parent = parent;
            InitializeSize();
        }

        public void Dispose()
        {
            _componentPool.Dispose();
        }
        
        public IMgListRowView SpawnRowView()
        {
            var rowView = _componentPool.Pool.Get();
            // With worldPositionStays false the row keeps its local layout values instead of its
            // world position when attached to the parent.
            rowView.Root.transform.SetParent(_parent, false);
            return rowView;
        }

        public void DespawnRowView(IMgListRowView view)
        {
            _componentPool.Pool.Release(view);
        }

        private Vector2 _size;

        public float GetRowViewWidth()
        {
            return _size.x;
        }

        public float GetRowViewHeight()
        {
            return _size.y;
        }

        private IMgListRowView CreateNewRowView()
        {
            // A new instance is created under the parent and wrapped as MgList.RowView; OnGet then
            // activates it again as part of Get.
            var rowView = UiPrefabFactory.Create<UiView>(_container, _rowViewTemplate, _parent);
            rowView.gameObject.SetActive(true);
            return new MgList.RowView(rowView);
        }

        private void InitializeSize()
        {
            // Spawns one real row just to read its rect size, then destroys it instead of keeping
            // it in the pool.
            var initRow = SpawnRowView();
            _size = new Vector2(
                initRow.Root.RectTransform.rect.width,
                initRow.Root.RectTransform.rect.height);
            DespawnRowView(initRow);
            // Clear runs OnDestroyItem on every row held in the pool, which here is only the
            // measuring row, so the pool starts empty.
            _componentPool.Pool.Clear();
        }

        /// <summary>
        /// An object pool that on dispose will clear the pooled items.
        /// </summary>
        public class PrefabObjectPool<TComponent> : IDisposable where TComponent : class
        {
            private readonly Func<TComponent, Transform> _getTransform;
            private bool                                 _useCollectionCheck;
            private IObjectPool<TComponent> _objectPool;
            public IObjectPool<TComponent> Pool => _objectPool;
            public PrefabObjectPool(
                Func<TComponent> createFunc,
                Func<TComponent, Transform> getTransform)
            {
                // OnGet runs on every Get, including freshly created rows; OnRelease runs on every
                // Release; OnDestroyItem runs when the pool drops a row on Clear or when a release
                // exceeds its capacity.
                _objectPool = new ObjectPool<TComponent>(
                    createFunc,
                    OnGet,
                    OnRelease,
                    OnDestroyItem,
                    _useCollectionCheck);
                _getTransform = getTransform;
            }
            
            /// <summary>
            /// After Dispose, Pool returns null, so no spawn or despawn may follow.
            /// </summary>
            public void Dispose()
            {
                // Clear destroys only the rows sitting in the pool; rows still handed out are not
                // touched.
                _objectPool.Clear();
                _objectPool = null;
            }
            
            private void OnGet(TComponent component)
            {
                (_getTransform(component)).gameObject.SetActive(true);
            }
            private void OnRelease(TComponent component)
            {
                (_getTransform(component)).gameObject.SetActive(false);
            }
            private void OnDestroyItem(TComponent component)
            {
                // Destroy removes the object at the end of the frame, not immediately.
                MonoBehaviour.Destroy((_getTransform(component)).gameObject);
            }

            [System.Diagnostics.Conditional("DEBUG")]
            private void SetUseCollectionCheck()
            {
                _useCollectionCheck = true;
            }
        }
    }
}
