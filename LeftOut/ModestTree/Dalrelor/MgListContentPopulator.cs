/*
 * Fills an MgList from the strings in Items. On Awake it registers itself as the list's row view
 * factory and adds one row per entry; SpawnRowView then builds each row as black, best-fit Arial
 * text, and every row is reported as RowSize by RowSize.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgListContentPopulator : MonoBehaviour, MgList.IRowViewFactory
    {
        public List<string> Items;
        public float RowSize = 50;

        public void Awake()
        {
            var list = GetComponent<MgList>();
            list.RowViewFactory = this;

            // Rows are added in Items order, and a duplicate string gives a second row of its own.
            foreach (var item in Items)
            {
                list.AddRow(item);
            }
        }

        public MgList.RowView SpawnRowView(MgList.RowModel model, Transform parent)
        {
            var gameObj = new GameObject("Row");
            gameObj.transform.SetParent(parent, false);

            var itemText = gameObj.AddComponent<MgText>();
            // The cast throws InvalidCastException if MainTag holds anything other than a string,
            // while a null tag passes the cast.
            itemText.text = (string)model.MainTag;
            itemText.color = Color.black;
            itemText.resizeTextForBestFit = true;
            itemText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            return gameObj.AddComponent<MgList.RowView>();
        }

        public void DespawnRowView(MgList.RowView view)
        {
            Destroy(view.gameObject);
        }

        public float GetRowViewWidth(MgList.RowModel model)
        {
            return RowSize;
        }

        /// <summary>
        /// Width and height both return RowSize, so with the default of 50 every row is 50 by 50
        /// whatever its text.
        /// </summary>
        public float GetRowViewHeight(MgList.RowModel model)
        {
            return RowSize;
        }
    }
}
