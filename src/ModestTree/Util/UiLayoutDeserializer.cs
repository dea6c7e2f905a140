/*
 * Turns a JSON layout string into a tree of UiItemSavedInfo nodes. The JSON is first read into the
 * nested UiItemInfo shape. ConvertToUiItem then recurses from the root: it builds the children
 * first, computes each node's slash-separated path and its position relative to its parent, and
 * finally links each child to its new parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Util
{
    public static class UiLayoutDeserializer
    {
        public static UiItemSavedInfo DeserializeLayout(string jsonStr)
        {
            var itemInfo = JsonSerializerHelper.Deserialize<UiItemInfo>(jsonStr);
            return ConvertToUiItem(null, itemInfo, "");
        }

        /// <summary>
        /// parent is the raw JSON parent (null at the root), and parentPath is that parent's
        /// already built path.
        /// </summary>
        static UiItemSavedInfo ConvertToUiItem(UiItemInfo parent, UiItemInfo info, string parentPath)
        {
            var size = new Vector2(info.Width, info.Height);
            var position = ConvertPosition(info.X, info.Y, info.Height, parent);
            // Empty names become "(none)", and the root gets no leading slash: a root "Main" with
            // a child "Ok" gives the path "Main/Ok".
            var fullPath = (parentPath == "" ? "" : parentPath + "/") + (info.Name == "" ? "(none)" : info.Name);

            List<UiItemSavedInfo> children;

            if (info.Items == null)
            {
                children = new List<UiItemSavedInfo>();
            }
            else
            {
                // Make sure we preserve the order so that UI items in front are not
                // covered by any items in the back which might intercept mouse
                children = info.Items.Reverse().Select(x => ConvertToUiItem(info, x, fullPath)).ToList();
            }

            var props = info.Properties ?? new Dictionary<string, string>();

            Vector2? parentSize = null;

            if (parent != null)
            {
                parentSize = new Vector2(parent.Width, parent.Height);
            }

            var uiInfo = new UiItemSavedInfo(
                info.Name, info.Id, info.GlobalId, info.ParamName, info.Type, size, position, children, props, fullPath, parentSize, info.ExtendName);

            // Ensure each parent is set correctly
            foreach (var child in children)
            {
                // Children are built before their parent node exists, so the link can only be made
                // here; the assertion catches a node that is being attached a second time.
                Assert.IsNull(child.Parent);
                child.Parent = uiInfo;
            }

            return uiInfo;
        }

        /// <summary>
        /// Flips y from a top-down layout coordinate to the item's bottom edge measured up from the
        /// parent's bottom. With parent height 100, y 10 and height 20, the resulting y is 70. The
        /// root has no parent to measure against, so its y is simply negated.
        /// </summary>
        static Vector2 ConvertPosition(float x, float y, float height, UiItemInfo parent)
        {
            if (parent == null)
            {
                return new Vector2(x, -y);
            }

            return new Vector2(x, parent.Height - y - height);
        }

        /// <summary>
        /// The shape the JSON is read into. Null Items yields no children, and null Properties
        /// yields an empty dictionary.
        /// </summary>
        class UiItemInfo
        {
            public float X;
            public float Y;
            public float Width;
            public float Height;
            public string Name;
            public string Type;
            public string ParamName;
            public string ExtendName;
            public string Id;
            public string GlobalId;
            public Dictionary<string, string> Properties;
            public UiItemInfo[] Items;
        }
    }
}
