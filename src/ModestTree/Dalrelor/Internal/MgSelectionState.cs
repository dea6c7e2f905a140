/*
 * Visual states of a selectable control; default(MgSelectionState) is Normal, which is zero.
 */
namespace ModestTree.Dalrelor.Internal
{
    public enum MgSelectionState
    {
        Normal = 0,
        Highlighted = 1,
        Pressed = 2,
        Selected = 3,
        Disabled = 4,
    }
}
