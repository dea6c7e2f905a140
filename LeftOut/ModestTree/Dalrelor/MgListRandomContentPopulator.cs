/*
 * Fills an MgList with NumRows generated rows. Awake registers this component as the row view
 * factory and adds one RowInfo per row, each with its size, type, name and color drawn from
 * RandomEx. SpawnRowView later turns each RowInfo into either a colored image or a colored text
 * object. The width and height reported to the list come from the fixed RowSize, while each
 * spawned object's RectTransform gets that row's own Size.
 */
using UnityEngine;
using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    public class MgListRandomContentPopulator : MonoBehaviour, MgList.IRowViewFactory
    {
        public int NumRows;
        public Vector2 RowSize;

        public Vector2 MaxRowSize;
        public Vector2 MinRowSize;

        public void Awake()
        {
            var list = GetComponent<MgList>();
            list.RowViewFactory = this;

            for (int i = 0; i < NumRows; i++)
            {
                // Width and height come from separate NextFloat calls, one using the x bounds and
                // one using the y bounds.
                var row = new RowInfo()
                {
                    Size = new Vector2(RandomEx.NextFloat(MinRowSize.x, MaxRowSize.x), RandomEx.NextFloat(MinRowSize.y, MaxRowSize.y)),
                    Type = RandomEx.NextEnum<RowTypes>(),
                    Name = RandomEx.NextSentence(6),
                    Color = RandomEx.NextColor()
                };

                list.AddRow(row);
            }
        }

        public float GetRowViewWidth(MgList.RowModel model)
        {
            return RowSize.x;
        }

        public float GetRowViewHeight(MgList.RowModel model)
        {
            return RowSize.y;
        }

        /// <summary>
        /// Per-row data that SpawnRowView reads back to decide what kind of graphic to build and
        /// how to color and size it.
        /// </summary>
        public class RowInfo
        {
            public string Name;
            public Color Color;
            public Vector2 Size;
            public RowTypes Type;
        }

        public enum RowTypes
        {
            Image,
            Text
        }

        public MgList.RowView SpawnRowView(MgList.RowModel model, Transform parent)
        {
            // The cast throws InvalidCastException unless MainTag is a RowInfo.
            var info = (RowInfo)model.MainTag;

            var gameObj = new GameObject("Row");
            gameObj.transform.SetParent(parent, false);

            // Image rows show only the color, and Name is used only by Text rows.
            if (info.Type == RowTypes.Image)
            {
                var image = gameObj.AddComponent<MgImage>();
                image.color = info.Color;
            }
            else
            {
                // Any type other than Image is asserted to be Text, so a further RowTypes value
                // fails here instead of being drawn as text.
                Assert.IsEqual(info.Type, RowTypes.Text);
                var text = gameObj.AddComponent<MgText>();
                text.text = info.Name;
                text.color = info.Color;
                text.resizeTextForBestFit = true;
                text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }

            // This applies the row's Size from Awake, separate from the RowSize that
            // GetRowViewWidth and GetRowViewHeight return.
            gameObj.GetComponent<RectTransform>().sizeDelta = info.Size;

            return gameObj.AddComponent<MgList.RowView>();
        }

        /// <summary>
        /// This destroys the whole row object, and Unity carries out the destruction at the end of
        /// the current frame.
        /// </summary>
        public void DespawnRowView(MgList.RowView view)
        {
            Destroy(view.gameObject);
        }
    }
}
