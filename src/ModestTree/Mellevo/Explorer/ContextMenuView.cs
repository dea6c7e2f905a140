/*
 * Declares the pieces of a context menu. An item template view is held twice, once as a
 * with-sprite variant, and MenuItem is a plain record of id, sprite and text.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ContextMenuItemTemplateView : UiView
    {
        public MgButton Root;
        public MgImage Image;
        public MgText Text;
    }

    public class ContextMenuView : UiView
    {
        public MgControl Root;
        public MgControl ContentPanel;
        public MgControl Clickblocker;
        
        public ContextMenuItemTemplateView ItemTemplateWithSprite;
        public ContextMenuItemTemplateView ItemTemplate;

        /// <summary>
        /// Serializable lets Unity store MenuItem instances inside serialized fields.
        /// </summary>
        [Serializable]
        public class MenuItem
        {
            public string Id;
            public Sprite Sprite;
            public string Text;
        }
    }
}
