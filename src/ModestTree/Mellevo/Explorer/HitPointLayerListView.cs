/*
 * Holds the controls of a hit-point layer list. It has a text filter field, a type filter made of
 * three toggles in one toggle group, status and paging controls, two color blocks, and a vertical
 * layout for the rows.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class HitPointLayerListView : UiView
    {
        public MgControl Root;
        public MgImage HeaderBackground;

        public MgInputField LayerFilterInputfield;

        /// <summary>
        /// The status panel and its text sit with the paging controls: previous and next buttons on
        /// either side of a page number field and a page count text.
        /// </summary>
        public MgControl LayerStatusPanel;
        public MgText LayerStatusText;
        public MgButton PreviousPageButton;
        public MgInputField PageNumberInputfield;
        public MgText PageCountText;
        public MgButton NextPageButton;

        public MgToggleGroup LayerTypeFilterToggleGroup;
        public MgToggle AllTypeToggle;
        public MgToggle TextLayerToggle;
        public MgToggle ImageLayerToggle;

        public MgColorBlock SelectedColor;
        public MgColorBlock UnselectedColorBlock;

        public MgVerticalLayoutHandler Content;
    }
}
