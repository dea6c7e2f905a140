/*
 * Whether drag data was accepted or rejected; None, which is zero, is the default.
 */
namespace ModestTree.Dalrelor
{
    public enum MgDragDataStatus
    {
        None = 0,
        Accepted = 1,
        Rejected = 2,
    }
}
