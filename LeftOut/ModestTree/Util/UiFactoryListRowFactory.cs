/*
 * Adapts an IUiFactory into a list row-view factory. Each spawned row is a UI tree created by the
 * factory, whose root gets a RowView component. The tree's registry is stored in MainTag so that
 * DespawnRowView can hand it back to the factory. Row size is measured once in the constructor by
 * spawning a throwaway row with no model or parent and then despawning it. Every row then reports
 * that same width and height, whatever its model.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Util
{
    public class UiFactoryListRowFactory : MgList.IRowViewFactory
    {
        readonly IUiFactory _uiFactory;
        Vector2 _size;

        public UiFactoryListRowFactory(
            IUiFactory uiFactory)
        {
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
            // Both arguments are null here, so SpawnRowView must cope with a null parent, which it
            // does by passing null on to the factory.
            var view = SpawnRowView(null, null);
            _size = new Vector2(view.RectTransform.rect.width, view.RectTransform.rect.height);
            DespawnRowView(view);
        }

        public MgList.RowView SpawnRowView(MgList.RowModel model, Transform parent)
        {
            var uiRegistry = _uiFactory.Create(parent == null ? null : parent.transform);
            var view = uiRegistry.Root.GetOrAddComp<MgList.RowView>();
            // DespawnRowView casts MainTag back to UiObjectRegistry, so nothing else may overwrite
            // it while the row is alive.
            view.MainTag = uiRegistry;
            return view;
        }

        public void DespawnRowView(MgList.RowView view)
        {
            _uiFactory.Despawn((UiObjectRegistry)view.MainTag);
        }

        /// <summary>
        /// The model is ignored; every row has the width and height measured in InitializeSize.
        /// </summary>
        public float GetRowViewWidth(MgList.RowModel model)
        {
            return _size.x;
        }

        public float GetRowViewHeight(MgList.RowModel model)
        {
            return _size.y;
        }

        public class Factory : PlaceholderFactory<string, UiFactoryListRowFactory>
        {
        }
    }
}
