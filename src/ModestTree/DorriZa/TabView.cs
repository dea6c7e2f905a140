/*
 * Holds the UI elements of a single tab, filled from its layout by the tag names on its fields.
 * Window and DefaultLocals carry no tag, so they are left for other code to assign.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public class TabView
    {
        /// <summary>
        /// Both root-tagged fields refer to the layout's root: one as its RectTransform, one as its
        /// button.
        /// </summary>
        [UiTagRoot]
        public RectTransform RectTransform;
        [UiTagRoot]
        public MgButton Button;

        [UiTag("pnl_CloseMask")]
        public RectTransform CloseMask;
        [UiTag("btn_Close")]
        public MgButton CloseButton;
        [UiTag("img_CloseBackground")]
        public MgImage CloseBackground;

        [UiTag("pnl_IconMask")]
        public RectTransform IconMask;
        [UiTag("img_Icon")]
        public MgImage Icon;
        /// <summary>
        /// A float is read by tag, not a UI object, so the layout supplies this value as data.
        /// </summary>
        [UiTag("IconPositionX")]
        public float IconPositionX;

        [UiTag("txt_Label")]
        public MgText Label;

        [UiTag("img_BackgroundActive")]
        public MgImage BackgroundActive;
        [UiTag("img_BackgroundInActive")]
        public MgImage BackgroundInActive;

        public IWindow Window;
        public RectLocals DefaultLocals;
    }
}
