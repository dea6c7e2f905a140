/*
 * Pools tree-list row views under the MgTreeList's content panel. Despawned views are deactivated
 * and pushed onto a stack, and SpawnRowView pops and reactivates one when it can. It falls back to
 * IUiFactory.Create only when the stack is empty. Construction measures one view and then despawns
 * it, so the pool holds that view and all rows report its size. Despawn() releases only the pooled
 * views to the factory; rows still in use are left alone.
 */
using System.Linq;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class UiFactoryTreeListRowFactoryFaster : MgTreeList.IRowViewFactory
    {
        readonly IUiFactory _uiFactory;
        readonly MgTreeList _tree;
        Vector2 _size;

        readonly Stack<MgTreeList.RowView> _pool = new Stack<MgTreeList.RowView>();

        public UiFactoryTreeListRowFactoryFaster(MgTreeList tree, IUiFactory uiFactory)
        {
            _uiFactory = uiFactory;
            _tree = tree;
            InitializeSize();
        }

        public IUiFactory UiFactory
        {
            get
            {
                return _uiFactory;
            }
        }

        void InitializeSize()
        {
            // Measures under the content panel, the same parent SpawnRowView later asserts, so the
            // measuring view can be pooled and reused.
            MgTreeList.RowView view = SpawnRowView(null, _tree.ContentPanel.transform);
            _size = new Vector2(view.RectTransform.rect.width, view.RectTransform.rect.height);
            DespawnRowView(view);
        }

        public void Despawn()
        {
            foreach (var view in _pool)
            {
                _uiFactory.Despawn(view.ObjectRegistry());
            }
            _pool.Clear();
        }

        public MgTreeList.RowView SpawnRowView(
            MgTreeList.RowModel model, Transform parent)
        {
            // Every request must target the tree's content panel. Any other parent fails this
            // assert, and that is what lets pooled views skip reparenting.
            Assert.IsEqual(parent, _tree.ContentPanel.transform);
            MgTreeList.RowView view;

            if (_pool.Any())
            {
                view = _pool.Pop();
                // A view from the stack never left its original parent, so only a check is needed
                // here.
                Assert.IsEqual(view.RectTransform.parent, parent);
                // Restores the locals recorded in the registry's root info before the reused view
                // is shown again.
                view.RectTransform.SetLocals(
                    view.ObjectRegistry().RootInfo.Locals);
                view.gameObject.SetActive(true);
            }
            else
            {
                // Stack empty: a new view is built, and MainTag keeps its created root.
                var newRoot = _uiFactory.Create(parent == null ? null : parent.transform);
                view = newRoot.Root.GetOrAddComp<MgTreeList.RowView>();
                view.MainTag = newRoot;
            }
            return view;
        }

        public void DespawnRowView(MgTreeList.RowView view)
        {
            Assert.IsEqual(view.transform.parent, _tree.ContentPanel.transform);
            // Only deactivated; the view stays parented for the next reuse.
            view.gameObject.SetActive(false);
            _pool.Push(view);
        }

        public float GetRowViewWidth(MgTreeList.RowModel model)
        {
            // The size is fixed at construction, so the model makes no difference.
            return _size.x;
        }

        public float GetRowViewHeight(MgTreeList.RowModel model)
        {
            return _size.y;
        }

        public class Factory : PlaceholderFactory<string, UiFactoryListRowFactory>
        {
        }
    }
}
