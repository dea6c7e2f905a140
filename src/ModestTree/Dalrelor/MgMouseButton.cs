/*
 * Plain button ids. Middle is 3 here but 4 in MgPointerButtonStates, so a cast between the two
 * enums would not map Middle.
 */
namespace ModestTree.Dalrelor
{
    public enum MgMouseButton
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 3,
    }
}
