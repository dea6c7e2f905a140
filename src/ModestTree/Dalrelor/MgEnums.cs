/*
 * Shared option enums for clipping, image fill and image type, list layout, scroll panel edges,
 * scrollbar visibility, slider direction, tab toggle layout, toggle states and viewport
 * render-texture sizing.
 */
namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Same names and values as MgListClippedStates below, but a separate type, so converting
    /// between them needs a cast.
    /// </summary>
    public enum MgBoardItemClippedStates
    {
        None = 0,
        Partially = 1,
        Fully = 2,
    }

    public enum MgImageFillMethod
    {
        Horizontal = 0,
        Vertical = 1,
        Radial90 = 2,
        Radial180 = 3,
        Radial360 = 4,
    }

    public enum MgImageType
    {
        Simple = 0,
        Sliced = 1,
        Tiled = 2,
        Filled = 3,
    }

    public enum MgListClippedStates
    {
        None = 0,
        Partially = 1,
        Fully = 2,
    }

    public enum MgListLayout
    {
        LeftAlignedHorizontal = 0,
        RightAlignedHorizontal = 1,
        CenterHorizontal = 2,
        TopAlignedVertical = 3,
        BottomAlignedVertical = 4,
        BoxVerticalFlow = 5,
        /// <summary>
        /// Horizontal equals LeftAlignedHorizontal (0) and Vertical equals TopAlignedVertical (3);
        /// Enum.ToString on a shared value may print either name.
        /// </summary>
        Horizontal = LeftAlignedHorizontal,
        Vertical = TopAlignedVertical,
    }

    public enum MgScrollPanelHorizontalEdge
    {
        Left = 0,
        Center = 1,
        Right = 2,
    }

    public enum MgScrollPanelVerticalEdge
    {
        Top = 0,
        Center = 1,
        Bottom = 2,
    }

    public enum MgScrollbarVisibility
    {
        Permanent = 0,
        AutoHide = 1,
        AutoHideAndExpandViewport = 2,
    }

    public enum MgSliderDirection
    {
        LeftToRight = 0,
        RightToLeft = 1,
        BottomToTop = 2,
        TopToBottom = 3,
        /// <summary>
        /// Left2Right is 0, the same as LeftToRight, and Top2Bottom is 3, the same as TopToBottom.
        /// </summary>
        Left2Right = LeftToRight,
        Top2Bottom = TopToBottom,
    }

    public enum MgTabPageToggleLayout
    {
        LeftAligned = 0,
        CenterAligned = 1,
        FillHorizontal = 2,
    }

    public enum MgToggleStates
    {
        Unchecked = 0,
        PartiallyChecked = 1,
        Checked = 2,
        /// <summary>
        /// unchecked_off is 0 and checked_on is 2; PartiallyChecked (1) has no alias.
        /// </summary>
        unchecked_off = Unchecked,
        checked_on = Checked,
    }

    public enum ViewportRenderTextureSizingMode
    {
        EnvelopeParent = 0,
        Letterbox = 1,
    }
}
