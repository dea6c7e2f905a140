/*
 * Lists five places where an ellipsis can go, starting with none.
 */
namespace ModestTree.Dalrelor
{
    public enum EllipsisMode
    {
        None,
        HorizontalStart,
        HorizontalMiddle,
        HorizontalEnd,
        HorizontalAndVertical
    }
}
