/*
 * References for crop controls: a root, a grid panel and eight span buttons, with no logic
 * attached.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class CropControlsView : UiView
    {
        public MgControl Root;

        public MgControl CroppingGridPanel;

        /// <summary>
        /// One button per corner and per edge; nothing here wires them.
        /// </summary>
        public MgButton TopLeftSpanButton;
        public MgButton TopRightSpanButton;
        public MgButton BottomLeftSpanButton;
        public MgButton BottomRightSpanButton;
        public MgButton LeftSpanButton;
        public MgButton RightSpanButton;
        public MgButton TopSpanButton;
        public MgButton BottomSpanButton;
    }
}
