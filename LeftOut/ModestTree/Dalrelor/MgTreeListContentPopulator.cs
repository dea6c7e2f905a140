/*
 * Fills the MgTreeList on the same GameObject from a serializable tree of text items and also acts
 * as its row view factory. In Awake it subscribes to view attach and detach, registers itself as
 * the list's factory and adds one row per item recursively, storing each item's text as the row's
 * tag. Each view is a button holding a text label, and clicking it toggles that row's expansion.
 * Every row uses the fixed RowSize height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using ModestTree;
using Zenject;
using UniRx;
using Debug = UnityEngine.Debug;

namespace ModestTree.Dalrelor
{
    public class MgTreeListContentPopulator : MonoBehaviour, MgTreeList.IRowViewFactory
    {
        public float RowSize = 50f;

        public List<Item> Items;

        [Serializable]
        public class Item
        {
            public List<Item> Children;
            public string Text;

            public static Item Create(string text, params Item[] children)
            {
                return new Item()
                {
                    Text = text,
                    Children = children.ToList(),
                };
            }
        }

        /// <summary>
        /// Runs only after the list's Initialize has spawned the root row, because RootRow asserts
        /// it exists.
        /// </summary>
        public void Awake()
        {
            var treeList = this.GetComponent<MgTreeList>();

            treeList.ViewAttachedStream.Subscribe(OnViewAttached).AddToGameObject(this);
            treeList.ViewDetachedStream.Subscribe(OnViewDetached).AddToGameObject(this);

            treeList.RowViewFactory = this;

            foreach (var item in Items)
            {
                AddRow(treeList.RootRow, item);
            }
        }

        /// <summary>
        /// Undoes OnViewAttached by disposing the click subscription stored in the view's tag; this
        /// works because detach events fire while row.View is still set.
        /// </summary>
        void OnViewDetached(MgTreeList.RowModel row)
        {
            ((IDisposable)row.View.MainTag).Dispose();
            row.View.MainTag = null;
        }

        void OnViewAttached(MgTreeList.RowModel row)
        {
            var button = row.View.gameObject.GetComponentInChildren<MgButton>();

            Assert.IsNull(row.View.MainTag);

            // The click subscription is kept on the view so it can be disposed when the view is
            // detached.
            row.View.MainTag = button.MouseClickStream.Subscribe(x => OnClickedRow(x, row));
        }

        void OnClickedRow(MgMouseClickArgs args, MgTreeList.RowModel row)
        {
            args.Use();
            row.IsExpanded = !row.IsExpanded;
        }

        /// <summary>
        /// Recurses depth-first, so a child's rows are added under it before its next sibling.
        /// </summary>
        void AddRow(MgTreeList.RowModel parentRow, Item item)
        {
            var row = parentRow.AddRow();
            row.MainTag = item.Text;

            foreach (var subItem in item.Children)
            {
                AddRow(row, subItem);
            }
        }

        public MgTreeList.RowView SpawnRowView(MgTreeList.RowModel model, Transform parent)
        {
            var rowObj = new GameObject("Row");
            rowObj.transform.SetParent(parent, false);

            var button = rowObj.AddComponent<MgButton>();
            button.RectTransform.FillToParentHorizontal();

            var image = button.gameObject.AddComponent<MgImage>();
            image.color = Color.white;
            button.targetGraphics.Add(image);

            var text = new GameObject("Text").AddComponent<MgText>();
            text.transform.SetParent(button.RectTransform, false);
            text.RectTransform.FillToParent();

            // The row's tag must be a string, as set by AddRow.
            text.text = (string)model.MainTag;
            text.color = Color.black;
            text.resizeTextForBestFit = true;
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            return rowObj.AddComponent<MgTreeList.RowView>();
        }

        public void DespawnRowView(MgTreeList.RowView view)
        {
            GameObject.Destroy(view.gameObject);
        }

        public float GetRowViewWidth(MgTreeList.RowModel model)
        {
            return RowSize;
        }

        public float GetRowViewHeight(MgTreeList.RowModel model)
        {
            return RowSize;
        }
    }
}
