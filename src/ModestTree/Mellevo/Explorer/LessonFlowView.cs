/*
 * Declares the views of a lesson flow editor. The main view holds a board of lesson states with
 * separate grid, item, link and info layer transforms. Link views hold a tail, a head and colors,
 * and anchor views hold sixteen connection points per state. An info popup lists links, and a
 * selection gizmo offers span and rotate buttons. Every class holds fields only; the three
 * initializers just give new instances starting values.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class LessonFlowInfoRowView : UiView
    {
        public MgText Text;
        public RectTransform ButtonGroup;
        public MgButton EditButton;
        public MgButton ClearButton;
    }

    public class LessonFlowInfoView : UiView
    {
        public MgList LinksList;
        /// <summary>
        /// Size bounds and row height start at zero; no code here clamps the list to them or checks
        /// a minimum against its maximum.
        /// </summary>
        public int MinListWidth;
        public int MinListHeight;
        public int MaxListWidth;
        public int MaxListHeight;
        public int RowHeight;
    }

    public class LessonFlowLinkView : UiView
    {
        public MgControl Root;
        public RectTransform LinkTail;
        public RectTransform LinkHead;
        /// <summary>
        /// Nothing here switches between the selected and unselected color blocks.
        /// </summary>
        public MgColorBlock SelectedColors;
        public MgColorBlock UnselectedColors;
        /// <summary>
        /// Each new instance starts at 2 unless assigned otherwise; it is a float, unlike the int
        /// sizes on LessonFlowInfoView.
        /// </summary>
        public float LineThickness = 2;
    }

    public class LessonFlowView : UiView
    {
        public MgControl Root;
        public MgScrollPanel_v2 ScrollPanel;
        public MgBoard StatesBoard;
        public RectTransform GridLayer;
        public RectTransform ItemLayer;
        public RectTransform LinkLayer;
        public RectTransform InfoLayer;

        public MgButton RecenterButton;
        public MgButton FocusButton;

        /// <summary>
        /// The toggle has a separate host button, and no code here links the two.
        /// </summary>
        public MgToggle SnapToGridToggle;
        public MgButton SnapToGridToggleHost;
        public MgButton AutoLayoutButton;

        public Color GridLineColor;
    }

    /// <summary>
    /// For each of the four sides there is one transform per pairing of two-way or one-way with in
    /// or out, sixteen in total.
    /// </summary>
    public class LinkAnchorsView : UiView
    {
        public RectTransform TopTwoWayIn;
        public RectTransform TopTwoWayOut;
        public RectTransform TopOneWayIn;
        public RectTransform TopOneWayOut;

        public RectTransform LeftTwoWayIn;
        public RectTransform LeftTwoWayOut;
        public RectTransform LeftOneWayIn;
        public RectTransform LeftOneWayOut;

        public RectTransform BottomTwoWayIn;
        public RectTransform BottomTwoWayOut;
        public RectTransform BottomOneWayIn;
        public RectTransform BottomOneWayOut;

        public RectTransform RightTwoWayIn;
        public RectTransform RightTwoWayOut;
        public RectTransform RightOneWayIn;
        public RectTransform RightOneWayOut;
    }

    public class LessonStateView : UiView
    {
        public MgText StateName;
        public MgText StateDescription;
        public MgText StateNumber;
        public RectTransform StateParentPanel;
        public MgText StateParent;

        public MgImage BackgroundImage;
        /// <summary>
        /// Both transitions begin as MgColorBlock.defaultColorBlock until set otherwise.
        /// </summary>
        public MgColorBlock BackgroundTransition
            = MgColorBlock.defaultColorBlock;

        public MgImage BorderImage;
        public MgColorBlock BorderTransition
            = MgColorBlock.defaultColorBlock;
    }

    public class SelectionGizmoView : UiView
    {
        public MgControl Root;
        public MgControl SelectionGridPanel;
        /// <summary>
        /// Eight span buttons, one per corner and edge, the same set as on CropControlsView.
        /// </summary>
        public MgButton TopLeftSpanButton;
        public MgButton TopSpanButton;
        public MgButton TopRightSpanButton;
        public MgButton LeftSpanButton;
        public MgButton RightSpanButton;
        public MgButton BottomLeftSpanButton;
        public MgButton BottomSpanButton;
        public MgButton BottomRightSpanButton;

        /// <summary>
        /// Rotate buttons exist only at the four corners.
        /// </summary>
        public MgButton TopLeftRotateButton;
        public MgButton TopRightRotateButton;
        public MgButton BottomLeftRotateButton;
        public MgButton BottomRightRotateButton;
    }
}
