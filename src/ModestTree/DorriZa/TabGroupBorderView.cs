/*
 * Holds values a UI layout binds by tag: the border's root control and its left, right and bottom
 * padding.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public class TabGroupBorderView
    {
        [UiTagRoot]
        public MgMonoControl Root;
        [UiTag("LeftPadding")]
        public float LeftPadding;
        [UiTag("RightPadding")]
        public float RightPadding;
        [UiTag("BottomPadding")]
        public float BottomPadding;
    }
}
