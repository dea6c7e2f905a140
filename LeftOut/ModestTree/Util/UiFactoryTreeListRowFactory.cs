/*
 * Creates a new tree-list row view from the IUiFactory on every spawn and gives it back to the
 * factory on every despawn, with no pooling. The constructor builds one unparented view to read
 * its rect, then despawns it. That width and height are reported for every row, whatever its
 * model.
 */
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class UiFactoryTreeListRowFactory : MgTreeList.IRowViewFactory
    {
        readonly IUiFactory _uiFactory;
        Vector2 _size;

        public UiFactoryTreeListRowFactory(IUiFactory uiFactory)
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
            // Both the model and the parent are null, so the measuring view is created without a
            // parent.
            MgTreeList.RowView view = SpawnRowView(null, null);
            _size = new Vector2(view.RectTransform.rect.width, view.RectTransform.rect.height);
            DespawnRowView(view);
        }

        public MgTreeList.RowView SpawnRowView(MgTreeList.RowModel model, Transform parent)
        {
            var newRoot = _uiFactory.Create(parent == null ? null : parent.transform);
            var ret = newRoot.Root.GetOrAddComp<MgTreeList.RowView>();
            // DespawnRowView later reads this MainTag back, so it must hold the object returned by
            // Create.
            ret.MainTag = newRoot;
            return ret;
        }

        public void DespawnRowView(MgTreeList.RowView view)
        {
            // The cast works only because SpawnRowView stored the factory's created object in
            // MainTag.
            _uiFactory.Despawn((UiObjectRegistry)view.MainTag);
        }

        public float GetRowViewWidth(MgTreeList.RowModel model)
        {
            // The model is ignored; every row gets the size measured at construction.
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
