/*
 * Supplies row views to an MgList. Despawned views are kept in a stack and reactivated, so new
 * ones are only built through the IUiFactory when the stack is empty. The constructor spawns one
 * view and despawns it again to measure a width and height, so the pool starts with that view and
 * every row reports the same size. Spawning and despawning both require the list's content panel
 * as parent, so a reused view never needs reparenting. Despawn() hands only the pooled views back
 * to the factory; views still shown by the list are left alone.
 */
using System.Linq;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class UiFactoryListRowFactoryFaster : MgList.IRowViewFactory
    {
        readonly IUiFactory _uiFactory;
        readonly MgList _list;
        Vector2 _size;

        readonly Stack<MgList.RowView> _pool = new Stack<MgList.RowView>();

        public UiFactoryListRowFactoryFaster(MgList list, IUiFactory uiFactory)
        {
            _list = list;
            _uiFactory = uiFactory;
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
            // The measuring view gets a null model. Its rect at creation becomes the size reported
            // for every row.
            MgList.RowView view = SpawnRowView(null, _list.ContentPanel.transform);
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

        public MgList.RowView SpawnRowView(
            MgList.RowModel model, Transform parent)
        {
            Assert.IsEqual(parent, _list.ContentPanel.transform);
            MgList.RowView view;

            if (_pool.Any())
            {
                view = _pool.Pop();
                // A pooled view keeps the parent it was created under, so this branch only asserts
                // the parent instead of reparenting.
                Assert.IsEqual(view.RectTransform.parent, parent);
                // Resets the local transform to the values recorded in the view's registry before
                // the list positions the reused row.
                view.RectTransform.SetLocals(
                    view.ObjectRegistry().RootInfo.Locals);
                view.gameObject.SetActive(true);
            }
            else
            {
                // Reached only when the pool is empty. MainTag keeps the created root alongside
                // the new view.
                var newRoot = _uiFactory.Create(parent == null ? null : parent.transform);
                view = newRoot.Root.GetOrAddComp<MgList.RowView>();
                view.MainTag = newRoot;
            }
            return view;
        }

        public void DespawnRowView(MgList.RowView view)
        {
            Assert.IsEqual(view.transform.parent, _list.ContentPanel.transform);
            // The view is deactivated rather than destroyed, so it stays under the content panel
            // for the next SpawnRowView.
            view.gameObject.SetActive(false);
            _pool.Push(view);
        }

        public float GetRowViewWidth(MgList.RowModel model)
        {
            // The model is ignored; all rows share the size measured in InitializeSize.
            return _size.x;
        }

        public float GetRowViewHeight(MgList.RowModel model)
        {
            return _size.y;
        }
    }
}
