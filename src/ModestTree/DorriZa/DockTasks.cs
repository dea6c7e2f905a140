/*
 * Declares two enums: the places a dragged window can be inserted, grouped as global dock, global
 * pin, local dock, local split and local fill, and the kinds of tab group.
 */
namespace ModestTree.DorriZa
{
    public enum WindowDockInsert
    {
        /// <summary>
        /// Zero is the default of any enum field, so an unset WindowDockInsert reads as Invalid.
        /// </summary>
        Invalid = 0,

        GlobalDockLeft,
        GlobalDockRight,
        GlobalDockTop,
        GlobalDockBottom,

        GlobalPinLeft,
        GlobalPinRight,
        GlobalPinTop,
        GlobalPinBottom,

        LocalDockLeft,
        LocalDockRight,
        LocalDockTop,
        LocalDockBottom,

        LocalSplitLeft,
        LocalSplitRight,
        LocalSplitTop,
        LocalSplitBottom,

        LocalFill,
    }

    public enum TabGroupTypes
    {
        TabGroup, PinLeftGroup, PinRightGroup, PinBottomGroup, PinTopGroup,
    }
}
